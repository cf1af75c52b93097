using System;
using System.Diagnostics;
using System.Threading;
using FENVOZO.XRaySource;
using TubeStandIn;
using Xunit;

namespace FENVOZO.XRaySource.Tests
{
    /// <summary>
    /// Each driver, created through XRayInfo.Create as the host does, against a stand-in tube on a
    /// pseudo-terminal (README's test command preloads the modem-line shim). A driver class keeps
    /// one port for the whole process, so each is tested once.
    /// </summary>
    public class DriverTests
    {
        [Fact]
        public void CP()
        {
            IXRaySource source = Create("CPXRaySource", new Tube("CP", "CP160B"));
            Assert.True(source.State.IsConnected);
            Assert.Equal("CP160B", source.Model);
            // 200 kV is past the CP160B limits.
            SetAndExpose(source, 100, 0.4f, 0.3f, 200, 30, () => source.State.XRayOn);
            Assert.Equal(30, source.State.ExpTime);
        }

        [Fact]
        public void Gulmay()
        {
            // A tube that doesn't answer the power-on (this one speaks CP) leaves it unconnected.
            Assert.False(Create("GULMAYXRaySource", new Tube("CP", null)).State.IsConnected);
            Tube tube = new Tube("GULMAY", null);
            IXRaySource source = Create("GULMAYXRaySource", tube);
            Assert.True(source.State.IsConnected);
            SetAndExpose(source, 150, 2.5f, 3.5f, -5, 120, () => source.State.XRayOn);
            Assert.Equal(120, source.State.ExpTime);

            // Against a slow tube, polls are queued no faster than they drain, so a kV still goes
            // out within a round of polls.
            tube.ReplyDelay = 500;
            Thread.Sleep(10000);
            Stopwatch watch = Stopwatch.StartNew();
            source.SetKV(160);
            WaitFor(() => tube.KV == 160, "the kV");
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(6), "The kV took " + watch.Elapsed);
        }

        [Fact]
        public void Icm()
        {
            Tube tube = new Tube("ICM", "ICM225");
            IXRaySource source = Create("ICMXRaySource", tube);
            Assert.True(source.State.IsConnected);
            WaitFor(() => source.Model == "ICM225", "the model");
            // The ICM driver reads no X-ray status into State, so the tube's own is watched.
            SetAndExpose(source, 100, 200, 300, 150, 120, () => tube.XRayOn);
            Assert.Equal(120, source.State.ExpTime);
        }

        [Fact]
        public void Yxlon()
        {
            Tube tube = new Tube("YXLON", "MGC41");
            IXRaySource source = Create("YXLONXRaySource", tube);
            Assert.True(source.State.IsConnected);
            WaitFor(() => source.Model == "MGC41", "the model");
            SetAndExpose(source, 120, 2.5f, 3.5f, 170, 10, () => source.State.XRayOn);
            // YXLON sends no time; the driver keeps it in the validator.
            Assert.Equal(10, source.KVMAConstraintValidator.ToSetEXPTime);
            // StartExp sends the validator's kV and mA; a kV change during the exposure keeps the mA.
            source.StartExp();
            WaitFor(() => source.State.MA == 2.5f, "the validator's mA");
            source.SetKV(130);
            WaitFor(() => tube.KV == 130, "the new kV");
            Assert.Equal(25, tube.MA);
        }

        private static IXRaySource Create(string className, Tube tube)
        {
            XRayInfo info = new XRayInfo(className);
            info.ClassFullName = "FENVOZO.XRaySource." + className;
            info.ComunicationPort = tube.Open();
            info.BaudRate = 9600;
            return info.Create();
        }

        /// <summary>
        /// Sets kV, mA and time and waits for the polls to read them back. A kV outside the
        /// validator's range is set next and must not be sent: after the mA change that follows
        /// it, the polls still read the first kV. Then X-rays go on and off.
        /// </summary>
        private static void SetAndExpose(IXRaySource source, int kv, float ma, float nextMA, int badKV, float seconds, Func<bool> xrayOn)
        {
            // As a host's form does; YXLON's StartExp sends these.
            source.KVMAConstraintValidator.ToSetKV = kv;
            source.KVMAConstraintValidator.ToSetMA = ma;
            source.SetKV(kv);
            source.SetMA(ma);
            source.SetExpTime(seconds);
            WaitFor(() => source.State.KV == kv && source.State.MA == ma, "kV and mA");

            source.SetKV(badKV);
            source.SetMA(nextMA);
            WaitFor(() => source.State.MA == nextMA, "the next mA");
            Assert.Equal(kv, source.State.KV);
            // Setting kV and mA alone leaves X-rays off until StartExp.
            Assert.False(xrayOn(), "X-rays went on before StartExp");

            source.StartExp();
            WaitFor(xrayOn, "X-rays on");
            source.StopExp();
            WaitFor(() => !xrayOn(), "X-rays off");
        }

        /// <summary>
        /// A YXLON reading can take several seconds to come back, as its polls go out 1 s apart.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(45), "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
