/*
 * Entry point of the example host. It checks for exactly one argument and sends log4net messages
 * of Warn and above to the console. It then builds the Host, which waits up to five seconds for
 * the plug-in to start, prints its start state, runs the packet file's lines and prints the live
 * errors.
 */
using System;
using System.IO;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace CbiHost
{
    /// <summary>
    /// The example host: runs a file of packets through the plug-in.
    /// Usage: CbiHost.exe PACKETFILE
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: CbiHost.exe PACKETFILE");
                // Exit code 2 marks a wrong argument count; a completed run returns 0.
                return 2;
            }
            BasicConfigurator.Configure(new ConsoleAppender { Threshold = Level.Warn, Layout = new PatternLayout("log %level %logger: %message%newline") });
            var host = new Host();
            Console.WriteLine("started: CbiPlatformInitSuccess={0} SwVersion=0x{1:X8} data version {2}", host.Platform.CbiPlatformInitSuccess, host.Platform.SwVersion, host.Platform.CbiDataVersion);
            host.Run(File.ReadAllLines(args[0]));
            host.PrintErrors();
            return 0;
        }
    }
}
