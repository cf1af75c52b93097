using System;
using System.Globalization;
using System.Threading;
using FENVOZO.XRaySource;

namespace Example
{
    /// <summary>
    /// Does the host application's part: picks a tube from the settings, creates its driver and
    /// drives one exposure. Usage: Example &lt;tube name&gt; &lt;port&gt; &lt;kV&gt; &lt;mA&gt; &lt;seconds&gt;
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            int kv = int.Parse(args[2]);
            float ma = float.Parse(args[3], CultureInfo.InvariantCulture);
            float seconds = float.Parse(args[4], CultureInfo.InvariantCulture);

            XRayConfig config = XRayConfig.Instance;
            config.CurrentXRaySourceName = args[0];
            config.CurrentXRayInfo.ComunicationPort = args[1];
            IXRaySource source = config.CurrentXRayInfo.Create();
            Print("Connected", source);

            // As a host's form does; YXLON's StartExp sends these.
            source.KVMAConstraintValidator.ToSetKV = kv;
            source.KVMAConstraintValidator.ToSetMA = ma;
            source.SetKV(kv);
            source.SetMA(ma);
            source.SetExpTime(seconds);
            // Long enough for every driver's polls, YXLON's being the slowest.
            Thread.Sleep(8000);
            Print("Set", source);

            source.StartExp();
            Thread.Sleep(6000);
            Print("Started", source);

            source.StopExp();
            Thread.Sleep(6000);
            Print("Stopped", source);
        }

        static void Print(string step, IXRaySource source)
        {
            IXRaySourceState state = source.State;
            Console.WriteLine("{0}: Model={1} IsConnected={2} KV={3} MA={4} ExpTime={5} XRayOn={6}", step, source.Model,
                state.IsConnected, state.KV, state.MA.ToString(CultureInfo.InvariantCulture), state.ExpTime, state.XRayOn);
        }
    }
}
