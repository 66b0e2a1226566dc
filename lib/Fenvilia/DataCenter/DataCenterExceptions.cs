using System;

namespace Fenvilia.DataCenter
{
    /// <summary>
    /// A DataCenter exception specific to the DataCenter library.
    /// </summary>
    public class DataCenterCommunicationException : Exception
    {
        /// <summary>
        /// Class constructor.
        /// </summary>
        public DataCenterCommunicationException()
            : base()
        {
        }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="message">A message to create the exception with.</param>
        public DataCenterCommunicationException(String message)
            : base (message)
        {
        }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="message">A message to create the exception with.</param>
        /// <param name="innerException">Another exception to add to this one...</param>
        public DataCenterCommunicationException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
