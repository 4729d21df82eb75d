using System;
using System.Runtime.InteropServices;

namespace PeltaLix
{
    /// <summary>
    /// Creates COM objects out of process with administrator rights through the COM elevation
    /// moniker. Windows only: elsewhere ole32 is missing and the call throws.
    /// </summary>
    class UACManager
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BIND_OPTS3
        {
            public uint cbStruct;
            public uint grfFlags;
            public uint grfMode;
            public uint dwTickCountDeadline;
            public uint dwTrackFlags;
            public uint dwClassContext;
            public uint locale;
            public IntPtr pServerInfo;
            public IntPtr hwnd;
        }

        private const uint CLSCTX_LOCAL_SERVER = 0x4;

        [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        private static extern object CoGetObject(string pszName, [In] ref BIND_OPTS3 pBindOptions, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid);

        /// <summary>
        /// Binds "Elevation:Administrator!new:{clsid}" and returns the object queried for iid. A
        /// failing HRESULT, a refused UAC prompt among them, throws.
        /// </summary>
        public static object LaunchCOMObject(Guid clsid, Guid iid)
        {
            BIND_OPTS3 bindOptions = new BIND_OPTS3();
            bindOptions.cbStruct = (uint)Marshal.SizeOf(typeof(BIND_OPTS3));
            bindOptions.dwClassContext = CLSCTX_LOCAL_SERVER;
            string monikerName = "Elevation:Administrator!new:{" + clsid.ToString("D").ToUpperInvariant() + "}";
            return CoGetObject(monikerName, ref bindOptions, iid);
        }
    }
}
