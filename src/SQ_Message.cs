namespace PridaRen
{
    /// <summary>
    /// Event payload for a message. Number defaults to 0, Info to empty and Type to Msg; Status is
    /// the other kind.
    /// </summary>
    public class SQ_Message : EventArgs
    {
        public enum MsgType { Status, Msg }

        public string Message, Info;
        public int Number;
        public MsgType Type;

        /// <summary>
        /// Déclenchement d'un message
        /// </summary>
        /// <param name="message">Message de type Texte</param>
        /// <param name="number">Facultatif : Numéro de la ligne du message</param>
        /// <param name="info">Facultatif : Message d'information</param>
        /// <param name="type">Facultatif : Type de message (Message)</param>
        public SQ_Message(string message, int number = 0, string info = "", MsgType type = MsgType.Msg)
        {
            Message = message;
            Number = number;
            Info = info;
            Type = type;
        }
    }


    /// <summary>
    /// Classe de progression
    /// </summary>
    public class SQ_Progression
    {
        /// <summary>
        /// Déclenchement d'une progression
        /// </summary>
        /// <param name="message">Message de type Texte</param>
        /// <param name="progression">Pourcentage de progression (ex: 0.8, 0.16, 0.64)</param>
        public SQ_Progression(string message, float progression)
        {
            // Stored as given, with no range check; the documented examples are fractions such as
            // 0.8.
            Message = message;
            Progression = progression;
        }

        public string Message;
        public float Progression;
    }
}
