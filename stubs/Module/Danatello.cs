// Stand-in for a model module, the compiled MATLAB algorithm of one model (a plain stand-in that
// computes). It is built as FILTER.dll for a model folder Units/FILTER. The sweep's frequencies
// come from the model's standard file beside the module (FILTER-<channel>.s2p or FILTER-CH.s2p).
using System;
using System.IO;
using System.Linq;
using ChahoFW;
using MathWorks.MATLAB.NET.Arrays;

namespace FILTER
{
    public class Danatello
    {
        private static readonly string[] Names = { "S11", "S12", "S21", "S22" };
        private MWStructArray _Standard;
        private double[] _Axis;

        /// <summary>
        /// [true] when sdata holds TS11-TS22 and S11-S22, keeping TS as the standard; else [false].
        /// </summary>
        public MWArray[] DonatelloWake(int numArgsOut, MWArray channel, MWArray sdata)
        {
            var data = sdata as MWStructArray;
            var folder = Path.GetDirectoryName(typeof(Danatello).Assembly.Location);
            var model = typeof(Danatello).Namespace;
            var file = Path.Combine(folder, $"{model}-{((MWStringArray)channel)[1, 1]}.s2p");
            TraceCollection standard = null;
            var woken = data != null && Names.All(x => data[x] != null && data["T" + x] != null)
                && TraceCollection.LoadFromTouchStone(File.Exists(file) ? file : Path.Combine(folder, $"{model}-CH.s2p"), out standard);
            if (woken)
            {
                _Standard = data;
                _Axis = standard.AxisX;
            }
            return new MWArray[] { new MWLogicalArray(woken) };
        }

        /// <summary>
        /// [Frq, Cp, Rej, Ct against the standard; the measured S11-S22]: Frq the shift in MHz of
        /// the S11 minimum, Cp the change of peak S21 dB, Rej the change of S21 dB at the top of
        /// the sweep, Ct the mean change of S11 dB.
        /// </summary>
        public MWArray[] DonatelloUnit(int numArgsOut, MWArray sdata)
        {
            var data = (MWStructArray)sdata;
            double[] s11 = _DB(data["S11"]), t11 = _DB(_Standard["TS11"]), s21 = _DB(data["S21"]), t21 = _DB(_Standard["TS21"]);
            var frq = (_Axis[Array.IndexOf(s11, s11.Min())] - _Axis[Array.IndexOf(t11, t11.Min())]) / 1e6;
            var values = new MWStructArray(
                new MWCharArray("Frq"), _Column(frq),
                new MWCharArray("Cp"), _Column(s21.Max() - t21.Max()),
                new MWCharArray("Rej"), _Column(s21.Last() - t21.Last()),
                new MWCharArray("Ct"), _Column(s11.Zip(t11, (a, b) => a - b).Average()));
            return new MWArray[] { values, _Traces(data, "") };
        }

        /// <summary>
        /// [true, TS11-TS22 taken from the measured traces].
        /// </summary>
        public MWArray[] DonatelloPondering(int numArgsOut, MWArray sdata)
        {
            return new MWArray[] { new MWLogicalArray(true), _Traces((MWStructArray)sdata, "T") };
        }

        public MWArray[] DonatelloDeepPondering(int numArgsOut, MWArray sdata, MWArray screws)
        {
            return DonatelloPondering(numArgsOut, sdata);
        }

        private static MWStructArray _Traces(MWStructArray data, string prefix)
        {
            return new MWStructArray(Names.SelectMany(x => new[] { new MWCharArray(prefix + x), data[x] }).ToArray());
        }

        private static MWArray _Column(double value)
        {
            return new MWNumericArray(1, 1, new[] { value }, null);
        }

        private static double[] _DB(MWArray trace)
        {
            var re = ((double[,])((MWNumericArray)trace).ToArray(MWArrayComponent.Real)).Cast<double>();
            var im = ((double[,])((MWNumericArray)trace).ToArray(MWArrayComponent.Imaginary)).Cast<double>();
            return re.Zip(im, (a, b) => 10 * Math.Log10(a * a + b * b)).ToArray();
        }
    }
}
