namespace Fenvilia.UDS
{
    /// <summary>
    /// Diagnostic Session Control response data
    /// </summary>
    public struct DiagnosticSessionControlResponseData
    {
        /// <summary>
        /// diagnostic session type identifiers
        /// </summary>
        public uint sessionType;
        /// <summary>
        /// Maximum wait time until the next request is responded
        /// </summary>
        public byte[] p2Server;
        /// <summary>
        /// Maximum wait time until the server sends the next response after response PendingNegative response is completed.
        /// </summary>
        public byte[] p2StarServer;
    }
}
