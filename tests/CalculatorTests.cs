/*
 * Checks the model calculator against model folders that the Files and Models helpers write for
 * each test. It covers which folders count as models, how VCH channels interpolate, rate and
 * summarize traces, how Normal models with a module compute values and apply calibration files,
 * and how the standard reaches a chart. Vch and Normal put the V1 and FILTER models in _Units, and
 * New gives a calculator with no model loaded. Most tests call LoadModel and then LoadChannel
 * before Cal, Test or CalStatistics. The last test joins a calculator, an E5071C driver on a local
 * Analyzer and a recording chart through WithScheduler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ChahoFW;
using ChahoFW.Client.Chart;
using ChahoFW.Common;
using ChahoFW.UIControlsLibrary;
using VnaStandIn;
using Xunit;
using static CALRAZO.Tests.Files;
using static CALRAZO.Tests.Models;

namespace CALRAZO.Tests
{
    /// <summary>
    /// Shares the Station collection with the analyzer tests, so the two classes never run at the
    /// same time; both reach the static IoC.MeasureScheduler.
    /// </summary>
    [Collection("Station")]
    public class CalculatorTests
    {
        /// <summary>
        /// Field initializers run for each test instance, so every test writes its models into a
        /// fresh folder.
        /// </summary>
        private readonly string _Units = NewFolder();

        /// <summary>
        /// Eleven points from 1000 to 2000 MHz in steps of 100 MHz, given in Hz.
        /// </summary>
        private static readonly double[] SegmentHz = new[] { 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000.0 }.Select(x => x * 1e6).ToArray();

        /// <summary>
        /// Twenty-one points from 1 GHz to 2 GHz in steps of 50 MHz, so index 9 is 1.45 GHz and
        /// index 20 is 2 GHz.
        /// </summary>
        private static readonly double[] ChannelHz = Enumerable.Range(0, 21).Select(i => 1e9 + 5e7 * i).ToArray();

        [Fact]
        public void ModelListTellsCalrazoVchAndNormalFoldersApart()
        {
            // Besides V1 and FILTER, C3 counts, with a state workbook and a module, and W counts
            // once although it has two workbooks; the empty folder X is not listed.
            Vch(_Units);
            Normal(_Units);
            Workbook(Path.Combine(_Units, "C3", "C3state.xlsx"), ("Screws", new[] { Row("ID") }));
            File.WriteAllText(Path.Combine(_Units, "C3", "C3.dll"), "");
            Workbook(Path.Combine(_Units, "W", "Wvch.xlsx"), ("Segments", new[] { Row("Channel") }));
            Workbook(Path.Combine(_Units, "W", "W.xlsx"), ("Channels", new[] { Row("VNA") }));
            Directory.CreateDirectory(Path.Combine(_Units, "X"));

            Assert.True(New(_Units).ListAvailableModels(out string[] models));
            Assert.Equal(new[] { "C3", "FILTER", "V1", "W" }, models.OrderBy(x => x));
        }

        [Fact]
        public void VchModelInterpolatesMatchingTracesOntoTheChannelAxis()
        {
            var calculator = Vch(_Units);
            Assert.True(calculator.LoadModel("V1"));
            Assert.Equal(UnitMode.VCH, calculator.CurrentMode);
            Assert.True(calculator.LoadChannel("CH1"));

            // The segment traces fall 1 dB per 100 MHz from 0 dB at 1 GHz; channel point 9, at
            // 1.45 GHz, lies halfway between the points at 1400 MHz (-4 dB) and 1500 MHz (-5 dB),
            // so it reads -4.5 dB.
            Assert.True(calculator.Cal(Traces(SegmentHz, f => -(f - 1e9) / 1e8), out TraceCollection result, new double[] { 0, 0 }));
            var s21 = result.GetTrace(SParameterEnum.S21);
            Assert.Equal(21, s21.Points);
            Assert.Equal(1450e6, s21.AxisX[9], 3);
            Assert.Equal(-4.5, s21.DB[9], 6);

            // With only the first ten segment points, which stop at 1.9 GHz, short of the
            // channel's 2 GHz end, Cal returns false.
            Assert.False(calculator.Cal(Traces(SegmentHz.Take(10).ToArray(), f => -1), out result, new double[] { 0, 0 }));
        }

        [Fact]
        public void TestRatesLimitsThenMarkers()
        {
            // Without a loaded model, Test rates Error instead of Passed or Failed.
            Assert.Equal(TestResultEnum.Error, New(_Units).Test(Traces(ChannelHz, f => -4.5)));
            var calculator = Vch(_Units);
            calculator.LoadModel("V1");
            calculator.LoadChannel("CH1");

            // A flat -4.5 dB passes and a flat -3 dB fails; -4.5 dB that jumps to 1 dB from 1.6
            // GHz upward fails as well.
            Assert.Equal(TestResultEnum.Passed, calculator.Test(Traces(ChannelHz, f => -4.5)));
            Assert.Equal(TestResultEnum.Failed, calculator.Test(Traces(ChannelHz, f => -3)));
            Assert.Equal(TestResultEnum.Failed, calculator.Test(Traces(ChannelHz, f => f < 1.6e9 ? -4.5 : 1)));
        }

        [Fact]
        public void ChannelsShareBlankChannelRowsAndReplaceSharedStatistics()
        {
            var calculator = (Calculator)Vch(_Units);
            calculator.LoadModel("V1");

            calculator.LoadChannel("CH1");
            Assert.Single(calculator.Limits);
            Assert.Single(calculator.Markers);
            // CH1 has one limit and one marker, and its statistics range ends at 1400 MHz; CH2
            // keeps one limit but has no markers, and its range ends at 2000 MHz.
            Assert.Equal(1400e6, Assert.Single(calculator.CurrentChannelStatisticses).StopX);

            calculator.LoadChannel("CH2");
            Assert.Single(calculator.Limits);
            Assert.Empty(calculator.Markers);
            Assert.Equal(2000e6, Assert.Single(calculator.CurrentChannelStatisticses).StopX);

            // CH9 is not a channel of the Vch calculator. The FileCalculator type, created by
            // Activator with non-public constructors allowed and given the model folder as
            // ConnectString through reflection, loads CH9 with one limit and no markers.
            Assert.False(calculator.LoadChannel("CH9"));
            var folder = (Calculator)Activator.CreateInstance(typeof(Calculator).Assembly.GetType("CALRAZO.Calc.FileCalculator"), true);
            typeof(Calculator).GetProperty(nameof(Calculator.ConnectString)).SetValue(folder, _Units);
            Assert.True(folder.LoadModel("V1"));
            Assert.True(folder.LoadChannel("CH9"));
            Assert.Single(folder.Limits);
            Assert.Empty(folder.Markers);
        }

        [Fact]
        public void StatisticsOfTheConfiguredRange()
        {
            var calculator = Vch(_Units);
            calculator.LoadModel("V1");
            calculator.LoadChannel("CH1");
            // Points up to 1.2 GHz read -1 dB and the rest -3 dB; the CH1 range ending at 1400 MHz
            // holds nine channel points, five at -1 and four at -3.
            var traces = Traces(ChannelHz, f => f <= 1.2e9 ? -1 : -3);
            var data = traces.Traces.Select(x => new TraceData() { SParam = x.Param }).ToArray();

            Assert.True(calculator.CalStatistics(traces, ref data));

            var s21 = data[1];
            Assert.True(s21.Statistics);
            // Peak to peak is 2 dB and the mean is -17/9, about -1.89 dB; the deviation is about
            // 0.99 when divided by 9 and about 1.05 when divided by 8, both inside the checked
            // 0.9-1.1.
            Assert.Equal(2, s21.P2p, 6);
            Assert.Equal((5 * -1 + 4 * -3) / 9.0, s21.Mean, 6);
            Assert.True(s21.Dev > 0.9 && s21.Dev < 1.1);
            // Only the S21 entry gets statistics; the S11 entry is left without.
            Assert.False(data[0].Statistics);

            var normal = Normal(_Units);
            normal.LoadModel("FILTER");
            normal.LoadChannel("CH1");
            var measured = Measured(Filter(1500));
            data = measured.Traces.Select(x => new TraceData() { SParam = x.Param }).ToArray();
            Assert.True(normal.CalStatistics(measured, ref data));
            // For the FILTER model, S21 spans 10·log10(2) dB, about 3.01 dB, over its range.
            Assert.Equal(10 * Math.Log10(2), data.Single(x => x.SParam == SParameterEnum.S21).P2p, 6);
        }

        [Fact]
        public void NormalModelLoadsWithoutAListingAndWakesItsModuleOnTheStandard()
        {
            var calculator = Normal(_Units);
            Assert.True(calculator.LoadModel("FILTER"));
            Assert.Equal(UnitMode.Normal, calculator.CurrentMode);
            var channels = calculator.Channels;
            // FILTER has two channels with calibration modes T12 and T2; the first reads power -5,
            // IFBW 10000 and AnyReCal.
            Assert.Equal(new[] { "T12", "T2" }, channels.Select(x => x.CalMode.ToString()));
            Assert.Equal(new[] { -5.0, 10000 }, new[] { channels[0].Power, channels[0].IFBW });
            Assert.Equal(ReCalType.AnyReCal, channels[0].ReCalType);

            Assert.True(calculator.LoadChannel("CH1"));
            // Loading CH1 also loads its standard, whose S21 has 11 points, and marks the
            // calculator loaded; CH2 then fails to load.
            Assert.Equal(11, calculator.Standard.GetTrace(SParameterEnum.S21).Points);
            Assert.True(calculator.IsLoaded);
            Assert.False(calculator.LoadChannel("CH2"));

            var partial = Measured(Filter(1500));
            partial.Traces.RemoveAll(x => x.Param == SParameterEnum.S22);
            // A measured set without S22 is refused by LoadChannel.
            Assert.False(calculator.LoadChannel("CH1", partial));
        }

        [Fact]
        public void NormalModelValuesFollowTheMeasuredTraces()
        {
            var calculator = Normal(_Units);
            calculator.LoadModel("FILTER");
            calculator.LoadChannel("CH1");

            // The filter measured at 1500 gives all four values as zero. At 1600, FQ1 reads 100
            // while CP1 stays zero and RJ1 turns positive, so the values follow the shift away
            // from the standard.
            Assert.True(calculator.Cal(Measured(Filter(1500)), out Dictionary<string, double> values));
            Assert.Equal(new[] { "CP1", "CT1", "FQ1", "RJ1" }, values.Keys.OrderBy(x => x));
            Assert.All(values.Values, x => Assert.Equal(0, x, 9));

            Assert.True(calculator.Cal(Measured(Filter(1600)), out values));
            Assert.Equal(100, values["FQ1"], 9);
            Assert.Equal(0, values["CP1"], 9);
            Assert.True(values["RJ1"] > 0);
            Assert.Equal(11, calculator.FTraces.GetTrace(SParameterEnum.S21).Points);
            Assert.Equal(TestResultEnum.Passed, calculator.Test(Measured(Filter(1500))));
            Assert.Equal(TestResultEnum.Failed, calculator.Test(Measured(Filter(1600))));
        }

        [Fact]
        public void NormalChannelAppliesItsCalibrationReloadsOnlyItsOwnAndRecalculatesTheStandard()
        {
            var calculator = Normal(_Units);
            calculator.LoadModel("FILTER");
            // The CH1 calibration file holds 0.5 at every frequency and is written before
            // LoadChannel, which reads it.
            TouchStone(Path.Combine(_Units, "FILTER", "FILTER-CH1-uk.s2p"), Mhz, (f, c) => new Complex(0.5, 0));
            Assert.True(calculator.LoadChannel("CH1"));
            var measured = Measured(Filter(1600));
            var s21 = measured.GetTrace(SParameterEnum.S21).Data[3];

            Assert.True(calculator.Cal(measured, out TraceCollection corrected));
            // Applying the 0.5 file doubles the measured S21 value, so the correction divides by
            // the file's value.
            Assert.Equal(s21 * 2, corrected.GetTrace(SParameterEnum.S21).Data[3]);

            var uk = Path.Combine(NewFolder(), "uk.s2p");
            TouchStone(uk, Mhz, (f, c) => new Complex(0.25, 0));
            // Reloading a 0.25 file for the second channel leaves CH1's correction at x2;
            // reloading it for the current channel makes it x4.
            Assert.True(calculator.ReLoadUK(uk, calculator.Channels[1]));
            calculator.Cal(measured, out corrected);
            Assert.Equal(s21 * 2, corrected.GetTrace(SParameterEnum.S21).Data[3]);
            Assert.True(calculator.ReLoadUK(uk, calculator.CurrentChannel));
            calculator.Cal(measured, out corrected);
            Assert.Equal(s21 * 4, corrected.GetTrace(SParameterEnum.S21).Data[3]);

            // After Recal, the S22 value of FStdTraces equals that of the measured set.
            Assert.True(calculator.Recal(measured));
            Assert.Equal(measured.GetTrace(SParameterEnum.S22).Data[3], calculator.FStdTraces.GetTrace(SParameterEnum.S22).Data[3]);
        }

        [Fact]
        public void UnknownModelNoModelOrABrokenModuleIsRefused()
        {
            Vch(_Units);
            Workbook(Path.Combine(_Units, "N2", "N2.xlsx"), ("Channels", new[] { Row("VNA") }));
            File.WriteAllText(Path.Combine(_Units, "N2", "N2.dll"), "not a module");
            var calculator = (Calculator)New(_Units);
            // With no model loaded, LoadChannel fails. A failed LoadModel of NONE after V1 leaves
            // Segs and Statisticses null, so nothing of V1 remains. N2, whose module file is not a
            // module, is refused.
            Assert.False(calculator.LoadChannel("CH1"));
            Assert.True(calculator.LoadModel("V1"));
            Assert.False(calculator.LoadModel("NONE"));
            Assert.Null(calculator.Segs);
            Assert.Null(calculator.Statisticses);
            Assert.False(calculator.LoadModel("N2"));
        }

        /// <summary>
        /// Records the trace configs passed to AddTraces and the data passed to UpdateTraceData;
        /// every other chart call completes at once and does nothing.
        /// </summary>
        private class Chart : ISParaChart
        {
            public List<TraceConfig> Traces { get; } = new List<TraceConfig>();
            public List<TraceData> Data { get; } = new List<TraceData>();
            public IEnumerable<TraceConfig> TraceCollection => Traces;
            public Task SetTraces(IEnumerable<TraceConfig> traces) => Task.CompletedTask;
            public Task AddTraces(IEnumerable<TraceConfig> traces) { Traces.AddRange(traces); return Task.CompletedTask; }
            public Task UpdateTraceData(IEnumerable<TraceData> traces) { Data.AddRange(traces); return Task.CompletedTask; }
            public Task SetAxisX(double[] axisX) => Task.CompletedTask;
            public Task UpdateIFBWAsync(double ifbw) => Task.CompletedTask;
            public Task ClearAllLimitLines() => Task.CompletedTask;
            public Task ClearAllMarkers() => Task.CompletedTask;
            public Task AddLimitLinesAsync(IEnumerable<LimitLineConfig> lines) => Task.CompletedTask;
            public Task AddMarkersAsync(IEnumerable<MarkerConfig> markers) => Task.CompletedTask;
        }

        [Fact]
        public void StandardTracesGoOnTheChartOnceAndTheirDataUnderTheSameIDs()
        {
            var calculator = Normal(_Units);
            calculator.LoadModel("FILTER");
            calculator.LoadChannel("CH1");
            var analyzer = new Analyzer();
            var vna = VNADevice.CreateVNADevice("E5071C");
            vna.ConnectString = $"TCPIP0::127.0.0.1::{analyzer.Start(0)}::SOCKET";
            vna.Timeout = TimeSpan.FromSeconds(2);
            vna.Reconnect();
            // Analyzer channel 1 is set to 1-2 GHz with 11 points, the point count of the FILTER
            // standard's S21, and measures S21 and S22.
            vna.SetVnaState(1, new CAT.VNA.CatVnaChannel()
            {
                ChannelID = 1, Start = 1e9, Stop = 2e9, Points = 11,
                Measurements = new[] { SParameterEnum.S21, SParameterEnum.S22 }.Select(x => new CAT.VNA.CatVnaMeasurement() { Param = x }).ToList(),
            });
            vna.UpdateState(1);
            var chart = new Chart();

            WithScheduler(calculator, vna, chart, () =>
            {
                // The standard is shown and then hidden once inside the scheduler block.
                IoC.MeasureScheduler.SetStand(true);
                IoC.MeasureScheduler.SetStand(false);
            });
            analyzer.Stop();

            // Only two traces, with MeasIDs 3 and 4, reach the chart although data arrives four
            // times; each data entry carries the dB values of the standard trace whose parameter
            // belongs to its MeasID.
            Assert.Equal(new[] { 3, 4 }, chart.Traces.Select(x => x.MeasID));
            Assert.Equal(4, chart.Data.Count);
            Assert.All(chart.Data, d => Assert.Equal(calculator.Standard.GetTrace(chart.Traces.Single(x => x.MeasID == d.MeasID).Param).DB, d.Y));
        }
    }
}
