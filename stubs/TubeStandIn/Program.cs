// Stand-in X-ray tube (a device, which is not rebuilt): usage TubeStandIn <CP|GULMAY|ICM|YXLON>
// [model]. Prints the port to give the driver, then answers on it until stopped, printing the
// tube's settings, in the protocol's own units, whenever they change.
using System;
using System.Threading;

namespace TubeStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            Tube tube = new Tube(args[0], args.Length > 1 ? args[1] : null);
            Console.WriteLine(tube.Open());
            string last = null;
            while (true)
            {
                string now = string.Format("kV={0} mA={1} time={2} X-rays {3}", tube.KV, tube.MA, tube.Time, tube.XRayOn ? "on" : "off");
                if (now != last)
                {
                    Console.WriteLine(now);
                    last = now;
                }
                Thread.Sleep(100);
            }
        }
    }
}
