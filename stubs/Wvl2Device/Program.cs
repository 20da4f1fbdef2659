// STAND-IN for one WVL2 unit (a device that cannot be had here): runs one Wvl2Unit until the
// process is killed, printing each command it answers.
//
//   mono Wvl2Device.exe [--address 127.0.0.1] [--serial 000123456789] [--name "WVL2 Unit"] [--files DIR]

using System;
using System.IO;
using System.Threading;

namespace Wvl2Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Wvl2Unit unit = new Wvl2Unit();
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (value == null ? null : args[i])
                {
                    case "--address": unit.Address = unit.IPAddress = value; break;
                    case "--serial": unit.SerialNumber = value; break;
                    case "--name": unit.StationName = value; break;
                    case "--files": unit.FileFolder = Path.GetFullPath(value); break;
                    default:
                        Console.Error.WriteLine("usage: Wvl2Device.exe [--address 127.x.x.x] [--serial TEXT] [--name TEXT] [--files FOLDER]");
                        return 2;
                }
            }

            unit.Log = Console.Out;
            unit.Start();
            Console.WriteLine("WVL2 unit {0} \"{1}\" serving at {2}:1717, beaconing to 127.0.0.1:9294, files in {3}",
                unit.SerialNumber, unit.StationName, unit.Address, unit.FileFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
