// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Usage: mono XpiPinPad.exe --port N [--script file]   (port 0 or none: any free port)
using System;
using System.Threading;

namespace XpiPinPad
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            string scriptFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--script")
                {
                    scriptFile = args[i + 1];
                }
            }
            var pad = new PinPadStandIn(scriptFile == null ? new Script() : Script.Load(scriptFile));
            pad.Logged += Console.WriteLine;
            Console.WriteLine("XPI PIN pad stand-in listening on 127.0.0.1:" + pad.Start(port));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
