using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Net.Cache;

namespace PeltaLix
{
    class Server
    {
        public Server(MainWindow window)
        {
            m_MainWindow = window;
        }

        public void StartBrowser(String executable)
        {
            var info = new ProcessStartInfo();
            // Without shell execution the executable must be a path or found on PATH. The prefix
            // is passed as its argument so it opens the test page.
            info.UseShellExecute = false;
            info.FileName = executable;
            info.Arguments = m_ServerPrefix;
            Process proc = new Process();
            proc.StartInfo = info;
            proc.Start();
        }

        public void StartServer()
        {
            m_Server = new HttpListener();

            m_Server.Prefixes.Add(m_ServerPrefix);

            m_Server.Start();

            // The callback runs on a thread-pool thread, not the UI thread.
            m_Server.BeginGetContext(HandleHttpRequest, null);
        }
        public void AddLocalLogMessage(string message)
        {
            if (m_MainWindow != null)
                m_MainWindow.AddLogMessage(message);
        }

        /// <summary>
        /// Only .css gets an explicit type; other extensions keep the response default.
        /// </summary>
        private void SetContentType(HttpListenerResponse response, string path)
        {
            string ext = Path.GetExtension(path);

            if (ext.Equals(".css", StringComparison.InvariantCultureIgnoreCase))
                response.ContentType = "text/css";
        }

        // Common operation of writing a buffer to the response stream. Closes the stream when returning.
        private void WriteContent(HttpListenerResponse response, byte[] buffer)
        {
            response.ContentLength64 = buffer.Length;

            Stream output = response.OutputStream;

            output.Write(buffer, 0, buffer.Length);

            output.Close();
        }

        public void HandleHttpRequest(IAsyncResult ar)
        {
            try
            {
                HttpListenerContext context = m_Server.EndGetContext(ar);

                HttpListenerRequest request = context.Request;

                HttpListenerResponse response = context.Response;

                // Both headers ask the browser to refetch the page on every load rather than
                // serving a cached copy.
                response.AppendHeader("Cache-Control", "no-cache");

                response.AppendHeader("Pragma", "no-cache");

                AddLocalLogMessage("Request: " + request.HttpMethod + " " + request.Url.ToString());

                // The whole URL is compared exactly, so a query string or another host spelling
                // gets the test page instead.
                if (request.Url.ToString() == m_SubmitUrl)
                {
                    AddLocalLogMessage("Submit length " + request.ContentLength64);

                    {
                        // The submitted body is never read; only its declared length is logged
                        // before replying "OK".
                        byte[] buffer = Encoding.UTF8.GetBytes("OK");

                        response.ContentLength64 = buffer.Length;

                        Stream output = response.OutputStream;

                        output.Write(buffer, 0, buffer.Length);

                        output.Close();
                    }
                }
                else
                {
                    // Every other path gets the test page, with no content type set.
                    var bytes = Encoding.UTF8.GetBytes(m_TestPage);

                    response.ContentLength64 = bytes.Length;

                    Stream output = response.OutputStream;

                    output.Write(bytes, 0, bytes.Length);

                    output.Close();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                AddLocalLogMessage("  *** Exception: " + ex.ToString());
            }
            
            // The listener is re-armed after success and after an exception, so one failed request
            // does not stop serving. Only one request is waited on at a time.
            m_Server.BeginGetContext(new AsyncCallback(HandleHttpRequest), null);
        }

        private const string m_ServerPrefix = @"http://localhost:8080/";
        private const string m_SubmitUrl = @"http://localhost:8080/submit";
        /// <summary>
        /// The page creates the object by class id. Its send button posts to the submit URL, which
        /// HandleHttpRequest answers.
        /// </summary>
        private const string m_TestPage = @"<html>
<head>
    <title>FMSIX test</title>
</head>
<body>
    <object id=""MinotecSystemInfoX"" classid=""CLSID:BAD4FE2C-503B-45CC-88CD-4B0574057D11"">
    </object>
    <script type=""text/javascript"">
        function log(msg) {
            document.getElementById(""log"").innerHTML += ""<br>"" + msg;
        }
        function handleError() {
            log(""no princess sry"");
        }
        function collect() {
            log(""collecting"");
            MinotecSystemInfoX.collectSI();
            log(""done"");
        }
        function send() {
            log(""sending"");
            MinotecSystemInfoX.sendSI(""http://localhost:8080/submit"");
            log(""done"");
        }
        onerror = handleError;
    </script>
    <button onclick=""javascript: collect();"">
        Collect</button>
    <button onclick=""javascript: send();"">
        Send</button>
    <div id=""log"">
    </div>
</body>
</html>";

        private MainWindow m_MainWindow = null;
        private HttpListener m_Server = null;
    }
}
