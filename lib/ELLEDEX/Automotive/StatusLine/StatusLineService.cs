/*
 * Wraps the native status-line calls in two static methods. Each demands unrestricted registry
 * permission, then calls into ConvStatusLine.dll and turns any exception from that call into
 * StatusLineServiceException.
 */
using System;
using System.Security.Permissions;

namespace ELLEDEX.Automotive.StatusLine
{
    public class StatusLineServiceException:Exception
    {
        internal StatusLineServiceException(string message) : base(message){}
    }

    public sealed class StatusLineService
    {
        private StatusLineService() { }
        private static void SecurityCheck()
        {
            // Demand walks the call stack and throws SecurityException if any caller lacks the
            // permission, so no native code runs for them.
            new RegistryPermission(PermissionState.Unrestricted).Demand();
        }
        public static void RequestEnvelope()
        {
            SecurityCheck();
            try
            {
                NativeMethods.Conv_Status_Line();
            }
            catch (Exception)
            {
                // Failures such as a missing DLL or entry point land here, and the original
                // exception is not attached.
                throw new StatusLineServiceException("Error request Icon!!");
            }
        }
        public static void ClearEnvelope()
        {
            SecurityCheck();
            try
            {
                NativeMethods.Clear_Conv_Status_Line();
            }
            catch (Exception)
            {
                throw new StatusLineServiceException("Error request Icon!!");
            }
        }
    }
}
