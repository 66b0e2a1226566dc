/*
 * Declares an internal up/down direction enum and a public menu-kind enum.
 */
using PowerButtonManager;

namespace ShellPowerButton
{
    internal enum Direction
    {
        None,
        Up,
        Down
    }
    public enum MenuType
    {
        Main,
        Services
    }
}
