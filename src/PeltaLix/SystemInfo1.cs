/*
 * Wraps a COM object that reports system information behind ISystemInfo, and makes every call to
 * it on one dedicated worker thread that owns a WPF Dispatcher. Init starts that thread, waits for
 * its dispatcher, then creates the COM object on it and casts it to three interfaces. Each public
 * getter checks m_Initialized, runs a private Thread* method on the dispatcher with Invoke and
 * returns its result. Collect is the one asynchronous call: it is queued with BeginInvoke and
 * tracked through the m_Collecting and m_Collected flags. Deinit stops the dispatcher, after which
 * the worker releases the COM references and clears the flags.
 */
using System;
using System.Linq;
using System.Text;


using System.Runtime.InteropServices;
using System.Threading;

using System.Diagnostics;

using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace PeltaLix
{
    /// <summary>
    /// The constructor is internal and does nothing. A caller must call Init before any getter and
    /// Deinit when done, because the worker thread keeps running its dispatcher loop until Deinit.
    /// </summary>
    class SystemInfo1 : ISystemInfo
    {
                
        /// <summary>
        /// The COM object itself. The three typed fields below are casts of this same object. It is
        /// also the lock taken around every call into it, and it is created and released only on
        /// the worker thread.
        /// </summary>
        object m_SOLTEVAN = null;
        /// <summary>
        /// obvonex.IMinotecSystemInfo carries the collect, XML, hardware and update calls, while
        /// the two dalvatro interfaces carry the version and multi-GPU queries.
        /// </summary>
        obvonex.IMinotecSystemInfo m_MinotecSystemInfo = null;
        dalvatro.IMinotecSystemInfoVersion m_MinotecSystemInfoVersion = null;
        dalvatro.IMinotecSystemInfoMultiGPU m_MinotecSystemInfoMultiGPU = null;

        Thread m_Thread = null;

        /// <summary>
        /// Written by the worker thread and read by callers, hence volatile. Init waits on
        /// m_DispatcherReady rather than testing this field.
        /// </summary>
        volatile Dispatcher m_Dispatcher = null;
        /// <summary>
        /// Set by the worker just before it enters its message loop. Init polls it to know that
        /// m_Dispatcher can be used.
        /// </summary>
        volatile bool m_DispatcherReady = false;
        /// <summary>
        /// True only after ThreadInit has obtained all three interfaces. Every public call other
        /// than GetGuid, GetStorageInfo and the monitoring stubs is gated on it.
        /// </summary>
        volatile bool m_Initialized = false;
        /// <summary>
        /// True from Collect until ThreadCollect finishes.
        /// </summary>
        volatile bool m_Collecting = false;
        /// <summary>
        /// Stays true once set, so GetXML and GetStyledXML query the COM object instead of
        /// returning the empty element.
        /// </summary>
        volatile bool m_Collected = false;

        internal SystemInfo1()
        {
            

        }


        /// <summary>
        /// Body of the worker thread. Dispatcher.CurrentDispatcher creates a dispatcher bound to
        /// this thread, and Dispatcher.Run blocks here processing queued calls until InvokeShutdown
        /// from Deinit ends the loop. Everything after Run is teardown.
        /// </summary>
        private void WorkerThreadProc()
        {
                                    
            m_Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            m_DispatcherReady = true;
            Dispatcher.Run();


            // The flags are cleared before the COM object is released, so public calls made from
            // now on take their not-initialized paths (throwing, or returning "0" or the empty
            // element).
            m_DispatcherReady = false;
            
            
            m_Initialized = false;
            m_Collecting = false;
            m_Collected = false;

            
            // The COM references are released here, on the same thread that created them in
            // ThreadInit.
            if (m_SOLTEVAN != null)
                Marshal.FinalReleaseComObject(m_SOLTEVAN);
            m_SOLTEVAN = null;
            if (m_MinotecSystemInfo != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfo);
            m_MinotecSystemInfo = null;
            if (m_MinotecSystemInfoVersion != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoVersion);
            m_MinotecSystemInfoVersion = null;
            if (m_MinotecSystemInfoMultiGPU != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoMultiGPU);
            m_MinotecSystemInfoMultiGPU = null;
        }


        /// <summary>
        /// When a thread or dispatcher already exists, a repeated call does nothing. Otherwise the
        /// caller is blocked until the worker has started its loop and ThreadInit has run.
        /// </summary>
        public void Init()
        {
            if (m_Thread != null || m_Dispatcher != null)
                return; //Already initialized

            m_Thread = new Thread(new ThreadStart(this.WorkerThreadProc));
            m_Thread.Name = "Minotec SystemInfo v1 Adapter";
            m_Thread.Start();

            // Polls every 10 ms, because m_Dispatcher only exists once the worker is running.
            // Invoking before that would hit a null dispatcher.
            while (!m_DispatcherReady)
                Thread.Sleep(10);
            

            //Do init in the worker thread
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadInit));
                       
            // Invoke is synchronous, so ThreadInit has finished by this point. ThreadInit catches
            // its own exceptions, so this flag is the only sign that it failed.
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo initialization failed.");
            
        }


        /// <summary>
        /// InvokeShutdown makes Dispatcher.Run return in WorkerThreadProc, which then releases the
        /// COM object. Join waits up to 500 ms for that, and a thread still alive afterwards is
        /// aborted. Both fields end up null, so a later Init starts a fresh worker.
        /// </summary>
        public void Deinit()
        {
            if (m_Dispatcher != null)
            {
                m_Dispatcher.InvokeShutdown();
                m_Dispatcher = null;
            }

            if (m_Thread != null)
            {
                m_Thread.Join(500);
                if (m_Thread.IsAlive)
                    m_Thread.Abort();
                m_Thread = null;
            }
        }


        /// <summary>
        /// Runs on the worker through Init, so the COM object is created on the thread that makes
        /// all later calls to it. It returns early if the object already exists.
        /// </summary>
        private void ThreadInit()
        {
            if (m_SOLTEVAN != null)
                return;

            try
            {
                // The object is obtained from two GUIDs through UACManager.LaunchCOMObject. Each
                // cast below is a COM interface query, and one that the object does not support
                // throws InvalidCastException, which the catch absorbs while m_Initialized stays
                // false.
                m_SOLTEVAN = UACManager.LaunchCOMObject(new Guid("F21AABF7-4F63-48FB-9524-822429922224"), new Guid("96b9667d-889a-4c0c-b2de-ada9312e2fcc"));

                m_MinotecSystemInfo = (obvonex.IMinotecSystemInfo)m_SOLTEVAN;
                m_MinotecSystemInfoVersion = (dalvatro.IMinotecSystemInfoVersion)m_SOLTEVAN;
                m_MinotecSystemInfoMultiGPU = (dalvatro.IMinotecSystemInfoMultiGPU)m_SOLTEVAN;

                //SystemInfo initialized. Note that there is no reason to call SystemInfo.init("")

                m_Initialized = true;
                
            }
            catch (Exception)
            {
            }
            
            
        }

        /// <summary>
        /// Checks and sets the flags on the caller's thread, then returns at once. A second Collect
        /// while one is still running throws, and callers can poll Collecting to see when it ends.
        /// </summary>
        public void Collect()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            if (m_Collecting)
                throw new SystemInfoException("SystemInfo is already collecting information.");

            // From here on GetXML dispatches to the worker. The dispatcher runs one call at a
            // time, in order within a priority, so an XML request made after this line runs only
            // once ThreadCollect is done.
            m_Collected = true;
            m_Collecting = true;
            // BeginInvoke queues the work without waiting. An exception from collect is caught on
            // the worker thread and never reaches this caller.
            m_Dispatcher.BeginInvoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadCollect));
                       
                        
        }

        

        private void ThreadCollect()
        {
            Trace.Assert(m_SOLTEVAN != null);
            // Every Thread* method takes this same lock on m_SOLTEVAN around its COM call.
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfo != null);

                // Runs on the worker thread. It blocks the dispatcher until collection finishes,
                // so other dispatcher calls wait behind it. A failed collect must not end the
                // worker or leave the collecting flag set.
                try
                {
                    // The empty string is passed straight through as collect's only argument.
                    m_MinotecSystemInfo.collect("");
                }
                catch (Exception)
                {
                }

                m_Collected = true;
                m_Collecting = false;
            }
        }



        /// <summary>
        /// Reads the volatile flag, so a caller polling from another thread sees ThreadCollect's
        /// reset.
        /// </summary>
        public bool Collecting { 
            get {
                return m_Collecting;
            }
        }


        /// <summary>
        /// Returns the empty &lt;SystemInfo&gt;&lt;/SystemInfo&gt; element without touching the
        /// worker when not initialized or before the first Collect. Otherwise it blocks until
        /// ThreadXML has run on the worker.
        /// </summary>
        public string GetXML()
        {
            if (!m_Initialized || !m_Collected)
                return "<SystemInfo></SystemInfo>";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadXML));            
        }

        private string ThreadXML()
        {            
            // Preset to the empty element, but getXML's out parameter replaces this value, so the
            // method returns what the COM call wrote.
            string xml = "<SystemInfo></SystemInfo>";
            
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfo != null);
                
                m_MinotecSystemInfo.getXML(out xml);
            }
            return xml;
        }




        /// <summary>
        /// Uses the same gating as GetXML. style is the single extra argument to Dispatcher.Invoke,
        /// reaches ThreadStyledXML unchanged, and is passed to getXMLStyled after the out
        /// parameter.
        /// </summary>
        public string GetStyledXML(string style)
        {
            if (!m_Initialized || !m_Collected)
                return "<SystemInfo></SystemInfo>";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new StringParameterReturnStringDelegate(this.ThreadStyledXML), style);            
        }

        private string ThreadStyledXML(string style)
        {
            string xml = "<SystemInfo></SystemInfo>";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfo != null);

                m_MinotecSystemInfo.getXMLStyled(out xml, style);
            }
            return xml;
        }








        /// <summary>
        /// Goes through GetXML, so it inherits its fallback. The empty element has 25 characters,
        /// all in the ASCII range, and encodes to 25 bytes with no byte order mark.
        /// </summary>
        public byte[] GetUTF8XML()
        {
            string xml = GetXML();
            
            return Encoding.UTF8.GetBytes(xml);            
        }

        /// <summary>
        /// Returns an empty string without consulting the COM object.
        /// </summary>
        public string GetGuid()
        {
            return "";
        }

        

        /// <summary>
        /// The only getter that calls through the multi-GPU interface. Any exception thrown by the
        /// COM call on the worker is rethrown to this caller by Dispatcher.Invoke, unlike in
        /// ThreadCollect.
        /// </summary>
        public int GetMultiGPUCount()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (int)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnIntDelegate(this.ThreadMultiGPUCount));            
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
            // getMultiGPUCount reports a uint, which this cast turns into the int the interface
            // returns.
            return (int)c;
        }

        public string GetCPUName()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadCPUName));
        }

        private string ThreadCPUName()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getCPUName(out s);
            }
            return s;
        }

        public string GetCPUVendor()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadCPUVendor));
        }

        private string ThreadCPUVendor()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getCPUVendor(out s);
            }
            return s;
        }
                

        public string GetGPUName()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadGPUName));
        }

        /// <summary>
        /// getGraphicsCard takes its argument by ref rather than out, so the empty string is passed
        /// in and whatever the call leaves in it is returned.
        /// </summary>
        private string ThreadGPUName()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getGraphicsCard(ref s);
            }
            return s;
        }

        /// <summary>
        /// The only getter that checks its result afterwards. A null from the worker fails the
        /// Trace.Assert and is then replaced with an empty string, so callers never receive null
        /// from here.
        /// </summary>
        public string GetOperatingSystem()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            string s = (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadOperatingSystem));

            Trace.Assert(s != null, "GetOperatingSystem() got null from thread");
            if (s == null) s = "";
            return s;
        }

        private string ThreadOperatingSystem()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getOS(out s);                    
            }

            Trace.Assert(s != null, "SystemInfo.getOS() returned null");
            return s;

        }

        

        public ulong GetMemory()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // Invoke returns object, and this cast unboxes the ulong produced by
            // ReturnUlongDelegate.
            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnUlongDelegate(this.ThreadMemory));
        }

        private ulong ThreadMemory()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getMemory(out l);
            }
            return l;
        }

        public string GetStorageInfo()
        {
            return ""; //Not supported in V1

        }

        public ulong GetCPUMaxClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnUlongDelegate(this.ThreadCPUMaxClock));
        }

        /// <summary>
        /// Both leading arguments are passed as 0, the same pair that ThreadCPUIdleClock passes to
        /// getCPUIdleClock.
        /// </summary>
        private ulong ThreadCPUMaxClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getCPUMaxClock(0, 0, out l);
            }
            return l;
        }

        public ulong GetCPUIdleClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnUlongDelegate(this.ThreadCPUIdleClock));

        }

        private ulong ThreadCPUIdleClock()
        {
            ulong l = 0;


            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getCPUIdleClock(0, 0, out l);
            }
            return l;
        }

        public ulong GetGPUEngineClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");


            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnUlongDelegate(this.ThreadGPUEngineClock));


        }

        /// <summary>
        /// getGPUEngineClock takes one leading argument, passed as 0, as it is for
        /// getGPUMemoryClock.
        /// </summary>
        private ulong ThreadGPUEngineClock()
        {
            ulong l = 0;
           
               
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getGPUEngineClock(0, out l);
            }
            return l;
        }


        public ulong GetGPUMemoryClock()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (ulong)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnUlongDelegate(this.ThreadGPUMemoryClock));
        }

        private ulong ThreadGPUMemoryClock()
        {
            ulong l = 0;

            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");

            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getGPUMemoryClock(0, out l);
            }
            return l;
        }
        

        /// <summary>
        /// Returns nothing but still uses synchronous Invoke, so the caller waits until the COM
        /// update has finished on the worker. A Collect queued earlier delays it.
        /// </summary>
        public void UpdateCPU()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

           m_Dispatcher.Invoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadUpdateCPU));
           
        }

        private void ThreadUpdateCPU()
        {                        
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.updateCPU();
            }
        }

        /// <summary>
        /// Same pattern as UpdateCPU: a blocking Invoke of a single COM update call under the lock.
        /// </summary>
        public void UpdateGPU()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadUpdateGPU));
        }

        private void ThreadUpdateGPU()
        {            
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.updateGPU();
            }
        }

        /// <summary>
        /// Waits on the worker like the other Update methods. An exception from updateApplications
        /// reaches this caller through Invoke.
        /// </summary>
        public void UpdateApplications()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadUpdateApplications));
        }

        private void ThreadUpdateApplications()
        {            
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {                
                m_MinotecSystemInfo.updateApplications();                        
            }
        }

        /// <summary>
        /// Waits on the worker like the other Update methods. An exception from updateProcesses
        /// reaches this caller through Invoke.
        /// </summary>
        public void UpdateProcesses()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new NoParametersDelegate(this.ThreadUpdateProcesses));
        }

        private void ThreadUpdateProcesses()
        {
                                   
            Trace.Assert(m_SOLTEVAN != null, "SOLTEVAN is null");
            Trace.Assert(m_MinotecSystemInfo != null, "SystemInfo is null");
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.updateProcesses();                    
            }
        }


        /// <summary>
        /// Returns the string "0" rather than throwing when not initialized, unlike the hardware
        /// getters. Unlike GetXML, it does not require a prior Collect.
        /// </summary>
        public string GetXMLVersion()
        {
            if (!m_Initialized)
                return "0";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadXMLVersion));            
        }
        private string ThreadXMLVersion()
        {
            string version = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {


                Trace.Assert(m_MinotecSystemInfo != null);
                
                // The version calls use the version interface obtained in ThreadInit, not
                // m_MinotecSystemInfo.
                m_MinotecSystemInfoVersion.getXMLVersion(out version);
            }
            return version;
        }

        /// <summary>
        /// Gated the same way as GetXMLVersion, returning "0" before Init succeeds or after Deinit.
        /// </summary>
        public string GetBinaryVersion()
        {
            if (!m_Initialized)
                return "0";
            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnStringDelegate(this.ThreadBinaryVersion));         
        }
        private string ThreadBinaryVersion()
        {
            string version = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {

                Trace.Assert(m_MinotecSystemInfo != null);

                m_MinotecSystemInfoVersion.getBinVersion(out version);
            }
            return version;
        }

        /// <summary>
        /// The monitoring members do nothing: the interval, pause flag and mark id are ignored, and
        /// GetMonitoringData returns a new empty array on each call.
        /// </summary>
        public void BeginMonitoring(int interval)
        {
            
        }

        public void PauseMonitoring(bool pause)
        {
        }

        public void MonitoringMark(long id)
        {
        }

        public byte[] GetMonitoringData()
        {
            return new byte[0];
        }

        public void EndMonitoring()
        {
        }


        /// <summary>
        /// Typed delegates let Dispatcher.Invoke call the Thread* methods by signature. Their
        /// results come back as object, which the public wrappers cast to the declared return type.
        /// </summary>
        public delegate void BoolParameterDelegate(bool par);
        public delegate void NoParametersDelegate();
        public delegate int ReturnIntDelegate();
        public delegate string ReturnStringDelegate();
        public delegate string StringParameterReturnStringDelegate(string par);
        public delegate ulong ReturnUlongDelegate();


    }
}
