/*
 * Mutable struct of address family, address and port that backs IndependentTransportsEndPoint. Its
 * internal fields let the endpoint constructor assign members directly. A default instance has
 * family Unspecified and zero address and port.
 */
namespace Fenvilia.Transport
{
    public struct VehicleAddress
    {
        internal IndependentTransportsAddressFamily addressFamily;
        internal int address;
        internal int port;

        public IndependentTransportsAddressFamily AddressFamily
        {
            get { return this.addressFamily; }
            set { this.addressFamily = value; }
        }

        public int Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }
    }
}
