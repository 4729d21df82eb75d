/*
 * Declares COM interfaces that a native system-information component exposes, grouped by
 * capability: collection and XML output, legacy clock queries and refreshes, monitoring, GPU
 * count, hardware queries, storage and versions. Each interface is matched by its Guid, and
 * TypeIdentifier with ComImport lets it stand in for an equivalent embedded interop type. Every
 * method returns void and hands its results back through out parameters, so a failing HRESULT
 * surfaces as a COMException rather than as a return value. Casting a COM object to one of these
 * interfaces performs QueryInterface for its Guid and throws InvalidCastException if the object
 * lacks it.
 */
using System;
using System.Runtime.InteropServices;

namespace dalvatro
{
    // INTERFACE: MinotecSystemInfo

    [Guid("CD1ED9E7-56FB-4C95-996C-CC86DF51165B")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfo3
    {
        [DispId(1)]
        void collect();

        /// <summary>
        /// The SAFEARRAY of VT_UI1 is converted into a fresh byte[], so the caller can keep it
        /// after later calls.
        /// </summary>
        [DispId(2)]
        void getUTF8XML([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)][Out] out byte[] xml);

        [DispId(3)]
        void getGuid([MarshalAs(UnmanagedType.BStr)] out string guid);
    }

    [Guid("93382A45-8441-4A42-BE09-95C7D0550B94")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfo2
    {
        /// <summary>
        /// This collect takes a key string. IMinotecSystemInfo3.collect takes none.
        /// </summary>
        [DispId(1)]
        void collect([MarshalAs(UnmanagedType.BStr)][In] string key);
        [DispId(2)]
        void getXML([MarshalAs(UnmanagedType.BStr)][Out] out string xml);
        [DispId(3)]
        void getXMLStyled([MarshalAs(UnmanagedType.BStr)][Out] out string xml,
            [MarshalAs(UnmanagedType.BStr)][In] string style);
    }

    // INTERFACE: MinotecSystemInfoLegacyQuery

    [Guid("CA02ED4B-BCCA-4800-9167-E209D65B0DD4")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoLegacyQuery
    {
        /// <summary>
        /// update and core are single bytes to match 8-bit native parameters; declaring them as int
        /// or bool would change how the arguments are marshalled.
        /// </summary>
        [DispId(1)]
        void getCPUMaxClock(
                      [In] byte update,
                      [In] byte core,
            [Out] out ulong clock);

        [DispId(2)]
        void getCPUIdleClock(
                      [In] byte update,
                      [In] byte core,
            [Out] out ulong clock);

        [DispId(3)]
        void getGPUEngineClock(
                      [In] byte core,
            [Out] out ulong clock);

        [DispId(4)]
        void getGPUMemoryClock(
                      [In] byte core,
            [Out] out ulong clock);

        [DispId(5)]
        void updateCPU();
        [DispId(6)]
        void updateGPU();
        [DispId(7)]
        void updateApplications();
        [DispId(8)]
        void updateProcesses();

    }

    // INTERFACE: MinotecSystemInfoMonitoring

    [Guid("0B5E3ED6-812F-42A3-AE6E-2831BC73869A")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoMonitoring
    {
        [DispId(1)]
        void beginMonitoring([In] int interval);

        [DispId(2)]
        void endMonitoring();

        /// <summary>
        /// paused is a byte, while ISystemInfo.PauseMonitoring takes a bool, so a caller must
        /// convert between the two.
        /// </summary>
        [DispId(3)]
        void pauseMonitoring([In] byte paused);

        [DispId(4)]
        void monitoringMark([In] Int64 id);
    }

    /// <summary>
    /// This interface has its own IID and DispId scope, so DispId 4 here doesn't clash with
    /// monitoringMark in IMinotecSystemInfoMonitoring.
    /// </summary>
    [Guid("07B410BC-07FC-48BB-9E96-CBB51E22A64F")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoMonitoring2
    {
        /// <summary>
        /// Both monitoring interfaces declare pauseMonitoring with DispId 3, so either one can
        /// pause, but getMonitoringData is reachable only after casting to this interface.
        /// </summary>
        [DispId(3)]
        void pauseMonitoring([In] byte paused);

        [DispId(4)]
        void getMonitoringData([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)][Out] out byte[] data);
    }

    // INTERFACE: MinotecSystemInfoMultiGPU

    [Guid("529EEE5B-86C5-4DB1-A27E-BC2633BEC7D2")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoMultiGPU
    {
        /// <summary>
        /// count arrives as a uint, while ISystemInfo.GetMultiGPUCount returns an int, so the value
        /// needs a cast.
        /// </summary>
        [DispId(1)]
        void getMultiGPUCount([Out] out uint count);
    }

    // INTERFACE: MinotecSystemInfoQuery

    [Guid("5722DB8F-81CD-4B90-88F3-C21B90654226")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoQuery
    {
        [DispId(1)]
        void getCPUName([MarshalAs(UnmanagedType.BStr)][Out] out string name);

        [DispId(2)]
        void getCPUVendor([MarshalAs(UnmanagedType.BStr)][Out] out string vendor);

        [DispId(3)]
        void getGPUName([MarshalAs(UnmanagedType.BStr)][Out] out string card);

        [DispId(4)]
        void getOS([MarshalAs(UnmanagedType.BStr)][Out] out string os);

        /// <summary>
        /// memory is an unsigned 64-bit value, which matches the ulong returned by
        /// ISystemInfo.GetMemory.
        /// </summary>
        [DispId(5)]
        void getMemory([Out] out UInt64 memory);
    }

    // INTERFACE: MinotecSystemInfoQueryStorage

    [Guid("A9FE1EB5-8D0A-46D3-B6FE-72FE98F92444")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoQueryStorage
    {
        /// <summary>
        /// The storage description comes back as a single BSTR string, which matches the string
        /// returned by ISystemInfo.GetStorageInfo.
        /// </summary>
        [DispId(1)]
        void getStorageInfo([MarshalAs(UnmanagedType.BStr)][Out] out string xml);
    }

    // INTERFACE: MinotecSystemInfoVersion

    [Guid("9A0ED57E-D4F6-4EE7-9B82-35140CD4B2A4")]
    [TypeIdentifier]
    [ComImport]
    public interface IMinotecSystemInfoVersion
    {
        [DispId(1)]
        void getXMLVersion([MarshalAs(UnmanagedType.BStr)][Out] out string versionstr);
        [DispId(2)]
        void getBinVersion([MarshalAs(UnmanagedType.BStr)][Out] out string versionstr);
    }

}
