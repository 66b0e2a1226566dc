namespace Fenvilia.UDS
{
    /// <summary>
    /// Input Output Control
    /// </summary>
    public interface IInputOutputControl
    {
        /// <summary>
        /// No request or response data passes through this signature.
        /// </summary>
        void InputOutputControlByidentifier();
    }
}
