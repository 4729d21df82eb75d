/*
 * Extends the version 2 adapter for a version 3 component. It keeps the base worker thread and
 * lifecycle and changes behaviour through the CastMainInterfaces, CollectInThread and
 * ReleaseInterfaces hooks. XML flows the other way round from SystemInfo2: GetUTF8XML fetches the
 * component's bytes on the worker and GetXML decodes them. The guid, storage and monitoring
 * members each check initialization first. Each then runs a Thread* method synchronously on the
 * base dispatcher under the lock on m_SOLTEVAN.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Threading;

namespace PeltaLix
{
    /// <summary>
    /// Adapter for interface version 3. Threading, Init, Deinit, the queries and the versions are
    /// SystemInfo2's; collect, XML, guid, storage and monitoring go through the version 3
    /// interfaces of the same component.
    /// </summary>
    class SystemInfo3 : SystemInfo2
    {
        /// <summary>
        /// A field of this class, separate from SystemInfo2's private field of the same name. Base
        /// code keeps using its own field, which this class never sets.
        /// </summary>
        dalvatro.IMinotecSystemInfo3 m_MinotecSystemInfo = null;
        dalvatro.IMinotecSystemInfoQueryStorage m_MinotecSystemInfoQueryStorage = null;
        dalvatro.IMinotecSystemInfoMonitoring m_MinotecSystemInfoMonitoring = null;
        dalvatro.IMinotecSystemInfoMonitoring2 m_MinotecSystemInfoMonitoring2 = null;

        internal SystemInfo3()
            : base("Minotec SystemInfo v3 Adapter", new Guid("CD1ED9E7-56FB-4C95-996C-CC86DF51165B"))
        {
        }

        /// <summary>
        /// Base interfaces are released first, then these, all on the worker after its dispatcher
        /// has stopped.
        /// </summary>
        protected override void ReleaseInterfaces()
        {
            base.ReleaseInterfaces();
            if (m_MinotecSystemInfo != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfo);
            m_MinotecSystemInfo = null;
            if (m_MinotecSystemInfoQueryStorage != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoQueryStorage);
            m_MinotecSystemInfoQueryStorage = null;
            if (m_MinotecSystemInfoMonitoring != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoMonitoring);
            m_MinotecSystemInfoMonitoring = null;
            if (m_MinotecSystemInfoMonitoring2 != null)
                Marshal.FinalReleaseComObject(m_MinotecSystemInfoMonitoring2);
            m_MinotecSystemInfoMonitoring2 = null;
        }

        /// <summary>
        /// Replaces the version 2 cast, so SystemInfo2's own main-interface field stays null here.
        /// The base members that use it, CollectInThread and the path behind GetXML, are overridden
        /// in this class. Any of these four casts failing makes Init throw.
        /// </summary>
        protected override void CastMainInterfaces()
        {
            m_MinotecSystemInfo = (dalvatro.IMinotecSystemInfo3)m_SOLTEVAN;
            m_MinotecSystemInfoQueryStorage = (dalvatro.IMinotecSystemInfoQueryStorage)m_SOLTEVAN;
            m_MinotecSystemInfoMonitoring = (dalvatro.IMinotecSystemInfoMonitoring)m_SOLTEVAN;
            m_MinotecSystemInfoMonitoring2 = (dalvatro.IMinotecSystemInfoMonitoring2)m_SOLTEVAN;
        }

        protected override void CollectInThread()
        {
            Trace.Assert(m_MinotecSystemInfo != null);

            // The version 3 collect takes no argument.
            m_MinotecSystemInfo.collect();
        }

        /// <summary>
        /// The component hands out UTF-8 bytes only. They are decoded as they come, so a leading
        /// byte-order mark stays in the string.
        /// </summary>
        public override string GetXML()
        {
            return Encoding.UTF8.GetString(GetUTF8XML());
        }

        /// <summary>
        /// Returns the component's bytes unchanged, or the empty root when nothing was collected.
        /// </summary>
        public override byte[] GetUTF8XML()
        {
            // With nothing collected the empty root is encoded, so GetXML decodes it back to the
            // same "<SystemInfo></SystemInfo>" that version 2 returns.
            if (!m_Initialized || !m_Collected)
                return Encoding.UTF8.GetBytes("<SystemInfo></SystemInfo>");
            // Queued on the worker behind any pending ThreadCollect, so it reads what that collect
            // produced.
            return (byte[])m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnBytesDelegate(this.ThreadUTF8XML));
        }

        private byte[] ThreadUTF8XML()
        {
            byte[] xml = null;

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                Trace.Assert(m_MinotecSystemInfo != null);

                m_MinotecSystemInfo.getUTF8XML(out xml);
            }
            return xml;
        }

        public override string GetGuid()
        {
            // Unlike version 2's empty-string answer, this throws when not initialized. It does
            // not check m_Collected.
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadGuid));
        }

        private string ThreadGuid()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfo.getGuid(out s);
            }
            return s;
        }

        public override string GetStorageInfo()
        {
            // Throws when not initialized, whereas version 2 returns an empty string
            // unconditionally.
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            return (string)m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.ReturnStringDelegate(this.ThreadStorageInfo));
        }

        private string ThreadStorageInfo()
        {
            string s = "";

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoQueryStorage.getStorageInfo(out s);
            }
            return s;
        }

        public override void BeginMonitoring(int interval)
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // Runs synchronously, and the interval reaches the component unchanged.
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new IntParameterDelegate(this.ThreadBeginMonitoring), interval);
        }

        private void ThreadBeginMonitoring(int interval)
        {
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoMonitoring.beginMonitoring(interval);
            }
        }

        public override void PauseMonitoring(bool pause)
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.BoolParameterDelegate(this.ThreadPauseMonitoring), pause);
        }

        private void ThreadPauseMonitoring(bool pause)
        {
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                // The native flag is one byte: 1 pauses, 0 resumes.
                m_MinotecSystemInfoMonitoring.pauseMonitoring(pause ? (byte)1 : (byte)0);
            }
        }

        public override void MonitoringMark(long id)
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // The id reaches the component unchanged as a 64-bit value.
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new LongParameterDelegate(this.ThreadMonitoringMark), id);
        }

        private void ThreadMonitoringMark(long id)
        {
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoMonitoring.monitoringMark(id);
            }
        }

        public override byte[] GetMonitoringData()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // Only this call goes through the Monitoring2 interface. Begin, pause, mark and end
            // use the first monitoring interface.
            return (byte[])m_Dispatcher.Invoke(DispatcherPriority.Normal, new ReturnBytesDelegate(this.ThreadMonitoringData));
        }

        private byte[] ThreadMonitoringData()
        {
            byte[] data = null;

            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoMonitoring2.getMonitoringData(out data);
            }
            return data;
        }

        public override void EndMonitoring()
        {
            if (!m_Initialized)
                throw new SystemInfoException("SystemInfo is not initialized.");

            // Like the other monitoring calls, this blocks until the component call on the worker
            // returns.
            m_Dispatcher.Invoke(DispatcherPriority.Normal, new SystemInfo1.NoParametersDelegate(this.ThreadEndMonitoring));
        }

        private void ThreadEndMonitoring()
        {
            Trace.Assert(m_SOLTEVAN != null);
            lock (m_SOLTEVAN)
            {
                m_MinotecSystemInfoMonitoring.endMonitoring();
            }
        }

        /// <summary>
        /// Call shapes that SystemInfo1 has no delegate type for.
        /// </summary>
        public delegate void IntParameterDelegate(int par);
        public delegate void LongParameterDelegate(long par);
        public delegate byte[] ReturnBytesDelegate();
    }
}
