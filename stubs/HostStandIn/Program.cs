/*
 * Stand-in of the point-of-sale host program: starts Host with the configs and data directories
 * beside the program, runs the cashier's typed commands from the console and disposes the plug-in
 * on exit. The plug-in's settings come from this program's config (HostStandIn.exe.config).
 */
using System;
using System.IO;

namespace HostStandIn
{
    public static class Program
    {
        public static void Main()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var host = new Host(Path.Combine(baseDirectory, "configs"), Path.Combine(baseDirectory, "data"), Console.In, Console.Out))
            {
                host.Start();
                host.Run();
            }
        }
    }
}
