// Stand-in for ChahoFW's trace types (the station framework, not served by any registry):
// S-parameter traces, their collections and a Touchstone 1.0 two-port reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace ChahoFW
{
    public enum SParameterEnum
    {
        S11 = 1,
        S12 = 2,
        S21 = 3,
        S22 = 4,
        S1P1,
        S1P2,
        S2P1,
        S2P2,
    }

    public enum SParameterFormatEnum
    {
        LogMag,
    }

    /// <summary>
    /// One measured S-parameter over a frequency axis in Hz.
    /// </summary>
    public class Trace
    {
        public int MeasID { get; set; }
        public SParameterEnum Param { get; set; }
        public DateTime Time { get; set; }
        public double[] AxisX { get; private set; } = new double[0];
        public Complex[] Data { get; private set; } = new Complex[0];
        public double[] Real => Data.Select(x => x.Real).ToArray();
        public double[] Imag => Data.Select(x => x.Imaginary).ToArray();
        public double[] DB => Data.Select(x => 20 * Math.Log10(x.Magnitude)).ToArray();
        public long Points => Data.LongLength;

        /// <summary>
        /// Takes the values interleaved as real, imaginary, real, imaginary and so on.
        /// </summary>
        public void SetSData(double[] axis, double[] values)
        {
            SetSData(axis, Enumerable.Range(0, values.Length / 2).Select(i => new Complex(values[2 * i], values[2 * i + 1])).ToArray());
        }

        public void SetSData(double[] axis, Complex[] data)
        {
            AxisX = axis;
            Data = data;
        }

        internal Trace Copy()
        {
            var copy = (Trace)MemberwiseClone();
            copy.AxisX = (double[])AxisX?.Clone();
            copy.Data = (Complex[])Data.Clone();
            return copy;
        }
    }

    public class TraceCollection
    {
        public TraceCollection()
        {
        }

        /// <summary>
        /// Copies the traces of the other collection.
        /// </summary>
        public TraceCollection(TraceCollection other)
        {
            Time = other.Time;
            Traces.AddRange(other.Traces.Select(x => x.Copy()));
        }

        public List<Trace> Traces { get; } = new List<Trace>();
        public DateTime Time { get; set; }
        public double[] AxisX => Traces.FirstOrDefault()?.AxisX;
        public long Points => Traces.FirstOrDefault()?.Points ?? 0;

        public Trace GetTrace(SParameterEnum param)
        {
            return Traces.FirstOrDefault(x => x.Param == param);
        }

        /// <summary>
        /// Reads a Touchstone 1.0 two-port file (columns S11 S21 S12 S22); false when the file is
        /// missing or unreadable.
        /// </summary>
        public static bool LoadFromTouchStone(string path, out TraceCollection traces)
        {
            traces = null;
            try
            {
                double unit = 1e9;
                string format = "MA";
                var numbers = new List<double>();
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Split('!')[0].Trim();
                    if (line.StartsWith("#"))
                    {
                        foreach (var word in line.Substring(1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToUpperInvariant()))
                        {
                            switch (word)
                            {
                                case "HZ": unit = 1; break;
                                case "KHZ": unit = 1e3; break;
                                case "MHZ": unit = 1e6; break;
                                case "GHZ": unit = 1e9; break;
                                case "RI":
                                case "MA":
                                case "DB": format = word; break;
                            }
                        }
                    }
                    else if (line.Length > 0)
                    {
                        numbers.AddRange(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)));
                    }
                }
                if (numbers.Count == 0 || numbers.Count % 9 != 0)
                {
                    return false;
                }

                int points = numbers.Count / 9;
                var axis = Enumerable.Range(0, points).Select(i => numbers[9 * i] * unit).ToArray();
                var result = new TraceCollection() { Time = File.GetLastWriteTime(path) };
                var columns = new[] { SParameterEnum.S11, SParameterEnum.S21, SParameterEnum.S12, SParameterEnum.S22 };
                for (int c = 0; c < columns.Length; c++)
                {
                    var data = Enumerable.Range(0, points).Select(i => _ToComplex(numbers[9 * i + 1 + 2 * c], numbers[9 * i + 2 + 2 * c], format)).ToArray();
                    var trace = new Trace() { MeasID = c + 1, Param = columns[c], Time = result.Time };
                    trace.SetSData(axis, data);
                    result.Traces.Add(trace);
                }
                traces = result;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to read touchstone file=[{path}]", e);
                return false;
            }
        }

        private static Complex _ToComplex(double a, double b, string format)
        {
            switch (format)
            {
                case "RI": return new Complex(a, b);
                case "DB": return Complex.FromPolarCoordinates(Math.Pow(10, a / 20), b * Math.PI / 180);
                default: return Complex.FromPolarCoordinates(a, b * Math.PI / 180);
            }
        }
    }
}
