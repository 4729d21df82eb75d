/*
 * Declares one contract over system information: collecting data, reading it as plain, styled or
 * UTF-8 XML, querying hardware names, memory and clocks, refreshing CPU, GPU, application and
 * process data, and recording monitoring samples with marks.
 */
namespace PeltaLix
{
    /// <summary>
    /// Common interface for all systeminfo classes
    /// </summary>
    public interface ISystemInfo
    {
        void Init();
        void Deinit();

        void Collect();
        bool Collecting { get; }

        string GetXML();
        string GetStyledXML(string style);
        byte[] GetUTF8XML();
        string GetGuid();

        string GetCPUName();
        string GetCPUVendor();
        string GetGPUName();
        int GetMultiGPUCount();
        string GetOperatingSystem();
        ulong GetMemory();
        string GetStorageInfo();

        /// <summary>
        /// Unlike the COM clock getters, these take no core or update argument, so a caller can't
        /// select a core through them.
        /// </summary>
        ulong GetCPUMaxClock();
        ulong GetCPUIdleClock();
        ulong GetGPUEngineClock();
        ulong GetGPUMemoryClock();

        void UpdateCPU();
        void UpdateGPU();
        void UpdateApplications();
        void UpdateProcesses();

        void BeginMonitoring(int interval);
        void PauseMonitoring(bool pause);
        void MonitoringMark(long id);
        void EndMonitoring();
        byte[] GetMonitoringData();
        string GetXMLVersion();
        string GetBinaryVersion();
    }
}
