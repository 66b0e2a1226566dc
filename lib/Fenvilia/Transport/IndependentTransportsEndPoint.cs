/*
 * Vehicle endpoint: a System.Net.EndPoint subclass whose identity is a VehicleAddress struct of
 * family, address and port. The three-argument constructor fills that struct, and Address, Port
 * and AddressFamily read it back. Create, Serialize and CreateVehicleAddressFromSocketAddress give
 * no real conversion to or from SocketAddress here.
 */
using System.Net;
using System.Net.Sockets;

namespace Fenvilia.Transport
{
    /// <summary>
    /// IndependentTransportsEndPoint is descendant of System.Net.EndPoint.
    /// System.Net.EndPoint is an abstract class that identifies the network address of a socket connection endpoint.
    /// </summary> 
    public abstract class IndependentTransportsEndPoint: System.Net.EndPoint
    {
        public VehicleAddress vehicleAddress;

        #region Contructors
        public IndependentTransportsEndPoint() { }

        /// <summary>
        /// Writes go to the internal fields of a field, not a property, so they change the stored
        /// struct in place rather than a copy.
        /// </summary>
        public IndependentTransportsEndPoint(int address, int port, IndependentTransportsAddressFamily addressFamily)
        {
            this.vehicleAddress.port = port;
            this.vehicleAddress.address = address;
            this.vehicleAddress.addressFamily = addressFamily;
        }
        #endregion

        #region Public methods
        public virtual System.Net.EndPoint Create(VehicleAddress vehicleAddress)
        {
            return null;
        }

        public override System.Net.EndPoint Create(System.Net.SocketAddress socketAddress)
        {
            return null;
        }

        /// <summary>
        /// Returns a fresh default VehicleAddress (family Unspecified, address 0, port 0) whatever
        /// socketAddress holds.
        /// </summary>
        public static VehicleAddress CreateVehicleAddressFromSocketAddress(System.Net.SocketAddress socketAddress)
        {
            VehicleAddress addr = new VehicleAddress();
            return addr;
        }
        
        public override System.Net.SocketAddress Serialize()
        {
            return null;
        }
        #endregion

        #region public Properties
        public int Address
        {
            get { return this.vehicleAddress.Address; }
        }

        public override System.Net.Sockets.AddressFamily AddressFamily
        {
            get 
            {
                // The short enum is converted by number; for example, Can (33) becomes the
                // AddressFamily whose value is 33, whatever name the System.Net side gives that
                // number.
                return (System.Net.Sockets.AddressFamily)this.vehicleAddress.AddressFamily;
            }
        }

        public virtual int Port
        {
            get
            {
                return this.vehicleAddress.Port;
            }
        }
        #endregion
    }
}
