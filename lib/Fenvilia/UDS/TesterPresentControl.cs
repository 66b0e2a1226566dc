/*
 * Start and Stop use 0x1 and 0x10, the same values as Start and Stop in SessionControl.
 */
namespace Fenvilia.UDS
{
    public enum TesterPresentControl : short {
        Start = 0x1,
        Stop  = 0x10
    }
}
