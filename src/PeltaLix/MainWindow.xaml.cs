/*
 * Builds the tool's single window and routes each control to one call on Core, Server or Killer,
 * with results and errors written to textBoxLog. The constructor creates Core and Server, fills
 * the debugging controls from values Core loads, and adds one row per component. It also keeps an
 * id-to-name map that troubleshooting later receives whole. Setting controls write straight back
 * through Core's Save* calls. Numeric boxes pass through ParseNumber first, so text that is not a
 * number is logged and never reaches Core.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PeltaLix
{
    /// <summary>
    /// The screen: one control for each job of Core, Server and Killer, and the log they write to.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// InitializeComponent must run first so the named controls exist. Core and Server receive
        /// the window, which is how their log lines reach AddLogMessage.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            m_Core = new Core(this);
            m_Server = new Server(this);

            // Setting IsChecked or Text from code raises no Click and no LostFocus, so loading the
            // saved values does not write them straight back through the Save* handlers.
            checkBoxDebugging.IsChecked = m_Core.LoadDebuggingFlag();
            textBoxDebugSleep.Text = m_Core.LoadDebugSleepValue().ToString();
            checkBoxDebugPauseExit.IsChecked = m_Core.LoadDebugPauseExitFlag();

            // First and Last only bound the range; they are no components.
            for (int id = (int)ComponentId.First + 1; id < (int)ComponentId.Last; id++)
            {
                // Each pass builds one row: a 120-wide label with the enum name, then an Enabled
                // box and a Remoted box. For example, if First were 0 and Last 4, rows would be
                // made for ids 1, 2 and 3.
                var row = new StackPanel();
                row.Orientation = Orientation.Horizontal;
                var name = new TextBlock();
                // An id with no enum name prints as its number, and that same text is what
                // m_Components stores for the id.
                name.Text = ((ComponentId)id).ToString();
                name.Width = 120;
                var enabled = new CheckBox();
                enabled.Content = "Enabled";
                // Tag carries the boxed id so both shared Click handlers can tell which component
                // a box belongs to. They unbox it with (int).
                enabled.Tag = id;
                enabled.IsChecked = m_Core.LoadComponentEnableFlag(id);
                enabled.Click += checkBoxComponentEnabled_Click;
                var remoted = new CheckBox();
                remoted.Content = "Remoted";
                remoted.Tag = id;
                remoted.IsChecked = m_Core.LoadComponentRemoteFlag(id);
                remoted.Click += checkBoxComponentRemoted_Click;
                row.Children.Add(name);
                row.Children.Add(enabled);
                row.Children.Add(remoted);
                stackPanelComponents.Children.Add(row);
                // Indexer assignment overwrites rather than throws on a repeated key, though the
                // loop visits each id once.
                m_Components[id] = name.Text;
            }
        }

        /// <summary>
        /// Core's troubleshooting worker and Server's request callback log from other threads, so
        /// the line is handed to the window's dispatcher there.
        /// </summary>
        public void AddLogMessage(string msg)
        {
            // On the UI thread the line is appended directly. Elsewhere BeginInvoke queues this
            // same method without waiting. Queued calls of equal priority run in order, so lines
            // keep their sequence.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(AddLogMessage), msg);
                return;
            }
            textBoxLog.AppendText(msg + Environment.NewLine);
            // Keeps the newest line in view after every append.
            textBoxLog.ScrollToEnd();
        }

        /// <summary>
        /// Returns false and logs when the box holds no number.
        /// </summary>
        private bool ParseNumber(TextBox box, out int value)
        {
            // TryParse leaves value at 0 on failure. Empty or blank text fails too and is logged
            // like any other bad text.
            if (int.TryParse(box.Text, out value))
                return true;
            AddLogMessage("Not a number: " + box.Text);
            return false;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // An adapter's worker is a foreground thread and would keep the process alive.
            m_Core.Disconnect();
        }

        private void buttonConnectv1_Click(object sender, RoutedEventArgs e)
        {
            // Each connect button maps to exactly one Core call and checks nothing about the
            // current connection itself.
            m_Core.Connectv1();
        }

        private void buttonConnectv2_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Connectv2();
        }

        private void buttonConnectv3_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Connectv3();
        }

        private void buttonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Disconnect();
        }

        private void buttonCollect_Click(object sender, RoutedEventArgs e)
        {
            // Nothing here waits on or inspects what CollectAsync returns, so the handler returns
            // straight away.
            m_Core.CollectAsync();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Whatever Save returns is logged after the prefix, and the binary variant below works
            // the same way.
            AddLogMessage("Saved: " + m_Core.Save());
        }

        private void buttonSaveBinary_Click(object sender, RoutedEventArgs e)
        {
            AddLogMessage("Saved binary: " + m_Core.SaveBinary());
        }

        private void buttonGuid_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Guid();
        }

        private void buttonQuery_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Query();
        }

        private void buttonQueryLegacy_Click(object sender, RoutedEventArgs e)
        {
            m_Core.QueryLegacy();
        }

        private void buttonQueryStorage_Click(object sender, RoutedEventArgs e)
        {
            m_Core.QueryStorage();
        }

        private void buttonStatistics_Click(object sender, RoutedEventArgs e)
        {
            m_Core.Statistics();
        }

        private void buttonCleanRegistry_Click(object sender, RoutedEventArgs e)
        {
            m_Core.CleanRegistry();
        }

        private void buttonBeginMonitoring_Click(object sender, RoutedEventArgs e)
        {
            int interval;
            // The interval reaches Core only when the text parses. Any int, including zero or a
            // negative number, is passed on unchecked here.
            if (ParseNumber(textBoxMonitoringInterval, out interval))
                m_Core.BeginMonitoring(interval);
        }

        private void checkBoxPauseMonitoring_Click(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault maps an indeterminate (null) box state to false, which resumes
            // monitoring. The other settings boxes use the same mapping.
            m_Core.PauseMonitoring(checkBoxPauseMonitoring.IsChecked.GetValueOrDefault(false));
        }

        private void buttonMonitoringMark_Click(object sender, RoutedEventArgs e)
        {
            m_Core.MonitoringMark();
        }

        private void buttonGetMonitoringData_Click(object sender, RoutedEventArgs e)
        {
            AddLogMessage(m_Core.GetMonitoringData());
        }

        private void buttonEndMonitoring_Click(object sender, RoutedEventArgs e)
        {
            m_Core.EndMonitoring();
        }

        private void checkBoxDebugging_Click(object sender, RoutedEventArgs e)
        {
            m_Core.SaveDebuggingFlag(checkBoxDebugging.IsChecked.GetValueOrDefault(false));
        }

        /// <summary>
        /// Saved when the box loses focus, not on each keystroke. Bad text is logged and Save is
        /// skipped, so the stored value stays as it was.
        /// </summary>
        private void textBoxDebugSleep_LostFocus(object sender, RoutedEventArgs e)
        {
            int sleep;
            if (ParseNumber(textBoxDebugSleep, out sleep))
                m_Core.SaveDebugSleepValue(sleep);
        }

        private void checkBoxDebugPauseExit_Click(object sender, RoutedEventArgs e)
        {
            m_Core.SaveDebugPauseExitFlag(checkBoxDebugPauseExit.IsChecked.GetValueOrDefault(false));
        }

        private void checkBoxComponentEnabled_Click(object sender, RoutedEventArgs e)
        {
            // sender is the row's check box, and its Tag holds the component id set in the
            // constructor.
            var box = (CheckBox)sender;
            m_Core.SaveComponentEnableFlag((int)box.Tag, box.IsChecked.GetValueOrDefault(false));
        }

        private void checkBoxComponentRemoted_Click(object sender, RoutedEventArgs e)
        {
            var box = (CheckBox)sender;
            m_Core.SaveComponentRemoteFlag((int)box.Tag, box.IsChecked.GetValueOrDefault(false));
        }

        private void buttonTroubleshootStart_Click(object sender, RoutedEventArgs e)
        {
            // The whole map is passed, and it holds every row whatever its Enabled box shows.
            m_Core.StartTroubleshoot(m_Components);
        }

        private void buttonTroubleshootCancel_Click(object sender, RoutedEventArgs e)
        {
            m_Core.CancelTroubleshoot();
        }

        private void buttonStartServer_Click(object sender, RoutedEventArgs e)
        {
            m_Server.StartServer();
        }

        private void buttonStartBrowser_Click(object sender, RoutedEventArgs e)
        {
            // The browser text goes to Server exactly as typed.
            m_Server.StartBrowser(textBoxBrowser.Text);
        }

        private void buttonKillScanners_Click(object sender, RoutedEventArgs e)
        {
            // Killer is used only through static calls, and the window keeps no instance of it.
            Killer.KillScanners();
        }

        private void buttonKillService_Click(object sender, RoutedEventArgs e)
        {
            Killer.KillService();
        }

        private void buttonKillAll_Click(object sender, RoutedEventArgs e)
        {
            Killer.KillAll();
        }

        /// <summary>
        /// Both are created once in the constructor and live as long as the window.
        /// </summary>
        private Core m_Core = null;
        private Server m_Server = null;
        /// <summary>
        /// Id and name of every component row, as troubleshooting takes them.
        /// </summary>
        private Dictionary<int, String> m_Components = new Dictionary<int, String>();
    }
}
