namespace mellaNia.EDI
{
    /// <summary>
    /// Caractères de service d'un message EDIFACT (segment UNA) : séparateurs de composants et
    /// d'éléments, marque décimale, caractère de libération et fin de segment.
    /// </summary>
    public class UNA
    {
        public char SeparateurComposant = ':';
        public char SeparateurElement = '+';
        public char Decimale = '.';
        public char Liberation = '?';
        public char FinSegment = '\'';

        /// <summary>
        /// Le segment UNA qui annonce ces caractères en tête du message.
        /// </summary>
        public override string ToString()
        {
            return "UNA" + SeparateurComposant + SeparateurElement + Decimale + Liberation + " " + FinSegment;
        }
    }
}
