using System;

namespace TemplateObjet.ParamsControl.TypeParametre
{
    /// <summary>
    /// Règle d'arrondi d'un montant, gardée en XML : au pas Pas (0,05 ; 0,10 ; 1...), vers le bas,
    /// vers le haut ou au plus proche. Sans règle (Aucun, ou pas nul), le montant est arrondi au
    /// nombre de décimales demandé, au plus proche (0,5 s'éloigne de zéro).
    /// </summary>
    [Serializable]
    public class Arrondi : SerializableXml<Arrondi>
    {
        public enum TypeArrondi
        {
            Aucun,
            Inferieur,
            Superieur,
            Proche
        }

        public TypeArrondi Type = TypeArrondi.Aucun;
        public decimal Pas = 0m;

        public static Arrondi Empty()
        {
            return new Arrondi();
        }

        public decimal Round(decimal Valeur, int Decimales)
        {
            decimal v = Valeur;
            if (Type != TypeArrondi.Aucun && Pas > 0)
            {
                decimal q = Valeur / Pas;
                q = Type == TypeArrondi.Inferieur ? Math.Floor(q) : Type == TypeArrondi.Superieur ? Math.Ceiling(q) : Math.Round(q, MidpointRounding.AwayFromZero);
                v = q * Pas;
            }
            return Math.Round(v, Math.Max(0, Decimales), MidpointRounding.AwayFromZero);
        }
    }
}
