/*
 * Declares a single COM interface that gathers collection, hardware names, clocks, OS, memory, XML
 * and refresh calls behind one Guid, with DispIds running from 1 to 14 and then 16 and 17.
 */
using System;
using System.Runtime.InteropServices;

namespace obvonex
{
    /// <summary>
    /// One interface with most of the members the dalvatro interfaces divide up. Its IID, DispIds
    /// and declaration order must match the native layout.
    /// </summary>
    [Guid("96B9667D-889A-4C0C-B2DE-ADA9312E2FCC")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfo
    {
        [DispId(1)]
        void collect([In, MarshalAs(UnmanagedType.BStr)] string key);

        [DispId(2)]
        void getCPUName([MarshalAs(UnmanagedType.BStr)][Out] out string name);

        [DispId(3)]
        void getCPUVendor([MarshalAs(UnmanagedType.BStr)][Out] out string vendor);

        /// <summary>
        /// Unlike getGPUName's out string, card is passed by ref in both directions, so the
        /// caller's current value is marshalled to the component and then replaced by whatever the
        /// component writes back.
        /// </summary>
        [DispId(4)]
        void getGraphicsCard([In, Out, MarshalAs(UnmanagedType.BStr)] ref string card);

        [DispId(5)]
        void getCPUMaxClock([In] byte update, [In] byte core, [Out] out ulong clock);

        [DispId(6)]
        void getCPUIdleClock([In] byte update, [In] byte core, [Out] out ulong clock);

        [DispId(7)]
        void getGPUEngineClock([In] byte core, [Out] out ulong clock);

        [DispId(8)]
        void getGPUMemoryClock([In] byte core, [Out] out ulong clock);

        [DispId(9)]
        void getOS([MarshalAs(UnmanagedType.BStr)][Out] out string os);

        [DispId(10)]
        void getMemory([Out] out UInt64 memory);

        [DispId(11)]
        void getXML([MarshalAs(UnmanagedType.BStr)][Out] out string xml);

        [DispId(12)]
        void updateApplications();

        [DispId(13)]
        void updateProcesses();

        [DispId(14)]
        void getXMLStyled([MarshalAs(UnmanagedType.BStr)][Out] out string xml,
            [MarshalAs(UnmanagedType.BStr)][In] string style);

        /// <summary>
        /// No member here carries DispId 15; late-bound calls are resolved by DispId, while
        /// early-bound calls use the slot given by declaration position.
        /// </summary>
        [DispId(16)]
        void updateCPU();

        [DispId(17)]
        void updateGPU();
    }
}
