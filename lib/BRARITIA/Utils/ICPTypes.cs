namespace BRARITIA.Utils
{
    namespace ICP
    {
        /// <summary>
        /// Tipo del messaggio (primo byte dell'header)
        /// </summary>
        public enum MessageType : byte
        {
            Ping = 1,
            PingACK = 2,
            CommandACK = 3,
            ACK = 4
        }

        /// <summary>
        /// Notifica di un messaggio ricevuto
        /// </summary>
        public delegate void ReceivingDelegate(ICPMessage msg);
    }
}
