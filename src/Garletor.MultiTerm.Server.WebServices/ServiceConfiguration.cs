/*
 * Reads the web service username and port from the machine registry when constructed. The key path
 * depends on whether the operating system is 32-bit, which is checked through the process pointer
 * size and the kernel32 function IsWow64Process. If a value is absent, it falls back to "sa" or
 * 10007.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Garletor.MultiTerm.Server.WebServices
{
    internal class ServiceConfiguration
    {
        #region Constants
        private const string KEY_PATH32 = "HKEY_LOCAL_MACHINE\\Software\\GARLETOR\\Platform\\Services\\Application";
        private const string KEY_PATH = "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\GARLETOR\\Platform\\Services\\Application";
        private const string KEY_USERNAME = "WebServicesUsername";
        private const string KEY_PORT = "WebServicesPort";

        private const string DEFAULT_USERNAME = "sa";
        private const UInt16 DEFAULT_PORT = 10007;
        #endregion

        public Int32 Port { get; internal set; }
        public string Username { get; internal set; }

        public ServiceConfiguration()
        {
            Load();
        }

        public void Load()
        {
            // On a 64-bit OS this reads the Wow6432Node path, the 32-bit registry view.
            string path = Is32BitOS ? KEY_PATH32 : KEY_PATH;
            try
            {
                Username = (string)Registry.GetValue(path, KEY_USERNAME, null) ?? DEFAULT_USERNAME;
                // Convert.ToUInt16 throws OverflowException for a stored number outside 0..65535,
                // for example 70000, and that exception is caught below.
                Port = Convert.ToUInt16(Registry.GetValue(path, KEY_PORT, null) ?? DEFAULT_PORT);
            }
            catch (OverflowException)
            {
                // Username has already been assigned by this point, so only Port falls back.
                Port = DEFAULT_PORT;
            }
            catch (IOException)
            {
                Username = DEFAULT_USERNAME;
            }
        }

        #region Check if OS is 64 bit
        private Boolean Is32BitOS
        {
            get
            {
                // IntPtr.Size is 8 in a 64-bit process, and 8 * 8 == 64.
                if (IntPtr.Size * 8 == 64)
                {
                    // 64-bit .NET program, must be a 64-bit OS
                    return false;
                }
                else
                {
                    // 32-bit .NET program, but might be a 32-bit program on a 64-bit OS
                    Boolean is64BitOperatingSystem;
                    // IsWow64Process reports true for a 32-bit process running under WOW64, which
                    // means the OS is 64-bit.
                    if (!IsWow64Process(Process.GetCurrentProcess().Handle, out is64BitOperatingSystem))
                    {
                        // With no arguments, Win32Exception takes the last Win32 error, which is
                        // available because of SetLastError on the import.
                        throw new Win32Exception();
                    }
                    else if (is64BitOperatingSystem)
                    {
                        // We're running on 64 bit
                        return false;
                    }
                    // We're 32 bit
                    return true;
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean IsWow64Process(IntPtr processHandle, out Boolean isWow64Process);
        #endregion
    }
}
