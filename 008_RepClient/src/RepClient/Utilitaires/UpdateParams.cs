/*
 * Carries the settings an updater run needs and moves them between processes as one Base64 line of
 * UTF-8 XML. CreateParams and GetFrom are inverses over XmlSerializer. SaveIntoArgsFile writes
 * that line to a new temp file, and ReadFromArgsFile reads its first line back through GetFrom.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;

namespace RepClient.Utilitaires
{
    [Serializable()]
    public class UpdateParams
    {
        public ExecutingMethod ExeMode;
        /// <summary>
        /// Array view over Patches: the getter returns a new array, and the setter clears the list
        /// and refills it from value.
        /// </summary>
        public string[] Patcher { 
            get { return Patches.ToArray(); } 
            set { Patches.Clear(); Patches.AddRange(value); } }
        public string WorkingDir = "";
        public string ExeFullFile = "";
        public string ServiceName = "";
        public string ConfFile = "";
        /// <summary>
        /// Defaults to the process that builds the object. On deserialization the constructor sets
        /// it first and the XML value then replaces it.
        /// </summary>
        public int ProcessId = Process.GetCurrentProcess().Id;

        public string Host = "";
        public int Port = 3000;
        public string User = "";
        public string Password = "";

        public List<string> Patches = new List<string>();

        public enum ExecutingMethod
        {
            FrontEnd = 0,
            Console = 1,
            Service = 2
        }

        public UpdateParams() { }

        public string CreateParams()
        {
            StringWriter result = new StringWriter();
            try
            {
                XmlSerializer Serialiseur = new XmlSerializer(typeof(UpdateParams));
                Serialiseur.Serialize(result, this);
                // Base64 output has no line breaks, so the whole payload stays one command-line
                // argument or one file line.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(result.GetStringBuilder().ToString()));
            }
            finally
            {
                result.Close();
            }
        }

        public static UpdateParams ReadFromArgsFile(string Filename)
        {
            try
            {
                StreamReader Lecteur = new StreamReader(Filename, Encoding.UTF8);
                try { return GetFrom(Lecteur.ReadLine()); }
                finally { Lecteur.Close(); }
            }
            finally
            {}
        }

        public string SaveIntoArgsFile()
        {
            // On a write failure the temp file is removed before the exception goes on, so a path
            // is returned only after a complete write.
            string Result = Path.GetTempFileName();
            try
            {
                StreamWriter Ecrivain = new StreamWriter(Result, false, Encoding.UTF8);
                try {Ecrivain.Write(CreateParams());}
                finally {Ecrivain.Close(); }
            }
            catch (Exception e)
            {
                File.Delete(Result);
                throw e;
            }
            return Result;
        }

        public static UpdateParams GetFrom(string args)
        {
            StringReader Input = new StringReader( Encoding.UTF8.GetString( Convert.FromBase64String(args) ) );
            try
            {
                XmlSerializer Serialiseur = new XmlSerializer(typeof(UpdateParams));
                return (UpdateParams)Serialiseur.Deserialize(Input);
            }
            finally
            {
                Input.Close();
            }
        }
    }
}
