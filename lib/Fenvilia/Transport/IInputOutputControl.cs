/*
 * Contract holding an OBD pinout, with key and crank switches and multiplexing.
 */
namespace Fenvilia.Transport
{
    public interface IInputOutputControl
    {
        OBDBaseConfiguration OBDBaseConfiguration { get; set; }

        void key(bool action);

        void crank(bool action);

        void multiplex(OBDBaseConfiguration pinout);
    }
}
