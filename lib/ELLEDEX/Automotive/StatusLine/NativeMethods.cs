/*
 * Declares static P/Invoke bindings to two parameterless functions in ConvStatusLine.dll, which
 * StatusLineService calls.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace ELLEDEX.Automotive.StatusLine
{
    /// <summary>
    /// Skips the runtime's per-call stack walk for unmanaged-code permission; StatusLineService
    /// demands its own permission first.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal sealed class NativeMethods
    {
        private NativeMethods() { }
        // Icon Symbol
        [DllImport("ConvStatusLine.dll", EntryPoint = "Conv_Status_Line", CharSet = CharSet.Auto)]
        internal static extern bool Conv_Status_Line();
        [DllImport("ConvStatusLine.dll", EntryPoint = "Clear_Conv_Status_Line", CharSet = CharSet.Auto)]
        internal static extern bool Clear_Conv_Status_Line();
    }
}
