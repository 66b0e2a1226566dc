/*
 * Exposes a native build-info library's image version number and image type string through two
 * static methods. Each method demands unrestricted registry permission, writes an entry line to
 * the console, then calls the native function. Any failure inside the try, including a non-1
 * return from the type call, is rethrown as ManageBuildInfoServiceException with a fixed message,
 * and the original exception is not kept.
 */
using System;
using System.Text;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace ELLEDEX.Automotive.ManageBuildInfo
{
	public class ManageBuildInfoServiceException : Exception
	{
        internal ManageBuildInfoServiceException(string message) : base(message)
        { }
	}

    public sealed class ManageBuildInfoService
    {
        private ManageBuildInfoService() { }

        private static void SecurityCheck()
        {
            new RegistryPermission(PermissionState.Unrestricted).Demand();
        }

        [CLSCompliant(false)]
        public static int GetImageVersion()
        {

            // This call sits outside the try, so a failed permission demand reaches the caller
            // unwrapped.
            SecurityCheck();

            try
            {
                Console.WriteLine("Enter Get_Build_Ver NativeDLL");
                int imageVersion = NativeMethods.Get_Build_Ver();
                return imageVersion;
            }

            catch (Exception)
            {
                throw new ManageBuildInfoServiceException("Error requesting build version!!");
            }

        }

        [CLSCompliant(false)]
        public static string GetImageType()
        {

            SecurityCheck();

            try
            {
                Console.WriteLine("Enter GetImageType NativeDLL");
                // The native call writes the type into this buffer as Unicode text.
                StringBuilder buildType = new StringBuilder("012345678901234567890123456789012345678901234567890123456789012345", 65);

                // Only a return of 1 counts as success. Any other value throws, and the catch
                // turns it into the service exception.
                if (1 == NativeMethods.Get_Build_Type(buildType))
                {
                    return buildType.ToString();
                }
                else
                {
                    throw new ApplicationException();
                }

            }

            catch (Exception)
            {
                throw new ManageBuildInfoServiceException("Error requesting build type!!");
            }

        }
    }

    [System.Security.SuppressUnmanagedCodeSecurity]
    internal sealed class NativeMethods
    {
        private NativeMethods() { }

        [DllImport("Build_Info.dll", CharSet = CharSet.Auto)]
        internal static extern Int32 Get_Build_Ver();

        [DllImport("Build_Info.dll", CharSet = CharSet.Unicode)]
        internal static extern uint Get_Build_Type(StringBuilder type);
    }

}
