/*
 * Drives one device end to end from the command line and reports through the exit code: 2 for a
 * wrong argument count, 1 when the factory has no device for the type or Connect fails, and 0 once
 * Connect succeeds, whatever the later calls return.
 */
using System;
using MelleRen;

namespace MelleRen.Example
{
    /// <summary>
    /// Connects to one device, reads its version, triggers for a label and disconnects.
    /// Usage: Example TYPE "CONNECTION", for example Example HHP_IT5080Device "COM5,115200,NONE,8,1".
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example <TDeviceType> <connection string>");
                return 2;
            }

            // Enum.Parse throws on a name that is not a TDeviceType member, so a misspelt type
            // ends in an exception, not in exit code 1.
            IDevice device = CDeviceFactory.Create((TDeviceType)Enum.Parse(typeof(TDeviceType), args[0]));
            if (device == null)
            {
                Console.WriteLine("Create: no device for " + args[0]);
                return 1;
            }

            string results = "";
            bool ok = device.Connect(args[1], ref results);
            Console.WriteLine("Connect: " + ok + " " + results);
            if (!ok)
            {
                return 1;
            }

            // GetVersion takes text in its ref argument as a query, so results is emptied before
            // each call rather than carrying the previous reply into it.
            results = "";
            Console.WriteLine("GetVersion: " + device.GetVersion(ref results) + " " + results);

            results = "";
            Console.WriteLine("TriggerAndWait: " + device.TriggerAndWait(3000, ref results) + " " + results);

            results = "";
            Console.WriteLine("Disconnect: " + device.Disconnect(ref results) + " " + results);
            return 0;
        }
    }
}
