// Stand-in for NVDB's read, write and sign-in services: starts NvdbServer on the prefix given as the
// first argument, and serves until the process is stopped.
using System;
using System.Threading;

namespace NvdbStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using (NvdbServer server = new NvdbServer(prefix))
            {
                server.Start();
                Console.WriteLine("NVDB stand-in listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
