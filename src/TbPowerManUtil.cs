using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Spycheck
{
    public static class TbPowerManUtil
    {
        // CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS)
        const uint IoctlForcePower = (0x22 << 16) | (0x800 << 2);
        const uint GenericReadWrite = 0xC0000000;
        const uint OpenExisting = 3;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        public static bool IsInstalled()
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TbPowerMan"))
            {
                return service != null;
            }
        }

        /// <summary>
        /// pnputil exits with 3010 when the driver is installed but Windows must restart.
        /// </summary>
        public static bool InstallDriver()
        {
            string inf = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TbPowerMan", "TbPowerMan.inf");

            try
            {
                using (Process pnputil = Process.Start(new ProcessStartInfo { FileName = "pnputil.exe", Arguments = "/add-driver \"" + inf + "\" /install", UseShellExecute = true, Verb = "runas" }))
                {
                    pnputil.WaitForExit();
                    return pnputil.ExitCode == 0 || pnputil.ExitCode == 3010;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        public static bool EnablePower()
        {
            using (SafeFileHandle device = CreateFile(@"\\.\TbPowerMan", GenericReadWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (device.IsInvalid)
                    throw ErrorToException(Marshal.GetLastWin32Error());

                uint bytesReturned;
                if (!DeviceIoControl(device, IoctlForcePower, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero))
                    throw ErrorToException(Marshal.GetLastWin32Error());
            }

            // The powered controller takes a few seconds to appear on the PCI bus, and the caller
            // builds the report right after.
            Thread.Sleep(5000);
            return true;
        }

        /// <summary>
        /// Error 2 means the service is registered but its device is not there yet, because the
        /// driver loads at the next restart; error 50 means the controller has no force-power
        /// support.
        /// </summary>
        internal static Exception ErrorToException(int error)
        {
            switch (error)
            {
                case 2:
                    return new WinRestartPendingException();
                case 50:
                    return new TbPowerManControllerNotSupportedException();
                default:
                    return new Win32Exception(error);
            }
        }
    }
}
