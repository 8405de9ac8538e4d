using RepMetier;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using RepCommon;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierFacture
    {
        /// <summary>
        /// Représente une action sur une facture.
        /// </summary>
        public class MetierActionFacture : MetierAction<MetierActionFacture.Ref_Action_Fact>
        {
            #region Classe de la bdd
            /// <summary>
            /// Classe interne de gestion de la table d'action de facture.
            /// </summary>
            public class Ref_Action_Fact : TRefTable
            {
                /// <summary>
                /// Constructeur.
                /// </summary>
                public Ref_Action_Fact()
                    : base("facture")
                {
                    // Everything is read-only except the invoice number, which is writable, and
                    // the action column, which is written only on insert.
                    this.EvConstruction += delegate(object sender, Ref_Action_Fact.EventArgsConstruction e)
                    {
                        e.Parent.Comportement.ForceAll(TypeRW.Read);
                        e.Parent.Comportement.Force(TypeRW.Write, "no_facture");
                        e.Parent.Comportement.Force(TypeRW.Insert, "action");
                    };

                    // The fields arrive as object[] { no_facture, action }, in that order.
                    this.EvAddNewClassTable += delegate(object sender, EventArgsAddNewClassTable e)
                    {
                        e.ClassTable["no_facture"] = ((object[])e.Champs)[0];
                        e.ClassTable["action"] = ((object[])e.Champs)[1];
                    };
                }
            }
            #endregion

            /// <summary>
            /// Constructeur.
            /// </summary>
            public MetierActionFacture()
            {
            }

            /// <summary>
            /// Renvoie la liste des tables pour ce metier.
            /// </summary>
            /// <param name="Parent">Le parent. Toutes les tables doivent utiliser le table group pour l'enregistrement.</param>
            /// <param name="ContexteCMetier">Le context du metier.</param>
            /// <returns>La liste des TClassTable</returns>
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                // The action rows are kept as a collection under the parent so that several
                // actions can be recorded together.
                return new TClassTable[] { new TClassTables(Parent, new Ref_Action_Fact(), ContexteCMetier) };
            }
        }
    }
}
