using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using KdsSyncServer;
using Xunit;

// Both service tests hold port 8088.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KdsSyncServer.Tests
{
    public class SyncServiceTests
    {
        private static readonly string Here = Path.GetDirectoryName(typeof(SyncServiceTests).Assembly.Location);

        [Fact]
        public void ServiceUnderMonoServiceSharesValuesAndStopsOnSigterm()
        {
            // The lock file name is unique to this run, so the pid read from it in finally belongs
            // to the service started here.
            string lockFile = Path.Combine(Path.GetTempPath(), "kds-test-" + Guid.NewGuid().ToString("N") + ".lock");
            string log = Path.Combine(Here, "KdsSyncServer.log");
            // The old log is removed first, so the Contains checks after the stop only see lines
            // from this run; File.Delete does nothing when the file is absent.
            File.Delete(log);
            Run("mono-service", "-l:" + lockFile + " -d:" + Here + " " + Path.Combine(Here, "KdsSyncServer.exe") + " --service");
            try
            {
                // mono-service returns before the service listens, so the test polls until port
                // 8088 answers.
                WaitUntil(Answers);

                Assert.Equal(200, Send("POST", "/sync/kds-orders", "[{\"id\":7,\"item\":\"Soup\"}]").Key);
                Assert.Equal(200, Send("POST", "/sync/cds-total", "{\"total\":12.5}").Key);
                Assert.Equal("[{\"id\":7,\"item\":\"Soup\"}]", Send("GET", "/sync/kds-orders", null).Value);
                Assert.Equal("{\"total\":12.5}", Send("GET", "/sync/cds-total", null).Value);
                // Invalid JSON gets 400, and the GET after it shows that the orders stored earlier
                // were kept.
                Assert.Equal(400, Send("POST", "/sync/kds-orders", "{not json").Key);
                Assert.Equal("[{\"id\":7,\"item\":\"Soup\"}]", Send("GET", "/sync/kds-orders", null).Value);
                Assert.Equal(404, Send("GET", "/elsewhere", null).Key);
            }
            finally
            {
                // This is in finally, so the service is stopped even when an assertion fails and
                // does not keep port 8088 for the other service test; SIGTERM lets mono-service
                // run the service's stop, which the log check below relies on.
                Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
            }

            // mono-service removes the lock file when it exits, so its absence marks the end of
            // the shutdown.
            WaitUntil(() => !File.Exists(lockFile));
            Assert.False(Answers());
            string logText = File.ReadAllText(log);
            Assert.Contains("POST /sync/kds-orders", logText);
            Assert.Contains("service stopped.", logText);
        }

        [Fact]
        public void PanelInstallsStartsAndUninstallsTheService()
        {
            // A fresh record folder, so no earlier install makes GetInstalledService return a
            // service; the variable holds for the rest of the test process.
            Environment.SetEnvironmentVariable("SCM_STUB_DIR", Path.Combine(Path.GetTempPath(), "kds-test-scm-" + Guid.NewGuid().ToString("N")));
            // Here goes first on PATH, so programs in the test folder are found before others of
            // the same name.
            Environment.SetEnvironmentVariable("PATH", Here + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Assert.Null(Program.GetInstalledService());

            Program.InstallAndStartService();
            try
            {
                Assert.Equal(ServiceControllerStatus.Running, Program.GetInstalledService().Status);
                WaitUntil(Answers);
                // A second install while the service exists must throw, and the message must say
                // it already exists.
                InvalidOperationException twice = Assert.Throws<InvalidOperationException>(() => Program.InstallAndStartService());
                Assert.Contains("already exists", twice.Message);
            }
            finally
            {
                // This is in finally, so the uninstall is attempted even when an assertion above
                // fails.
                Program.UninstallWindowsService();
            }

            Assert.Null(Program.GetInstalledService());
            Assert.False(Answers());
        }

        [Fact]
        public void AddressListHoldsNoLoopbackAndNoIpv6Address()
        {
            foreach (string line in Program.GetLocalIpDisplay().Split('\n'))
            {
                IPAddress address;
                // Lines that do not parse as an address are skipped; only the parsed ones are
                // checked.
                if (IPAddress.TryParse(line.Trim(), out address))
                {
                    Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
                    Assert.False(IPAddress.IsLoopback(address));
                }
            }
        }

        private static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about 10 seconds in all; the Assert after the loop
            // checks once more, so a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static bool Answers()
        {
            try
            {
                Send("GET", "/sync/never-posted", null);
                return true;
            }
            catch (WebException ex)
            {
                // Only a failed connection means nothing listens; any other failure without a
                // response, such as a timeout, still counts as answering.
                return ex.Status != WebExceptionStatus.ConnectFailure;
            }
        }

        /// <summary>
        /// The status code and body of one request to the sync server.
        /// </summary>
        private static KeyValuePair<int, string> Send(string method, string path, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8088" + path);
            request.Method = method;
            // Each request opens its own connection instead of reusing one from an earlier
            // request.
            request.KeepAlive = false;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HttpWebRequest throws for error statuses such as 400 and 404, with the response
                // attached; reading it like a success lets the tests assert on those codes.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return new KeyValuePair<int, string>((int)response.StatusCode, reader.ReadToEnd());
            }
        }
    }
}
