/*
 * Runs the sync HTTP server as a Windows service. OnStart launches Program.StartHttpServer on a
 * separate thread so the start callback returns at once, and OnStop first asks
 * Program.StopHttpServer to halt the server, then waits briefly for that thread to finish.
 */
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace KdsSyncServer
{
    public class KdsSyncWindowsService : ServiceBase
    {
        private Thread serverThread;

        public KdsSyncWindowsService()
        {
            this.ServiceName = "NexusKdsSyncServer";
            this.CanStop = true;
            this.CanPauseAndContinue = false;
            this.AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            Program.Log("[SERVICE] Nexus KDS Local Sync Server service is starting...");
            
            serverThread = new Thread(() =>
            {
                Program.StartHttpServer(true, true);
            });
            // As a background thread it cannot keep the process alive after the service stops.
            serverThread.IsBackground = true;
            serverThread.Start();
            
            Program.Log("[SERVICE] Nexus KDS Local Sync Server service started successfully on port 8088");
        }

        protected override void OnStop()
        {
            Program.Log("[SERVICE] Nexus KDS Local Sync Server service is stopping...");
            
            Program.StopHttpServer();
            
            if (serverThread != null && serverThread.IsAlive)
            {
                // The wait is capped at 3000 ms, so a slow shutdown cannot hang OnStop; any thread
                // still running is then ended with the process.
                serverThread.Join(3000); // Wait up to 3 seconds
            }
            
            Program.Log("[SERVICE] Nexus KDS Local Sync Server service stopped.");
        }
    }
}
