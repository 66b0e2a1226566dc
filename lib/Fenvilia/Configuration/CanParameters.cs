namespace Fenvilia.Configuration
{
    /// <summary>
    /// The CanParameters section of App.config: the CAN data link the tachograph is reached on.
    /// </summary>
    public class CanParameters
    {
        public DataLink DataLink;
    }

    public class DataLink
    {
        public int CanPort;
    }
}
