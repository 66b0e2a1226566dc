namespace Fenvilia.UDS
{
    public interface IInputOutputControl
    {
        void InputOutputControlByidentifier();
    }
}
