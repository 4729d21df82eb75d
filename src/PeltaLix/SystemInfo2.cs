/*
 * Wraps a COM component launched through UACManager behind ISystemInfo, and confines every call on
 * it to a private worker thread that runs its own WPF Dispatcher. Init starts the worker and polls
 * until it has published its dispatcher. It then runs ThreadInit there synchronously to launch the
 * component and cast it to each interface. A failure there only shows as m_Initialized staying
 * false, which Init turns into a SystemInfoException. Most public members check that flag, then
 * marshal a private Thread* method through Dispatcher.Invoke (Collect uses BeginInvoke), and that
 * method holds a lock on m_SOLTEVAN for the COM call. Deinit stops the dispatcher, after which the
 * worker resets the flags and releases the interfaces on its own thread.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows.Threading;

namespace PeltaLix
{
    /// <summary>
    /// Adapter for interface version 2, built as SystemInfo1 is: every COM call runs on one
    /// dedicated worker thread, under a lock on the component. SystemInfo3 derives from it and
    /// replaces the members that version 3 serves through other interfaces.
    /// </summary>
    class SystemInfo2 : ISystemInfo
    {
        /// <summary>
        /// The launched component itself. Every interface field below is a cast of it, and every
        /// Thread* method locks on it, so it must be set before any of them runs.
        /// </summary>
        protected object m_SOLTEVAN = null;
        dalvatro.IMinotecSystemInfo2 m_MinotecSystemInfo = null;
        dalvatro.IMinotecSystemInfoQuery m_MinotecSystemInfoQuery = null;
        dalvatro.IMinotecSystemInfoLegacyQuery m_MinotecSystemInfoLegacyQuery = null;
        dalvatro.IMinotecSystemInfoVersion m_MinotecSystemInfoVersion = null;
        dalvatro.IMinotecSystemInfoMultiGPU m_MinotecSystemInfoMultiGPU = null;

        /// <summary>
        /// A non-null m_Thread or m_Dispatcher marks a started adapter. Deinit clears both so Init
        /// can start again.
        /// </summary>
        Thread m_Thread = null;
        string m_ThreadName = null;
        Guid m_MainInterfaceId;

        /// <summary>
        /// These flags are written by the worker and read by callers on other threads.
        /// m_DispatcherReady is set only after m_Dispatcher, so a reader that sees the flag true
        /// also sees the dispatcher.
        /// </summary>
        protected volatile Dispatcher m_Dispatcher = null;
        volatile bool m_DispatcherReady = false;
        protected volatile bool m_Initialized = false;
        /// <summary>
        /// m_Collecting is true from Collect until ThreadCollect ends. m_Collected decides whether
        /// XML reads reach the component or return the empty root.
        /// </summary>
        volatile bool m_Collecting = false;
        protected volatile bool m_Collected = false;

        /// <summary>
        /// Version 2 names its worker and passes this interface id to the launch.
        /// </summary>
        internal SystemInfo2()
            : this("Minotec SystemInfo v2 Adapter", new Guid("93382A45-8441-4A42-BE09-95C7D0550B94"))
        {
        }

        /// <summary>
        /// The thread name and the main interface asked for at launch are all that differ
        /// between versions 2 and 3 in Init.
        /// </summary>
        protected SystemInfo2(string threadName, Guid mainInterfaceId)
        {
            m_ThreadName = threadName;
            m_MainInterfaceId = mainInterfaceId;
        }

        private void WorkerThreadProc()
        {
            // CurrentDispatcher creates a dispatcher bound to this new thread. It is published
            // before the ready flag that Init polls.
            m_Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            m_DispatcherReady = true;
            // Blocks here, running queued calls, until Deinit's InvokeShutdown ends the loop.
            Dispatcher.Run();

            // Once the loop ends the adapter counts as uninitialized again, so public members
            // throw or return placeholders until a new Init.
            m_DispatcherReady = false;
            m_Initialized = false;
            m_Collecting = false;
            m_Collected = false;

            ReleaseInterfaces();
        }

        /// <summary>
        /// Runs on the worker thread after Dispatcher.Run has ended.
        /// </summary>
        protected virtual void ReleaseInterfaces()
        {
            // Each field is released only if set and then nulled. After a partly failed init only
            // what was obtained is released, and a second pass does nothing.
            if (m_SOLTEVAN != null)
                Marshal.FinalReleaseComObject(m_SOLTEVAN);
            m_SOLTEVAN = null;
            if (m_MinotecSystemInfo != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfo);
            m_MinotecSystemInfo = null;
            if (m_MinotecSystemInfoQuery != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoQuery);
            m_MinotecSystemInfoQuery = null;
            if (m_MinotecSystemInfoLegacyQuery != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoLegacyQuery);
            m_MinotecSystemInfoLegacyQuery = null;
            if (m_MinotecSystemInfoVersion != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoVersion);
            m_MinotecSystemInfoVersion = null;
            if (m_MinotecSystemInfoMultiGPU != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoMultiGPU);
            m_MinotecSystemInfoMultiGPU = null;
        }

        public void Init()
        {
            // While a worker exists, a second call returns without effect, even after a failed
            // launch. Only Deinit clears m_Thread and m_Dispatcher.
            if (m_Thread != null || m_Dispatcher != null)
                return; //Already initialized

            // The worker is left a foreground thread, the default for a new Thread.
            m_Thread = new Thread(new ThreadStart(this.WorkerThreadProc));
            m_Thread.Name = m_ThreadName;
            m_Thread.Start();

            // Polls every 10 ms with no timeout. WorkerThreadProc sets the flag right after
            // creating its dispatcher.
            while (!m_DispatcherReady)
                Thread.Sleep(10);

            //Do init in the worker thread
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadInit));

            // Invoke has waited for ThreadInit, so the flag is final here. ThreadInit swallows
            // every exception, so this check is the only sign that the launch or a cast failed.
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo initialization failed.");
        }

        public void Deinit()
        {
            if (m_Dispatcher != null)
            {
                // InvokeShutdown asks the worker's dispatcher to stop. The field is cleared at
                // once on this thread, while the worker clears the other flags as its loop ends.
                m_Dispatcher.InvokeShutdown();
                m_Dispatcher = null;
            }

            if (m_Thread != null)
            {
                // Waits up to 500 ms for the worker to finish releasing, and aborts it if it is
                // still alive. m_Thread is cleared either way so Init can start afresh.
                m_Thread.Join(500);
                if (m_Thread.IsAlive)
                    m_Thread.Abort();
                m_Thread = null;
            }
        }

        private void ThreadInit()
        {
            // Keeps a second ThreadInit on the same worker from launching the component again.
            if (m_SOLTEVAN != null)
                return;

            try
            {
                // Launches the component by its class id and asks for this version's main
                // interface.
                m_SOLTEVAN = UACManager.LaunchCOMObject(new Guid("F21AABF7-4F63-48FB-9524-822429922224"), m_MainInterfaceId);

                // The version-specific casts run first, and the four shared casts after them are
                // required by both versions. A COM cast the component does not support throws.
                // That lands in the empty catch and leaves m_Initialized false, while interfaces
                // already obtained stay set until ReleaseInterfaces.
                CastMainInterfaces();
                m_MinotecSystemInfoQuery = (dalvatro.IMinotecSystemInfoQuery)m_SOLTEVAN;
                m_MinotecSystemInfoLegacyQuery = (dalvatro.IMinotecSystemInfoLegacyQuery)m_SOLTEVAN;
                m_MinotecSystemInfoVersion = (dalvatro.IMinotecSystemInfoVersion)m_SOLTEVAN;
                m_MinotecSystemInfoMultiGPU = (dalvatro.IMinotecSystemInfoMultiGPU)m_SOLTEVAN;

                // Reached only if the launch and every cast succeeded.
                m_Initialized = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the worker thread inside ThreadInit's try, so a failing cast fails Init.
        /// </summary>
        protected virtual void CastMainInterfaces()
        {
            m_MinotecSystemInfo = (dalvatro.IMinotecSystemInfo2)m_SOLTEVAN;
        }

        public void Collect()
        {
            // Throws rather than queueing when not initialized or while a collection is pending,
            // so at most one collect is queued at a time.
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            if (m_Collecting)
                throw new SystemInfoException("SystemInfo is already collecting information.");

            // Both flags are set on the caller's thread before queuing, so an immediate second
            // Collect throws. XML reads are let through at once, but they queue behind this
            // collect on the same dispatcher at the same priority, so they run after it.
            m_Collected = true;
            m_Collecting = true;
            // BeginInvoke returns at once, and callers poll Collecting to see when the work has
            // ended.
            m_Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadCollect));
        }

        private void ThreadCollect()
        {
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                try
                {
                    // Exceptions from the component are swallowed here. A failed collect therefore
                    // still ends with Collecting false, and later XML reads go ahead.
                    CollectInThread();
                }
                catch (Exception)
                {
                }

                m_Collected = true;
                m_Collecting = false;
            }
        }

        protected virtual void CollectInThread()
        {
            Trace.Assert(m_MinotecSystemInfo != null);

            // Version 2 collects with an empty string argument, and SystemInfo3 overrides this
            // step.
            m_MinotecSystemInfo.collect("");
        }

        public bool Collecting
        {
            get
            {
                return m_Collecting;
            }
        }

        public virtual string GetXML()
        {
            // Returns the empty root instead of throwing when not initialized or nothing was
            // collected.
            if (!m_Initialized || !m_Collected)
                return "<SystemInfo></SystemInfo>";
            // Invoke blocks the caller until the worker hands back the string.
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadXML));
        }

        private string ThreadXML()
        {
            string xml = "<SystemInfo></SystemInfo>";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfo != null);

                m_MinotecSystemInfo.getXML(out xml);
            }
            return xml;
        }

        public string GetStyledXML(string style)
        {
            if (!m_Initialized || !m_Collected)
                return "<SystemInfo></SystemInfo>";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.StringParameterReturnStringDelegate(this.ThreadStyledXML), style);
        }

        private string ThreadStyledXML(string style)
        {
            string xml = "<SystemInfo></SystemInfo>";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                // Asked of the object itself, so SystemInfo3 reaches styled XML the same way.
                ((dalvatro.IMinotecSystemInfo2)m_SOLTEVAN).getXMLStyled(out xml, style);
            }
            return xml;
        }

        public virtual byte[] GetUTF8XML()
        {
            string xml = GetXML();

            // Encodes the string form. SystemInfo3 reverses this, fetching bytes and decoding
            // them.
            return Encoding.UTF8.GetBytes(xml);
        }

        public virtual string GetGuid()
        {
            // Version 2 has no guid to report. It returns an empty string without checking
            // initialization.
            return "";
        }

        public int GetMultiGPUCount()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (int)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnIntDelegate(this.ThreadMultiGPUCount));
        }

        private int ThreadMultiGPUCount()
        {
            uint c = 0;

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfoMultiGPU != null);

                m_MinotecSystemInfoMultiGPU.getMultiGPUCount(out c);
            }
            // getMultiGPUCount gives a uint. In the default unchecked context, a count above
            // int.MaxValue would come out negative after this cast.
            return (int)c;
        }

        public string GetCPUName()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadCPUName));
        }

        private string ThreadCPUName()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQuery.getCPUName(out s);
            }
            return s;
        }

        public string GetCPUVendor()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadCPUVendor));
        }

        private string ThreadCPUVendor()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQuery.getCPUVendor(out s);
            }
            return s;
        }

        public string GetGPUName()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadGPUName));
        }

        private string ThreadGPUName()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQuery.getGPUName(out s);
            }
            return s;
        }

        public string GetOperatingSystem()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            string s = (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadOperatingSystem));

            // The assert reports a null from the worker, and the caller then still gets an empty
            // string.
            Trace.Assert(s != null, "GetOperatingSystem() got null from thread");
            if (s == null) s = "";
            return s;
        }

        private string ThreadOperatingSystem()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQuery.getOS(out s);
            }

            Trace.Assert(s != null, "SystemInfo.getOS() returned null");
            return s;
        }

        public ulong GetMemory()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnUlongDelegate(this.ThreadMemory));
        }

        private ulong ThreadMemory()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQuery.getMemory(out l);
            }
            return l;
        }

        public virtual string GetStorageInfo()
        {
            return ""; //Not supported in V2
        }

        public ulong GetCPUMaxClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnUlongDelegate(this.ThreadCPUMaxClock));
        }

        private ulong ThreadCPUMaxClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                // The legacy clock queries are called with fixed zero arguments: two for the CPU
                // ones, one for the GPU ones.
                m_MinotecSystemInfoLegacyQuery.getCPUMaxClock(0, 0, out l);
            }
            return l;
        }

        public ulong GetCPUIdleClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnUlongDelegate(this.ThreadCPUIdleClock));
        }

        private ulong ThreadCPUIdleClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.getCPUIdleClock(0, 0, out l);
            }
            return l;
        }

        public ulong GetGPUEngineClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnUlongDelegate(this.ThreadGPUEngineClock));
        }

        private ulong ThreadGPUEngineClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.getGPUEngineClock(0, out l);
            }
            return l;
        }

        public ulong GetGPUMemoryClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnUlongDelegate(this.ThreadGPUMemoryClock));
        }

        private ulong ThreadGPUMemoryClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.getGPUMemoryClock(0, out l);
            }
            return l;
        }

        public void UpdateCPU()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // The Update* members run synchronously and return nothing. The caller waits until the
            // component call has finished.
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadUpdateCPU));
        }

        private void ThreadUpdateCPU()
        {
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.updateCPU();
            }
        }

        public void UpdateGPU()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadUpdateGPU));
        }

        private void ThreadUpdateGPU()
        {
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.updateGPU();
            }
        }

        public void UpdateApplications()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadUpdateApplications));
        }

        private void ThreadUpdateApplications()
        {
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.updateApplications();
            }
        }

        public void UpdateProcesses()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadUpdateProcesses));
        }

        private void ThreadUpdateProcesses()
        {
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfoLegacyQuery != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoLegacyQuery.updateProcesses();
            }
        }

        public string GetXMLVersion()
        {
            if (!m_Initialized)
                return "0";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadXMLVersion));
        }

        private string ThreadXMLVersion()
        {
            string version = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfoVersion != null);

                m_MinotecSystemInfoVersion.getXMLVersion(out version);
            }
            return version;
        }

        public string GetBinaryVersion()
        {
            if (!m_Initialized)
                return "0";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadBinaryVersion));
        }

        private string ThreadBinaryVersion()
        {
            string version = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfoVersion != null);

                m_MinotecSystemInfoVersion.getBinVersion(out version);
            }
            return version;
        }

        /// <summary>
        /// The monitoring members do nothing in version 2 and accept any argument. SystemInfo3
        /// overrides all five.
        /// </summary>
        public virtual void BeginMonitoring(int interval)
        {
        }

        public virtual void PauseMonitoring(bool pause)
        {
        }

        public virtual void MonitoringMark(long id)
        {
        }

        public virtual byte[] GetMonitoringData()
        {
            // An empty array, not null, so callers can read its length.
            return new byte[0];
        }

        public virtual void EndMonitoring()
        {
        }
    }
}
