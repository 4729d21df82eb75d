using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Text;
using System.Xml.Linq;
using System.Xml;

namespace PeltaLix
{
    /// <summary>
    /// Owns at most one ISystemInfo connection at a time. It logs through the main window and reads
    /// and writes the collector's switches under HKEY_LOCAL_MACHINE.
    /// </summary>
    class Core
    {
        public Core(MainWindow mainWindow)
        {
            m_MainWindow = mainWindow;
        }

        private void AddLogMessage(string msg)
        {
            m_MainWindow.AddLogMessage(msg);
        }

        public void Connectv3()
        {
            // The previous instance is Deinit'd before it is replaced, so there is never more than
            // one connection.
            Disconnect();
            m_SystemInfo = new SystemInfo3();
            m_SystemInfo.Init();
            AddLogMessage("Connected SOLTEVAN v3");
            AddLogMessage("Binary version: " + m_SystemInfo.GetBinaryVersion());
            AddLogMessage("XML version: " + m_SystemInfo.GetXMLVersion());
        }

        public void Connectv2()
        {
            Disconnect();
            m_SystemInfo = new SystemInfo2();
            m_SystemInfo.Init();
            AddLogMessage("Connected SOLTEVAN v2");
            AddLogMessage("Binary version: " + m_SystemInfo.GetBinaryVersion());
            AddLogMessage("XML version: " + m_SystemInfo.GetXMLVersion());
        }

        public void Connectv1()
        {
            Disconnect();
            m_SystemInfo = new SystemInfo1();
            m_SystemInfo.Init();
            AddLogMessage("Connected SOLTEVAN v1");
            AddLogMessage("Binary version: " + m_SystemInfo.GetBinaryVersion());
            AddLogMessage("XML version: " + m_SystemInfo.GetXMLVersion());
        }

        public void Disconnect()
        {
            if (m_SystemInfo != null)
            {
                m_SystemInfo.Deinit();
                m_SystemInfo = null;
                AddLogMessage("Disconnected");
            }
        }

        public void CollectSync()
        {
            if (m_SystemInfo != null)
            {
                AddLogMessage("Collecting...");
                m_SystemInfo.Collect();
                // Blocks the calling thread, polling every 100 ms. The troubleshooting worker
                // calls it, and on the UI thread it would freeze the window until collection ends.
                while (m_SystemInfo.Collecting)
                    Thread.Sleep(100);
                AddLogMessage("Finished.");
            }
            else
            {
                AddLogMessage("Not connected");
            }
        }

        public void CollectAsync()
        {
            if (m_SystemInfo != null)
            {
                AddLogMessage("Collecting...");
                m_SystemInfo.Collect();
                WaitSystemInfo();
            }
            else
            {
                AddLogMessage("Not connected");
            }
        }

        /// <summary>
        /// Polls without holding the dispatcher. Each check sleeps 100 ms and then re-queues itself
        /// at Background priority, so input and rendering run between polls. If Disconnect runs
        /// meanwhile, the next poll logs and stops.
        /// </summary>
        public void WaitSystemInfo()
        {
            if (m_SystemInfo == null)
            {
                AddLogMessage("SystemInfo disconnected unexpectedly.");
                return;
            }
            if (m_SystemInfo.Collecting)
            {
                Thread.Sleep(100);
                m_MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate(object param)
                    {
                        WaitSystemInfo();
                    }, null);
            }
            else
                AddLogMessage("Collecting SystemInfo finished.");
        }

        public string Save()
        {
            if (m_SystemInfo != null)
            {
                try
                {
                    string folderFSI = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Minotec SystemInfo";
                    if (!Directory.Exists(folderFSI))
                    {
                        Directory.CreateDirectory(folderFSI);
                    }
                    // The name is the machine name, an underscore and yyyyMMdd_HHmmss. Two saves
                    // in the same second, from Save or SaveBinary, target the same file, and the
                    // later write replaces the earlier one.
                    string currentFileName = Path.Combine(folderFSI, Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
                    String xmlRaw = m_SystemInfo.GetXML();
                    // Leading byte-order-mark characters are stripped so parsing starts at the XML
                    // itself.
                    XElement root = XElement.Parse(Bomless(xmlRaw));
                    XmlWriterSettings xmlSettings = new XmlWriterSettings();
                    // UnicodeEncoding is UTF-16 little-endian, written with a byte-order mark.
                    xmlSettings.Encoding = new UnicodeEncoding();
                    using (XmlWriter writer = XmlWriter.Create(currentFileName, xmlSettings))
                    {
                        root.WriteTo(writer);
                    }
                    return currentFileName;
                }
                catch (Exception e)
                {
                    AddLogMessage("Save failed: " + e.Message);
                    return "";
                }
            }
            else
            {
                AddLogMessage("Not connected");
                return "";
            }
        }

        public string SaveBinary()
        {
            if (m_SystemInfo != null)
            {
                try
                {
                    string folderFSI = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Minotec SystemInfo";
                    if (!Directory.Exists(folderFSI))
                    {
                        Directory.CreateDirectory(folderFSI);
                    }
                    string currentFileName = Path.Combine(folderFSI, Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml");
                    // The bytes are written exactly as returned, with no parsing or re-encoding,
                    // unlike Save.
                    byte[] binaryDataRaw = m_SystemInfo.GetUTF8XML();
                    File.WriteAllBytes(currentFileName, binaryDataRaw);
                    return currentFileName;
                }
                catch (Exception e)
                {
                    AddLogMessage("Save failed: " + e.Message);
                    return "";
                }
            }
            else
            {
                AddLogMessage("Not connected");
                return "";
            }
        }

        public void Guid()
        {
            AddLogMessage("Guid: " + (m_SystemInfo != null ? m_SystemInfo.GetGuid() : ""));
        }

        public void Query()
        {
            if (m_SystemInfo != null)
            {
                AddLogMessage("CPU: " + m_SystemInfo.GetCPUName());
                AddLogMessage("CPU vendor: " + m_SystemInfo.GetCPUVendor());
                AddLogMessage("GPU: " + m_SystemInfo.GetGPUName());
                AddLogMessage("Memory: " + m_SystemInfo.GetMemory());
                AddLogMessage("OS: " + m_SystemInfo.GetOperatingSystem());
                AddLogMessage("GPU count: " + m_SystemInfo.GetMultiGPUCount());
            }
            else
            {
                AddLogMessage("Not connected");
            }
        }

        public void QueryLegacy()
        {
            if (m_SystemInfo != null)
            {
                AddLogMessage("CPU max clock: " + m_SystemInfo.GetCPUMaxClock());
                AddLogMessage("CPU idle clock: " + m_SystemInfo.GetCPUIdleClock());
                AddLogMessage("GPU engine clock: " + m_SystemInfo.GetGPUEngineClock());
                AddLogMessage("GPU memory clock: " + m_SystemInfo.GetGPUMemoryClock());
                m_SystemInfo.UpdateCPU();
                AddLogMessage("Updated CPU");
                m_SystemInfo.UpdateGPU();
                AddLogMessage("Updated GPU");
                m_SystemInfo.UpdateApplications();
                AddLogMessage("Updated applications");
                m_SystemInfo.UpdateProcesses();
                AddLogMessage("Updated processes");
            }
            else
            {
                AddLogMessage("Not connected");
            }
        }

        public void QueryStorage()
        {
            if (m_SystemInfo != null)
            {
                AddLogMessage("Storage info: " + "\n" + m_SystemInfo.GetStorageInfo());
            }
            else
            {
                AddLogMessage("Not connected");
            }
        }

        /// <summary>
        /// Requires a connection; m_SystemInfo is not null-checked in the monitoring methods.
        /// </summary>
        public void BeginMonitoring(int interval)
        {
            AddLogMessage("Begin monitoring");
            m_SystemInfo.BeginMonitoring(interval);
        }

        public void PauseMonitoring(bool pause)
        {
            AddLogMessage(pause ? "Pause monitoring" : "Resume monitoring");
            m_SystemInfo.PauseMonitoring(pause);
        }

        public void MonitoringMark()
        {
            AddLogMessage("Monitoring mark " + m_MonitoringMarkId);
            m_SystemInfo.MonitoringMark(m_MonitoringMarkId);
            // The id is static, so it is shared by every Core. After marks 1, 2 and 3 the next is
            // 4 until EndMonitoring resets it to 1.
            m_MonitoringMarkId++;
        }

        public string GetMonitoringData()
        {
            byte[] bytes = m_SystemInfo.GetMonitoringData();
            return Encoding.UTF8.GetString(bytes);
        }

        public void EndMonitoring()
        {
            AddLogMessage("End monitoring");
            m_SystemInfo.EndMonitoring();
            m_MonitoringMarkId = 1;
        }

        private string Bomless(string xml)
        {
            // TrimStart removes any number of leading U+FEFF or U+FFFE characters, not just one.
            return xml.TrimStart(m_Boms);
        }

        public void Statistics()
        {
            RegistryKey componentKeys = Registry.LocalMachine.OpenSubKey(m_KeyComponentsRelative);
            if (componentKeys != null)
            {
                var componentIds = componentKeys.GetSubKeyNames();
                foreach (var id in componentIds)
                {
                    var subKey = m_KeyComponents + "\\" + id;
                    // Components with no Name value, or an empty one, are not listed.
                    var name = (string)Registry.GetValue(subKey, m_ValueName, "");
                    if (name != null && name != "")
                    {
                        var start = (string)Registry.GetValue(subKey, m_ValueLastStart, "-");
                        var end = (string)Registry.GetValue(subKey, m_ValueLastEnd, "-");
                        // A missing Enabled value counts as enabled.
                        var enabled = GetRegValue(subKey, m_ValueEnabled, 1) != 0 ? "enabled" : "disabled";
                        var notes = (string)Registry.GetValue(subKey, m_ValueLastNotes, "-");
                        AddLogMessage("Component " + name + ", " + enabled + ", " + start + " to " + end + ", notes: " + notes);
                    }
                }
                componentKeys.Close();
            }
        }

        /// <summary>
        /// Registry.GetValue returns null for a missing key and defaultValue for a missing value,
        /// and both give defaultValue. A present value must be a DWORD or the int cast throws.
        /// </summary>
        public int GetRegValue(string key, string value, int defaultValue)
        {
            var keyValue = Registry.GetValue(key, value, defaultValue);
            int result = defaultValue;
            if (keyValue != null)
            {
                result = (int)keyValue;
            }
            return result;
        }

        public bool LoadComponentEnableFlag(int id)
        {
            // An absent flag means enabled.
            var flag = GetRegValue(m_KeyComponents + "\\" + id, m_ValueEnabled, 1);
            if (flag == 0)
                return false;
            return true;
        }

        public void SaveComponentEnableFlag(int id, bool flag)
        {
            // Registry.SetValue creates the component key if it does not exist yet.
            Registry.SetValue(m_KeyComponents + "\\" + id, m_ValueEnabled, flag ? 1 : 0, RegistryValueKind.DWord);
        }

        public bool LoadComponentRemoteFlag(int id)
        {
            // An absent flag means remoted.
            var flag = GetRegValue(m_KeyComponents + "\\" + id, m_ValueRemoted, 1);
            if (flag == 0)
                return false;
            return true;
        }

        public void SaveComponentRemoteFlag(int id, bool flag)
        {
            Registry.SetValue(m_KeyComponents + "\\" + id, m_ValueRemoted, flag ? 1 : 0, RegistryValueKind.DWord);
        }

        public bool LoadDebuggingFlag()
        {
            // An absent flag means debugging is off.
            var flag = GetRegValue(m_KeySystemInfo, m_ValueDebugging, 0);
            if (flag == 0)
                return false;
            return true;
        }

        public void SaveDebuggingFlag(bool flag)
        {
            Registry.SetValue(m_KeySystemInfo, m_ValueDebugging, flag ? 1 : 0, RegistryValueKind.DWord);
        }

        public int LoadDebugSleepValue()
        {
            return GetRegValue(m_KeySystemInfo, m_ValueDebugSleep, 0);
        }

        public void SaveDebugSleepValue(int value)
        {
            Registry.SetValue(m_KeySystemInfo, m_ValueDebugSleep, value, RegistryValueKind.DWord);
        }

        public bool LoadDebugPauseExitFlag()
        {
            var flag = GetRegValue(m_KeySystemInfo, m_ValueDebugPauseExit, 0);
            if (flag == 0)
                return false;
            return true;
        }

        public void SaveDebugPauseExitFlag(bool flag)
        {
            Registry.SetValue(m_KeySystemInfo, m_ValueDebugPauseExit, flag ? 1 : 0, RegistryValueKind.DWord);
        }

        public void CleanRegistry()
        {
            // Removes the components subtree as well. Passing false means a missing key raises no
            // exception.
            Registry.LocalMachine.DeleteSubKeyTree(m_KeySystemInfoRelative, false);
        }

        /// <summary>
        /// The flag is set before queueing, so a second start while a run is active returns at
        /// once.
        /// </summary>
        public void StartTroubleshoot(IDictionary<int, String> components)
        {
            if (m_IsTroubleShooting) return;
            m_IsTroubleShooting = true;
            ThreadPool.QueueUserWorkItem(TroubleshootThread, components);
        }

        public void CancelTroubleshoot()
        {
            // This only requests a stop. The worker notices it before the next component, and the
            // restore step still runs.
            m_IsTroubleShooting = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it touches controls only through Dispatcher.Invoke. It
        /// enables exactly one component per round, does a blocking v3 connect and collect, then
        /// puts back every component's enable flag as it was at the start.
        /// </summary>
        private void TroubleshootThread(Object state)
        {
            AddLogMessage("Starting troubleshooting...");
            var components = (IDictionary<int, String>)state;
            var previousEnabled = new Dictionary<int, bool>();
            // The pause checkbox is read once at the start and then disabled, so changing it
            // mid-run has no effect.
            bool pause = false;
            // GUI things
            m_MainWindow.Dispatcher.Invoke((ThreadStart)delegate()
            {
                m_MainWindow.buttonTroubleshootStart.IsEnabled = false;
                m_MainWindow.buttonTroubleshootCancel.IsEnabled = true;
                m_MainWindow.checkBoxTroubleshootPause.IsEnabled = false;
                pause = m_MainWindow.checkBoxTroubleshootPause.IsChecked.GetValueOrDefault(false);
            });
            // Disconnect main form
            Disconnect();
            // Save previous enables
            foreach (int id in components.Keys)
                previousEnabled[id] = LoadComponentEnableFlag(id);
            // The cancel flag is checked only before each component starts. A connect and collect
            // already running always finishes first.
            try
            {
                foreach (int id in components.Keys)
                {
                    if (!m_IsTroubleShooting)
                    {
                        AddLogMessage("Troubleshooting canceled.");
                        break;
                    }
                    if (pause)
                    {
                        // Yes tests the component and No skips it. Cancel leaves the loop without the
                        // "canceled" log line, but enable flags are still restored.
                        var result = MessageBox.Show("Test component: " + components[id] + "?", "Confirmation", MessageBoxButton.YesNoCancel);
                        if (result == MessageBoxResult.No)
                        {
                            AddLogMessage("Skipped component " + components[id]);
                            continue;
                        }
                        else if (result == MessageBoxResult.Cancel)
                            break;
                    }
                    // Disable all
                    foreach (int i in components.Keys)
                        SaveComponentEnableFlag(i, false);
                    // Enable one
                    SaveComponentEnableFlag(id, true);
                    AddLogMessage("Now testing component " + components[id] + " enabled");
                    // Flags are written before connecting, so the new connection starts with only this
                    // component enabled.
                    Connectv3();
                    CollectSync();
                    // Disconnecting each round means the next round's flags are picked up by a fresh
                    // connection.
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                // A failed registry write, connect or collect ends the run here; the restore
                // below still runs.
                AddLogMessage("Troubleshooting failed: " + e.Message);
                Disconnect();
            }
            // Restore enables
            foreach (int id in components.Keys)
                SaveComponentEnableFlag(id, previousEnabled[id]);
            // Restore GUI things
            m_MainWindow.Dispatcher.Invoke((ThreadStart)delegate()
            {
                m_MainWindow.buttonTroubleshootStart.IsEnabled = true;
                m_MainWindow.buttonTroubleshootCancel.IsEnabled = false;
                m_MainWindow.checkBoxTroubleshootPause.IsEnabled = true;
            });
            AddLogMessage("Troubleshooting finished.");
            // The flag is cleared last, so StartTroubleshoot cannot begin another run until the
            // buttons have been restored.
            m_IsTroubleShooting = false;
        }

        /// <summary>
        /// Relative paths are for Registry.LocalMachine calls. Full paths beginning with the hive
        /// name are for Registry.GetValue and SetValue.
        /// </summary>
        private static string m_KeySystemInfoRelative = @"Software\Minotec\Minotec SystemInfo";
        private static string m_KeySystemInfo = @"HKEY_LOCAL_MACHINE\" + m_KeySystemInfoRelative;
        private static string m_KeyComponentsRelative = m_KeySystemInfoRelative + @"\Components";
        private static string m_KeyComponents = @"HKEY_LOCAL_MACHINE\" + m_KeyComponentsRelative;

        private static String m_ValueName = "Name";
        private static String m_ValueEnabled = "Enabled";
        private static String m_ValueRemoted = "Remoted";
        private static String m_ValueLastStart = "LastStart";
        private static String m_ValueLastEnd = "LastEnd";
        private static String m_ValueLastNotes = "LastNotes";
        private static String m_ValueDebugging = "Debugging";
        private static String m_ValueDebugSleep = "DebugSleep";
        private static String m_ValueDebugPauseExit = "DebugPauseExit";

        private static long m_MonitoringMarkId = 1;

        /// <summary>
        /// U+FFFE is the byte-order mark read with the opposite byte order.
        /// </summary>
        private static char[] m_Boms = { '\uFEFF', '\uFFFE' };

        private ISystemInfo m_SystemInfo = null;
        private MainWindow m_MainWindow = null;
        /// <summary>
        /// This is written on the UI thread and read by the troubleshooting worker thread, hence
        /// volatile.
        /// </summary>
        private volatile bool m_IsTroubleShooting = false;
    }
}
