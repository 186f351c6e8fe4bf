/*
 * Declares P/Invoke signatures for Win32 functions in user32.dll and kernel32.dll:
 * device-interface notification registration, window lookup, file handle open and close,
 * last-error access and event creation. It holds no state and only forwards calls to the native
 * functions.
 */
using System;
using System.Runtime.InteropServices;

namespace ESC_Toolset
{
    class winapi
    {
        /// <summary>
        /// Sequential layout with Unicode marshalling matches the native wide-character structure.
        /// dbcc_size must hold the marshalled size, for example from Marshal.SizeOf, before the
        /// structure is passed to RegisterDeviceNotification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            ref DEV_BROADCAST_DEVICEINTERFACE NotificationFilter,
            uint Flags);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(
            string lpClassName,
            string lpWindowName);
       
        /// <summary>
        /// CharSet.Unicode binds to CreateFileW, so lpFileName must already hold the path as UTF-16
        /// bytes ending in a zero character.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(
            byte[] lpFileName, 
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, 
            uint dwFlagsAndAttributes, 
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
        [DllImport("kernel32.dll")]
        public static extern uint SetLastError(uint errorcode);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
    }

}
