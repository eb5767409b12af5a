// Stand-in for Windows' sc.exe, for machines without a service control manager. It knows the two
// commands that KdsSyncServer's panel gives: "create NAME binPath= CMD [start= ...] [DisplayName= ...]"
// records a service in ServiceController.Folder, and "delete NAME" removes the record. Mono runs
// this sc.exe when it finds it on PATH.
using System;
using System.IO;

namespace KdsSyncServer
{
    public static class ServiceControlTool
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "create" && args[0] != "delete"))
            {
                Console.WriteLine("Usage: sc create <name> binPath= <command line> [start= <type>] [DisplayName= <name>]");
                Console.WriteLine("       sc delete <name>");
                return 1;
            }

            ServiceController service = new ServiceController(args[1]);
            bool installed = File.Exists(service.RecordFile);
            if (args[0] == "delete")
            {
                if (!installed)
                {
                    Console.WriteLine("[SC] DeleteService FAILED: the service " + args[1] + " does not exist.");
                    return 1;
                }
                File.Delete(service.RecordFile);
                Console.WriteLine("[SC] DeleteService SUCCESS");
                return 0;
            }

            // Options come as "key=" followed by the value; start= and DisplayName= are accepted
            // and not kept, since nothing here starts at boot or shows the name.
            int binPath = Array.IndexOf(args, "binPath=");
            if (binPath < 0 || binPath + 1 >= args.Length)
            {
                Console.WriteLine("[SC] CreateService FAILED: binPath= is missing.");
                return 1;
            }
            if (installed)
            {
                Console.WriteLine("[SC] CreateService FAILED: the service " + args[1] + " already exists.");
                return 1;
            }
            Directory.CreateDirectory(ServiceController.Folder);
            File.WriteAllText(service.RecordFile, args[binPath + 1]);
            Console.WriteLine("[SC] CreateService SUCCESS");
            return 0;
        }
    }
}
