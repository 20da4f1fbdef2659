// STAND-IN for one WVL2 unit (a device that cannot be had here): runs one Wvl2Unit until
// Ctrl+C or until the process is killed. Loopback addresses only.
//
//   mono Wvl2Device.exe [--address 127.0.0.1] [--serial 000123456789] [--name "WVL2 Unit"]
//                       [--files /tmp/wvl2-files] [--quiet]

using System;
using System.IO;
using System.Threading;

namespace Wvl2Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Wvl2Unit unit;
            bool quiet = false;
            try
            {
                unit = new Wvl2Unit();
                for (int i = 0; i < args.Length; i++)
                {
                    string option = args[i];
                    if (option == "--quiet")
                    {
                        quiet = true;
                        continue;
                    }
                    if (i + 1 >= args.Length)
                    {
                        return Usage("missing value for " + option);
                    }
                    string value = args[++i];
                    switch (option)
                    {
                        case "--address": unit.Address = value; break;
                        case "--serial": unit.SerialNumber = value; break;
                        case "--name": unit.StationName = value; break;
                        case "--files": unit.FileFolder = Path.GetFullPath(value); break;
                        default: return Usage("unknown option " + option);
                    }
                }
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }

            if (!quiet)
            {
                unit.Log = TextWriter.Synchronized(Console.Out);
            }

            ManualResetEvent exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                exit.Set();
            };

            try
            {
                unit.Start();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.Error.WriteLine("Wvl2Device: cannot serve at {0}:{1}: {2}", unit.Address, Wvl2Unit.ConfigPort, e.Message);
                return 1;
            }

            Console.WriteLine("WVL2 unit {0} \"{1}\" serving at {2}:{3}, beaconing to 127.0.0.1:{4}, files in {5}",
                unit.SerialNumber, unit.StationName, unit.Address, Wvl2Unit.ConfigPort, Wvl2Unit.BeaconPort, unit.FileFolder);

            exit.WaitOne();
            unit.Stop();
            Console.WriteLine("WVL2 unit {0} stopped", unit.SerialNumber);
            return 0;
        }

        private static int Usage(string error)
        {
            Console.Error.WriteLine("Wvl2Device: " + error);
            Console.Error.WriteLine("usage: Wvl2Device.exe [--address 127.x.x.x] [--serial TEXT] [--name TEXT] [--files FOLDER] [--quiet]");
            return 2;
        }
    }
}
