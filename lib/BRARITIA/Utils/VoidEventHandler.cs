namespace BRARITIA.Utils
{
    public delegate void VoidEventHandler();
}
