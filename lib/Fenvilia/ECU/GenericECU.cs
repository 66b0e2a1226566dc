namespace Fenvilia.ECU
{
    public abstract class GenericECU : IGenericECU
    {
        UDS.GenericUdsECU _udsECU;

        public UDS.IGenericUdsECU udsECU
        {
            get { return _udsECU; }
            // The setter casts to the concrete GenericUdsECU, so assigning any other
            // IGenericUdsECU implementation throws InvalidCastException, while null passes
            // through.
            set { _udsECU = (UDS.GenericUdsECU)value; }
        }

        public virtual string GetEcuName()
        {
            return "ToDo: Override returning specific ECU Name";
        }

        public virtual string GetEcuVersion()
        {
            return "ToDo: Override returning Software implementation version number. ";
        }

        public virtual string GetEcuImplementation()
        {
            return "ToDo: Override returning Application Level Protocol Implementation";
        }
    }
}
