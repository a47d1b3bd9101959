using System;
using System.IO;
using System.Linq;
using System.Numerics;
using ChahoFW;
using ChahoFW.Client.Chart;
using static CALRAZO.Tests.Files;

namespace CALRAZO.Tests
{
    /// <summary>
    /// Model folders as the station keeps them, and the calculator the program creates over them.
    /// </summary>
    internal static class Models
    {
        public static readonly double[] Mhz = Enumerable.Range(0, 11).Select(i => 1000 + 100.0 * i).ToArray();

        /// <summary>
        /// VCH model V1: shared segments 1000-1400 MHz (5 points) and 1500-2000 MHz (6 points);
        /// channels CH1 (1000-2000 MHz, 21 points), CH2 and CH3 on analyzer channel 2; an S21 limit and statistics range for
        /// every channel, a marker on CH1 and statistics of its own on CH2.
        /// </summary>
        public static ICalculator Vch(string units)
        {
            Workbook(Path.Combine(units, "V1", "V1vch.xlsx"),
                ("Segments", new[] { Row("Channel", "Start", "Stop", "Points", "IFBW", "Power", "Decifactor", "Smooth", "Noise"),
                    Row(null, 1000, 1400, 5, 30, 0, 1, 3, -80), Row(null, 1500, 2000, 6, 30, 0, 2, 3, -80) }),
                ("Channels", new[] { Row("VNA", "Channel", "Start", "Stop", "Points"), Row(1, "CH1", 1000, 2000, 21), Row(1, "CH2", 1000, 2000, 21), Row(2, "CH3", 1000, 2000, 21) }),
                ("Limits", new[] { Row("Channel", "Param", "Type", "StartX", "StopX", "StartY", "StopY"), Row(null, "S21", "UPPER", 1000, 2000, 0, 0) }),
                ("Markers", new[] { Row("Channel", "Param", "X", "Min", "Max"), Row("CH1", "S21", 1450, -5, -4) }),
                ("Statistics", new[] { Row("Channel", "Param", "StartX", "StopX"), Row(null, "S21", 1000, 1400), Row("CH2", "S21", 1500, 2000) }));
            return New(units);
        }

        /// <summary>
        /// Normal model FILTER with its module and standard FILTER-CH1.s2p (a resonance at 1500
        /// MHz) and S21 statistics over 1400-1600 MHz; CH1 is calibrated on ports 1 and 2, CH2 on port 2
        /// and has no standard file.
        /// </summary>
        public static ICalculator Normal(string units)
        {
            Module(units);
            Workbook(Path.Combine(units, "FILTER", "FILTER.xlsx"),
                ("Channels", new[] { Row("VNA", "Channel", "Start", "Stop", "Points", "Power", "IFBW", "ReCal", "", "Port1", "Port2", "Port3", "Port4"),
                    Row(1, "CH1", 1000, 2000, 11, -5, 10, "ANY", null, "CAL", "CAL"), Row(1, "CH2", 1000, 2000, 11, -5, 10, null, null, null, "CAL") }),
                ("Limits", new[] { Row("Channel", "Param", "Type", "StartX", "StopX", "StartY", "StopY"), Row(null, "S21", "LOWER", 1450, 1550, -3, -3) }),
                ("Markers", new[] { Row("Channel", "Param", "X", "Min", "Max"), Row(null, "S11", 1500, -40, -10) }),
                ("Statistics", new[] { Row("Channel", "Param", "StartX", "StopX"), Row(null, "S21", 1400, 1600) }));
            TouchStone(Path.Combine(units, "FILTER", "FILTER-CH1.s2p"), Mhz, Filter(1500));
            return New(units);
        }

        public static ICalculator New(string units)
        {
            var calculator = Calculator.NewCalculator("File", units);
            calculator.Init();
            return calculator;
        }

        /// <summary>
        /// One resonance: S21 and S12 peak and S11 and S22 dip at the centre (MHz).
        /// </summary>
        public static Func<double, int, Complex> Filter(double centre)
        {
            return (f, column) =>
            {
                var pass = 0.9 / new Complex(1, (f - centre) / 100);
                return column == 1 || column == 2 ? pass : 1 - pass;
            };
        }

        public static TraceCollection Measured(Func<double, int, Complex> s)
        {
            var path = Path.Combine(NewFolder(), "measured.s2p");
            TouchStone(path, Mhz, s);
            Assert(TraceCollection.LoadFromTouchStone(path, out TraceCollection traces));
            return traces;
        }

        /// <summary>
        /// The four traces at magnitude db(f), f in Hz.
        /// </summary>
        public static TraceCollection Traces(double[] hz, Func<double, double> db)
        {
            var traces = new TraceCollection();
            foreach (var param in new[] { SParameterEnum.S11, SParameterEnum.S21, SParameterEnum.S12, SParameterEnum.S22 })
            {
                var trace = new Trace() { Param = param, MeasID = (int)param };
                trace.SetSData(hz, hz.Select(f => new Complex(Math.Pow(10, db(f) / 20), 0)).ToArray());
                traces.Traces.Add(trace);
            }
            return traces;
        }

        /// <summary>
        /// Runs with the scheduler's loops stopped and the program's calculator, analyzer and chart
        /// replaced, then puts them back and starts the loops again.
        /// </summary>
        public static void WithScheduler(ICalculator calculator, IVna vna, ISParaChart chart, Action action)
        {
            var (oldCalculator, oldVna) = (IoC.Calculator, IoC.VNA);
            IoC.MeasureScheduler.Term();
            IoC.Calculator = calculator;
            IoC.VNA = vna;
            IoC.MainChart = chart;
            try
            {
                action();
            }
            finally
            {
                IoC.Calculator = oldCalculator;
                IoC.VNA = oldVna;
                IoC.MainChart = null;
                IoC.MeasureScheduler.Init();
            }
        }

        private static void Assert(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("test data not written");
            }
        }
    }
}
