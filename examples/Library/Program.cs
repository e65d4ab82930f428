using System;
using System.IO;
using Weldatix.Data;
using Weldatix.Debug;
using Weldatix.Machine;
using Weldatix.Mathematics;
using Weldatix.Text;

namespace Weldatix.Examples.Library
{
    /// <summary>
    /// One short run through the library: logging, an ordered table, interpolation and this
    /// machine's information (through the WMI stand-in where the OS is not Windows).
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // This sends log4net output to the console, alongside the log file set below.
            log4net.Config.BasicConfigurator.Configure();
            string logFile = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "weldatix-example.log");
            Logger.Singleton.LogFileName = logFile;
            Logger.Singleton.Warning += (sender, e) => Console.WriteLine("warning event: " + e.Msg);
            Logger.Singleton.AddMessage("example started");
            Logger.Singleton.AddWarning("a warning");

            OrderedHashtable table = new OrderedHashtable();
            table["zeta"] = 1;
            table["alpha"] = 2;
            table["mid"] = 3;
            table["zeta"] = 10;
            Console.WriteLine("ordered keys: " + string.Join(", ", new System.Collections.ArrayList(table.Keys).ToArray()));
            Console.WriteLine("second entry: " + table[1]);

            // A flat list of x, y pairs: (0,0), (1,1) and (2,4). The point x = 3 lies beyond the
            // last pair.
            InterpolatorFunction square = new InterpolatorFunction(new float[] { 0, 0, 1, 1, 2, 4 });
            Console.WriteLine("interpolated f(3) through (0,0),(1,1),(2,4): " + square.GetFun(3));
            Console.WriteLine("1000 as bytes: " + BitConverter.ToString(ByteUtils.ConvertToBytesInt32(1000)));
            // The name holds a single quote, which is the character a SQL string literal has to
            // escape.
            Console.WriteLine("SQL literal: " + DBHelper.FormatString("O'Neil"));
            Console.WriteLine("MAC of 127.0.0.1: '" + SystemInfo.GetMACForIp("127.0.0.1") + "'");
            Console.WriteLine("system: " + new SystemInfo());
            Console.WriteLine("free space on C: " + WMIHelper.FreeSpace("C:") + " bytes");
            Console.WriteLine("running processes: " + WMIHelper.RunningProcesses().Rows.Count);

            Logger.Singleton.AddMessage("example done");
            // The logger is closed before its file is read back below, so the read comes after the
            // logger has finished with the file.
            Logger.Singleton.Close();
            Console.WriteLine("log file " + logFile + ":");
            Console.Write(File.ReadAllText(logFile));
        }
    }
}
