using System;
using System.IO;
using System.Linq;
using System.Numerics;
using ChahoFW;
using Xunit;
using static CALRAZO.Tests.Files;

namespace CALRAZO.Tests
{
    [Collection("Station")]
    public class CalculatorTests
    {
        private readonly string _Units = NewFolder();

        /// <summary>
        /// VCH model V1: two shared segments 1000-1400 MHz (5 points) and 1500-2000 MHz (6 points),
        /// channel CH1 1000-2000 MHz at 21 points.
        /// </summary>
        private ICalculator _VchModel()
        {
            Workbook(Path.Combine(_Units, "V1", "V1vch.xlsx"),
                ("Segments", new[] { Row("Channel", "Start", "Stop", "Points", "IFBW", "Power", "Decifactor", "Smooth", "Noise"),
                    Row(null, 1000, 1400, 5, 30, 0, 1, 3, -80), Row(null, 1500, 2000, 6, 30, 0, 2, 3, -80) }),
                ("Channels", new[] { Row("VNA", "Channel", "Start", "Stop", "Points"), Row(1, "CH1", 1000, 2000, 21) }),
                ("Limits", new[] { Row("Channel", "Param", "Type", "StartX", "StopX", "StartY", "StopY"), Row(null, "S21", "UPPER", 1000, 2000, 0, 0) }),
                ("Markers", new[] { Row("Channel", "Param", "X", "Min", "Max"), Row("CH1", "S21", 1450, -5, -4) }),
                ("Statistics", new[] { Row("Channel", "Param", "StartX", "StopX"), Row(null, "S21", 1000, 1400) }));
            var calculator = Calculator.NewCalculator("File", _Units);
            calculator.Init();
            return calculator;
        }

        private static TraceCollection _Traces(double[] hz, Func<double, double> db)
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

        [Fact]
        public void VchModelInterpolatesTracesOntoTheChannelAxis()
        {
            var calculator = _VchModel();
            Assert.True(calculator.LoadModel("V1"));
            Assert.Equal(UnitMode.VCH, calculator.CurrentMode);
            Assert.True(calculator.LoadChannel("CH1"));
            var hz = new[] { 1000, 1100, 1200, 1300, 1400, 1500, 1600, 1700, 1800, 1900, 2000.0 }.Select(x => x * 1e6).ToArray();

            Assert.True(calculator.Cal(_Traces(hz, f => -(f - 1e9) / 1e8), out TraceCollection result, new double[] { 0, 0 }));

            var s21 = result.GetTrace(SParameterEnum.S21);
            Assert.Equal(21, s21.Points);
            Assert.Equal(1450e6, s21.AxisX[9], 3);
            Assert.Equal(-4.5, s21.DB[9], 6);
            Assert.False(calculator.Cal(_Traces(hz.Take(10).ToArray(), f => -1), out result, new double[] { 0, 0 }));
        }
    }
}
