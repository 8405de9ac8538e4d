/*
 * Declares ChampTCW, which pairs a column name with a reflected FieldInfo and an Upper flag. Also
 * declares the NonReaded and NonWrited marker attributes; TBon and TAdresses tag their linked
 * objects with NonWrited.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using RepGestionSQL;
using RepGestionBase;
using TemplateObjet;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    public class ChampTCW
    {
        /// <summary>
        /// Only FieldInfo carries NonClone; Name and Upper do not.
        /// </summary>
        [NonClone]
        public FieldInfo FieldInfo;
        public string Name = "";
        public bool Upper = false;

        public ChampTCW()
        {
        }

        public ChampTCW(string Name, FieldInfo FieldInfo)
        {
            this.Name = Name;
            this.FieldInfo = FieldInfo;
        }

        public ChampTCW(string Name, FieldInfo FieldInfo, bool Upper)
        {
            this.Name = Name;
            this.FieldInfo = FieldInfo;
            this.Upper = Upper;
        }
    }

    /// <summary>
    /// Indique qu'un champ ne pas être lue
    /// </summary>
    public class NonReaded : Attribute
    {
        public NonReaded()
        {
        }
    }

    /// <summary>
    /// Indique qu'un champ ne pas être ecris
    /// </summary>
    public class NonWrited : Attribute
    {
        public NonWrited()
        {
        }
    }
}
