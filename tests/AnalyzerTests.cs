/*
 * Drives the VNA drivers made by VNADevice.CreateVNADevice against an Analyzer from VnaStandIn
 * that listens on a local TCP port, and checks what each driver reads and writes. Every test gets
 * its own Analyzer, started in the constructor and stopped in Dispose. Each driver connects to
 * that port through a SOCKET resource string. Driver results are read from the driver's State,
 * AxisX and TraceCollection, while _Ask queries the analyzer on a separate connection to see its
 * own state. The scheduler tests also load a VCH model and run the MeasureScheduler through
 * Models.WithScheduler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CAT.VNA;
using ChahoFW;
using VnaStandIn;
using Xunit;

namespace CALRAZO.Tests
{
    /// <summary>
    /// Classes in the xUnit collection named Station never run in parallel with one another, which
    /// matters because the scheduler tests reach the static IoC.MeasureScheduler.
    /// </summary>
    [Collection("Station")]
    public class AnalyzerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has an analyzer of its own,
        /// starting from the defaults that the first test checks.
        /// </summary>
        private readonly Analyzer _Analyzer = new Analyzer();
        private readonly int _Port;

        public AnalyzerTests()
        {
            // Start(0) returns the port the analyzer listens on, which every connect string and
            // _Ask then use.
            _Port = _Analyzer.Start(0);
        }

        public void Dispose()
        {
            _Analyzer.Stop();
        }

        /// <summary>
        /// Creates the driver for the model and points it at this test's analyzer with a two-second
        /// timeout; the test fails at once if Reconnect does not connect.
        /// </summary>
        private VNADevice _Connect(string model)
        {
            var vna = VNADevice.CreateVNADevice(model);
            vna.ConnectString = $"TCPIP0::127.0.0.1::{_Port}::SOCKET";
            vna.Timeout = TimeSpan.FromSeconds(2);
            Assert.True(vna.Reconnect());
            return vna;
        }

        /// <summary>
        /// Sends one line to the analyzer on a connection of its own and reads one answer line.
        /// </summary>
        private string _Ask(string line)
        {
            // The five-second ReceiveTimeout makes ReadLine throw when a query gets no answer,
            // instead of hanging; the connection is closed after one line, so these queries never
            // mix with the driver's session.
            using (var client = new TcpClient("127.0.0.1", _Port) { ReceiveTimeout = 5000 })
            {
                var bytes = Encoding.ASCII.GetBytes(line + "\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
                return new StreamReader(client.GetStream()).ReadLine();
            }
        }

        /// <summary>
        /// Builds a linear channel of 3-4 GHz with 51 points, IFBW 1000 and power -5, and one
        /// measurement per parameter in the given order, numbered from 1, each LogMag with PDIV 4
        /// and RPOS 10; the tests compare the read-back values with these numbers.
        /// </summary>
        private static CatVnaChannel _Channel(int id, params SParameterEnum[] measured)
        {
            return new CatVnaChannel()
            {
                ChannelID = id, Start = 3e9, Stop = 4e9, Points = 51, IFBW = 1000, Power = -5,
                Measurements = measured.Select((x, i) => new CatVnaMeasurement() { MeasID = i + 1, Param = x, Format = SParameterFormatEnum.LogMag, PDIV = 4, RPOS = 10 }).ToList(),
            };
        }

        /// <summary>
        /// Turns the channel to a segment sweep of 1-1.2 GHz (10 points) and 1.5-2 GHz (20 points).
        /// </summary>
        private static void _Segment(CatVnaChannel channel)
        {
            // The segments give 10 + 20 = 30 points, and index 10 is the first point of the second
            // segment, so the tests expect AxisX[10] to be 1.5e9 and 30 points per trace.
            channel.SweepType = CatVnaSweepType.Segment;
            channel.Segments = new List<CatVnaSegment>()
            {
                new CatVnaSegment() { Start = 1e9, Stop = 1.2e9, Points = 10, IFBW = 1000 },
                new CatVnaSegment() { Start = 1.5e9, Stop = 2e9, Points = 20, IFBW = 1000 },
            };
        }

        /// <summary>
        /// Each model string must give its own driver type, and all four read the same analyzer
        /// defaults: 1-2 GHz, 201 points, IFBW 30000, power 0, and four LogMag traces, each with
        /// PDiv 10, RPos 5 and 9 markers.
        /// </summary>
        [Theory]
        [InlineData("E5071C", typeof(E5071C))]
        [InlineData("ZND", typeof(ZND))]
        [InlineData("485", typeof(ITest485))]
        [InlineData("CAT", typeof(VNA.CatDevice))]
        public void DriverReadsStateAxisAndTraces(string model, Type driver)
        {
            var vna = _Connect(model);
            Assert.IsType(driver, vna);

            Assert.True(vna.UpdateState(1));
            Assert.Equal(new[] { 1e9, 2e9, 201, 30000, 0 }, new[] { vna.State.Start, vna.State.Stop, vna.State.Points, vna.State.IFBW, vna.State.Power });
            Assert.Equal("S11,S21,S12,S22", string.Join(",", vna.State.Traces.Select(x => x.Param)));
            Assert.All(vna.State.Traces, x => Assert.Equal((SParameterFormatEnum.LogMag, 10.0, 5.0, 9), (x.Format, x.Scale.PDiv, x.Scale.RPos, x.Markers.Count)));
            Assert.Equal(201, vna.AxisX.Length);

            Assert.True(vna.UpdateData(1));
            Assert.Equal(4, vna.TraceCollection.Traces.Count);
            var s21 = vna.TraceCollection.GetTrace(SParameterEnum.S21);
            Assert.Equal(201, s21.Points);
            // S21 lies above -1 dB at index 100 and below -10 dB at the first point, so the data
            // reached the right trace and not just the right count.
            Assert.True(s21.DB[100] > -1 && s21.DB[0] < -10);

            // After Term the driver reports itself disconnected, and UpdateState returns false
            // instead of throwing.
            vna.Term();
            Assert.False(vna.IsConnected);
            Assert.False(vna.UpdateState(1));
        }

        [Fact]
        public void E5071CWritesAChannelSetupThatIsReadBackOnThatChannel()
        {
            var vna = _Connect("E5071C");
            var channel = _Channel(2, SParameterEnum.S11, SParameterEnum.S21, SParameterEnum.S12, SParameterEnum.S22);
            channel.Power = -2.5;
            // A station whose culture writes decimal commas still exchanges the analyzer's numbers.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(vna.SetVnaState(2, channel));
                Assert.True(vna.UpdateState(2));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(new[] { 3e9, 4e9, 51, 1000, -2.5 }, new[] { vna.State.Start, vna.State.Stop, vna.State.Points, vna.State.IFBW, vna.State.Power });
            // Traces[1] is the second measurement, S21, and it reads back the PDIV of 4 that
            // _Channel set.
            Assert.Equal(4, vna.State.Traces[1].Scale.PDiv);
            Assert.True(vna.UpdateData(2));
            Assert.All(vna.TraceCollection.Traces, x => Assert.Equal(51, x.Points));

            // Channel 1 keeps its 201 points, so writing channel 2 changed nothing on channel 1.
            Assert.True(vna.UpdateState(1));
            Assert.Equal(201, vna.State.Points);
        }

        [Fact]
        public void E5071CSendsTheSegmentsOfASegmentSweep()
        {
            var vna = _Connect("E5071C");
            var channel = _Channel(1, SParameterEnum.S21);
            _Segment(channel);
            Assert.True(vna.SetVnaState(1, channel));

            Assert.True(vna.UpdateState(1));
            Assert.Equal(30, vna.AxisX.Length);
            Assert.Equal(1.5e9, vna.AxisX[10]);
            Assert.True(vna.UpdateData(1));
            Assert.Equal(30, Assert.Single(vna.TraceCollection.Traces).Points);
        }

        [Fact]
        public void ZndWritesLinearAndSegmentSetupsThatItReadsBack()
        {
            var vna = _Connect("ZND");
            var channel = _Channel(2, SParameterEnum.S11, SParameterEnum.S21);
            channel.Measurements[1].Markers.Add(new CatVnaMarker() { ID = 2, Enable = true, X = 3.5e9 });
            Assert.True(vna.SetVnaState(2, channel));

            Assert.True(vna.UpdateState(2));
            Assert.Equal(new[] { 3e9, 4e9, 51, 1000, -5 }, new[] { vna.State.Start, vna.State.Stop, vna.State.Points, vna.State.IFBW, vna.State.Power });
            Assert.Equal("S11,S21", string.Join(",", vna.State.Traces.Select(x => x.Param)));
            Assert.All(vna.State.Traces, x => Assert.Equal((4.0, 10.0), (x.Scale.PDiv, x.Scale.RPos)));
            // Summing the frequencies of the enabled markers on each trace gives 0 for S11, which
            // has none, and 3.5e9 for S21, so the marker landed on its own trace.
            Assert.Equal(new[] { 0.0, 3.5e9 }, vna.State.Traces.Select(x => x.Markers.Where(k => k.Enable).Sum(k => k.Freq)));
            Assert.True(vna.UpdateData(2));
            Assert.All(vna.TraceCollection.Traces, x => Assert.Equal(51, x.Points));

            // The same channel is written again as a segment sweep, which must replace the linear
            // setup: index 10 becomes 1.5e9 and every trace has 30 points.
            _Segment(channel);
            Assert.True(vna.SetVnaState(2, channel));
            Assert.True(vna.UpdateState(2));
            Assert.Equal(1.5e9, vna.AxisX[10]);
            Assert.True(vna.UpdateData(2));
            Assert.All(vna.TraceCollection.Traces, x => Assert.Equal(30, x.Points));

            // Channel 1 still shows its four default traces after channel 2 was set up twice.
            Assert.True(vna.UpdateState(1));
            Assert.Equal(4, vna.State.Traces.Count);
        }

        [Fact]
        public void SchedulerCalibratesTheAnalyzerChannelOfTheCurrentChannel()
        {
            // CH3 of the V1 model uses analyzer channel 2, as the SENSe2 queries below show, while
            // analyzer channel 1 must stay untouched.
            var calculator = Models.Vch(Files.NewFolder());
            calculator.LoadModel("V1");
            calculator.LoadChannel("CH3");
            var vna = _Connect("E5071C");

            Models.WithScheduler(calculator, vna, null, () =>
            {
                var scheduler = IoC.MeasureScheduler;
                Assert.True(scheduler.UpdateCalkitList());
                // The kit list comes back in the analyzer's order; selecting 85052D sets kit
                // number 3, its place in that list, while a kit that is not in the list is
                // refused.
                Assert.Equal(new[] { "85033E", "85032F", "85052D" }, scheduler.Calkits);
                Assert.True(scheduler.SelectCalkit("CH3", "85052D"));
                Assert.False(scheduler.SelectCalkit("CH3", "85050D"));
                Assert.Equal("3", _Ask(":SENSe2:CORRection:COLLect:CKIT?"));

                Assert.True(scheduler.ECalibrate("CH3", "1,2"));
                // ECalibrate on ports 1,2 leaves a full two-port SOLT correction; a response-thru
                // calibration then replaces it with THRU.
                Assert.Equal("SOLT2,1,2", _Ask(":SENSe2:CORRection:TYPE1?"));
                Assert.True(scheduler.MecRTCalibrate("CH3", "1,2"));
                Assert.Equal("THRU,1,2", _Ask(":SENSe2:CORRection:TYPE1?"));
                // The mechanical steps run open, short and load on each port, then thru, then
                // DONE, and each step is accepted on its own; after DONE the correction type is
                // SOLT2 on ports 1 and 2 again.
                Assert.All(new[] { "OPEN 1", "SHORT 1", "LOAD 1", "OPEN 2", "SHORT 2", "LOAD 2", "THRU 1,2", "DONE 1,2" }, x => Assert.True(scheduler.MecCalibrate("CH3", x)));
                Assert.Equal("SOLT2,1,2", _Ask(":SENSe2:CORRection:TYPE1?"));

                // An isolation step, an empty port list, and CH1, which is not the loaded channel,
                // are all refused.
                Assert.False(scheduler.MecCalibrate("CH3", "ISOLATION 1"));
                Assert.False(scheduler.ECalibrate("CH3", ""));
                Assert.False(scheduler.ECalibrate("CH1", "1,2"));
            });

            // After the scheduler block, analyzer channel 1 still has kit 1 and correction off.
            Assert.Equal(new[] { "1", "0" }, new[] { _Ask(":SENSe1:CORRection:COLLect:CKIT?"), _Ask(":SENSe1:CORRection:STATe?") });
        }

        [Fact]
        public void SchedulerSetsTheAnalyzerUpFromTheCurrentChannel()
        {
            var calculator = Models.Vch(Files.NewFolder());
            calculator.LoadModel("V1");
            calculator.LoadChannel("CH1");
            var vna = _Connect("E5071C");

            Models.WithScheduler(calculator, vna, null, () =>
            {
                var scheduler = IoC.MeasureScheduler;
                // CH1 is the loaded channel and is written; CH2 is not loaded and is refused.
                Assert.True(scheduler.SetVnaState("CH1"));
                Assert.False(scheduler.SetVnaState("CH2"));
            });

            Assert.True(vna.UpdateState(1));
            // Channel 1 now holds CH1's setup of 1-2 GHz, 21 points, IFBW 30000 and power 10
            // instead of the analyzer defaults.
            Assert.Equal(new[] { 1e9, 2e9, 21, 30000, 10 }, new[] { vna.State.Start, vna.State.Stop, vna.State.Points, vna.State.IFBW, vna.State.Power });
            Assert.Equal("S11,S21,S12,S22", string.Join(",", vna.State.Traces.Select(x => x.Param)));
            Assert.Equal(11, vna.AxisX.Length);
        }

        [Fact]
        public void AQueryTheAnalyzerCannotParseGoesUnansweredAndItKeepsServing()
        {
            var vna = _Connect("E5071C");
            // UpdateData returns false when no UpdateState came before it; the next query shows
            // the analyzer still serves: the data query with an empty name gets no reply, and only
            // *OPC? answers 1.
            Assert.False(vna.UpdateData(1));
            Assert.Equal("1", _Ask(":CALCulate1:TRACe:DATA:MSData? \"\";*OPC?"));
        }

        [Fact]
        public void NothingListeningOrAnUnknownModelIsHarmless()
        {
            var vna = VNADevice.CreateVNADevice("E5071C");
            // Nothing listens on local port 1 here, so Reconnect returns false rather than
            // throwing, and the driver stays unconnected.
            vna.ConnectString = "TCPIP0::127.0.0.1::1::SOCKET";
            Assert.False(vna.Reconnect());
            Assert.False(vna.IsConnected);
            Assert.False(vna.UpdateState(1));
            // A model string that has no driver gives null instead of a device.
            Assert.Null(VNADevice.CreateVNADevice("N5230"));
        }
    }
}
