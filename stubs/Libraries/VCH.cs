// Stand-ins for the compiled MATLAB algorithms VCH and VCHCalculator (not served by any registry):
// plain versions that compute. VCH interpolates segment sweeps onto a channel axis;
// VCHCalculator gives statistics of a trace; TraceHelper applies a calibration.
using System;
using System.Linq;
using ChahoFW;
using ChahoFW.Common;
using MathWorks.MATLAB.NET.Arrays;

namespace VCH
{
    public class VCHClass
    {
        private int[] _Points;
        private double[] _Start;
        private double[] _Step;
        private double[] _Smooth;
        private double[] _Noise;
        private double[] _Axis;

        /// <summary>
        /// Keeps the segments and the channel axis cfg [start, step, stop]; 1 when the segment
        /// arrays hold segNum entries and cfg gives at least 2 points, else 0.
        /// </summary>
        public MWArray VCHBuild(MWArray segNum, MWArray segPoints, MWArray segStart, MWArray segStep, MWArray segStop, MWArray segDeciFactor,
            MWArray cfg, MWArray smooth, MWArray noise, MWArray other)
        {
            int count = ((MWNumericArray)segNum).ToScalarInteger();
            var points = _Values(segPoints).Select(x => (int)x).ToArray();
            var axis = _Values(cfg);
            var segments = new[] { _Values(segStart), _Values(segStep), _Values(segStop), _Values(smooth), _Values(noise) };
            if (points.Length != count || segments.Any(x => x.Length != count) || axis.Length < 3 || !(axis[1] > 0) || axis[2] - axis[0] < axis[1])
            {
                return new MWNumericArray(0);
            }
            _Points = points;
            _Start = segments[0];
            _Step = segments[1];
            _Smooth = segments[3];
            _Noise = segments[4];
            int size = (int)Math.Round((axis[2] - axis[0]) / axis[1]) + 1;
            _Axis = Enumerable.Range(0, size).Select(i => i == size - 1 ? axis[2] : axis[0] + i * axis[1]).ToArray();
            return new MWNumericArray(1);
        }

        /// <summary>
        /// S[N, 8] holds the real parts of S11 S12 S21 S22, then their imaginary parts; flags are
        /// [smooth, noise]. Outputs 0-3 are 1xM dB on the channel axis, output 4 is 1, or 0 when N
        /// is not the segments' total points.
        /// </summary>
        public MWArray[] VCHInterpolate(int numArgsOut, MWArray S, MWArray flags)
        {
            var s = (double[,])S.ToArray();
            var flag = _Values(flags);
            int total = _Points?.Sum() ?? -1;
            if (s.GetLength(0) != total)
            {
                return Enumerable.Range(0, 4).Select(i => (MWArray)new MWNumericArray(new double[0])).Concat(new[] { new MWNumericArray(0) }).ToArray();
            }

            var segment = Enumerable.Range(0, _Points.Length).SelectMany(k => Enumerable.Repeat(k, _Points[k])).ToArray();
            var freq = Enumerable.Range(0, _Points.Length).SelectMany(k => Enumerable.Range(0, _Points[k]).Select(i => _Start[k] + i * _Step[k])).ToArray();
            var outputs = new MWArray[5];
            for (int p = 0; p < 4; p++)
            {
                var db = Enumerable.Range(0, total).Select(j => 10 * Math.Log10(s[j, p] * s[j, p] + s[j, p + 4] * s[j, p + 4])).ToArray();
                if (flag.Length > 0 && flag[0] != 0)
                {
                    db = db.Select((x, j) => _Average(db, segment, j, Math.Max(1, (int)_Smooth[segment[j]]))).ToArray();
                }
                if (flag.Length > 1 && flag[1] != 0)
                {
                    db = db.Select((x, j) => Math.Max(x, _Noise[segment[j]])).ToArray();
                }
                outputs[p] = new MWNumericArray(_Axis.Select(x => _Interpolate(freq, db, x)).ToArray());
            }
            outputs[4] = new MWNumericArray(1);
            return outputs;
        }

        /// <summary>
        /// The mean over a window of that many points centred on j, inside j's segment.
        /// </summary>
        private static double _Average(double[] values, int[] segment, int j, int window)
        {
            var inside = Enumerable.Range(j - window / 2, window).Where(i => i >= 0 && i < values.Length && segment[i] == segment[j]);
            return inside.Average(i => values[i]);
        }

        private static double _Interpolate(double[] x, double[] y, double at)
        {
            if (at <= x[0])
            {
                return y[0];
            }
            for (int i = 1; i < x.Length; i++)
            {
                if (at <= x[i])
                {
                    return x[i] == x[i - 1] ? y[i] : y[i - 1] + (y[i] - y[i - 1]) * (at - x[i - 1]) / (x[i] - x[i - 1]);
                }
            }
            return y[y.Length - 1];
        }

        internal static double[] _Values(MWArray array)
        {
            return ((double[,])array.ToArray()).Cast<double>().ToArray();
        }
    }
}

namespace VCHCalculator
{
    public class VCHCalculator
    {
        private double[] _F;

        /// <summary>
        /// Keeps the frequency axis F; logical true when it ascends over 2 or more points.
        /// </summary>
        public MWArray CalInit(MWArray F)
        {
            var axis = VCH.VCHClass._Values(F);
            var valid = axis.Length >= 2 && axis.Zip(axis.Skip(1), (a, b) => a < b).All(x => x);
            _F = valid ? axis : null;
            return new MWLogicalArray(valid);
        }

        /// <summary>
        /// S is 1xK complex on the kept axis. Gives [found, 1x3 {peak-to-peak, mean, standard
        /// deviation}] of 20*log10|S| at the points of F within startX..stopX.
        /// </summary>
        public MWArray[] CalCompute(int numArgsOut, MWArray S, MWArray startX, MWArray stopX)
        {
            var re = (double[,])((MWNumericArray)S).ToArray(MWArrayComponent.Real);
            var im = (double[,])((MWNumericArray)S).ToArray(MWArrayComponent.Imaginary);
            double start = (double)(MWNumericArray)startX, stop = (double)(MWNumericArray)stopX;
            var db = _F == null || re.Length != _F.Length ? new double[0] : Enumerable.Range(0, _F.Length)
                .Where(i => start <= _F[i] && _F[i] <= stop)
                .Select(i => 10 * Math.Log10(re[0, i] * re[0, i] + im[0, i] * im[0, i])).ToArray();
            if (db.Length == 0)
            {
                return new MWArray[] { new MWLogicalArray(false), new MWNumericArray(new double[3]) };
            }
            var mean = db.Average();
            var dev = db.Length > 1 ? Math.Sqrt(db.Sum(x => (x - mean) * (x - mean)) / (db.Length - 1)) : 0;
            return new MWArray[] { new MWLogicalArray(true), new MWNumericArray(new[] { db.Max() - db.Min(), mean, dev }) };
        }
    }
}

namespace VCHCalculator.ToolBox
{
    public static class TraceHelper
    {
        /// <summary>
        /// Copies of the traces. When mode names ports (T12 for ports 1 and 2), each point of a
        /// trace Sij with both ports among them is divided by the same point of uk's trace.
        /// </summary>
        public static TraceCollection CalculteData(TraceCollection traces, TraceCollection uk, DateCalMode mode)
        {
            var result = new TraceCollection(traces);
            if (mode == DateCalMode.NORMAL || uk == null)
            {
                return result;
            }
            var ports = mode.ToString().Skip(1).Select(x => x - '0').ToArray();
            foreach (var trace in result.Traces)
            {
                var sij = trace.Param.ToString().Where(char.IsDigit).Select(x => x - '0').ToArray();
                var cal = uk.GetTrace(trace.Param);
                if (cal != null && sij.All(ports.Contains))
                {
                    trace.SetSData(trace.AxisX, trace.Data.Select((x, i) => i < cal.Data.Length ? x / cal.Data[i] : x).ToArray());
                }
            }
            return result;
        }
    }
}
