// Stand-in for ChahoFW's sheet-based configurations (the station framework, not served by any
// registry): limit lines, markers and statistics ranges, read from workbook sheets, and the
// calibration modes.
using System;
using System.Collections.Generic;
using System.Linq;
using ChahoFW.Common;
using OfficeOpenXml;

namespace ChahoFW
{
    /// <summary>
    /// One limit line: Channel | Param | Type (UPPER or LOWER) | StartX | StopX | StartY dB | StopY dB.
    /// </summary>
    public class LimitLineConfig : ICloneable
    {
        public string Channel { get; set; }
        public SParameterEnum Param { get; set; }
        public string Type { get; set; }
        public double StartX { get; set; }
        public double StopX { get; set; }
        public double StartY { get; set; }
        public double StopY { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<LimitLineConfig> lines)
        {
            return SheetRows.Read(sheet, "Limit", (s, r, c) =>
            {
                var type = s.GetValue<string>(r, c + 2).Trim().ToUpperInvariant();
                if (type != "UPPER" && type != "LOWER")
                {
                    throw new FormatException($"Unknown limit type [{type}]");
                }
                return new LimitLineConfig()
                {
                    Channel = s.GetValue<string>(r, c),
                    Param = SheetRows.Param(s, r, c + 1),
                    Type = type,
                    StartX = s.GetValue<double>(r, c + 3) * 1e6,
                    StopX = s.GetValue<double>(r, c + 4) * 1e6,
                    StartY = s.GetValue<double>(r, c + 5),
                    StopY = s.GetValue<double>(r, c + 6),
                };
            }, out lines);
        }

        /// <summary>
        /// Inside StartX..StopX every point of the trace must lie on the passing side of the
        /// straight line between the two ends.
        /// </summary>
        public bool IsLimitLinePassed(TraceCollection traces)
        {
            var trace = traces?.GetTrace(Param);
            if (trace == null)
            {
                return false;
            }
            var x = trace.AxisX;
            var db = trace.DB;
            for (int i = 0; i < db.Length; i++)
            {
                if (x[i] < StartX || x[i] > StopX)
                {
                    continue;
                }
                var limit = StopX == StartX ? StartY : StartY + (StopY - StartY) * (x[i] - StartX) / (StopX - StartX);
                if (Type == "UPPER" ? db[i] > limit : db[i] < limit)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// One marker check: Channel | Param | X | Min dB | Max dB.
    /// </summary>
    public class MarkerConfig : ICloneable
    {
        public string Channel { get; set; }
        public SParameterEnum Param { get; set; }
        public double X { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<MarkerConfig> markers)
        {
            return SheetRows.Read(sheet, "Marker", (s, r, c) => new MarkerConfig()
            {
                Channel = s.GetValue<string>(r, c),
                Param = SheetRows.Param(s, r, c + 1),
                X = s.GetValue<double>(r, c + 2) * 1e6,
                Min = s.GetValue<double>(r, c + 3),
                Max = s.GetValue<double>(r, c + 4),
            }, out markers);
        }

        /// <summary>
        /// The trace's dB at X, linear between neighbouring points, must lie within Min..Max; no
        /// trace, or X off its axis, fails.
        /// </summary>
        public bool IsMarkerPassed(TraceCollection traces)
        {
            var trace = traces?.GetTrace(Param);
            if (trace == null)
            {
                return false;
            }
            var x = trace.AxisX;
            var db = trace.DB;
            for (int i = 0; i < db.Length; i++)
            {
                double? value = null;
                if (x[i] == X)
                {
                    value = db[i];
                }
                else if (i + 1 < db.Length && x[i] < X && X < x[i + 1])
                {
                    value = db[i] + (db[i + 1] - db[i]) * (X - x[i]) / (x[i + 1] - x[i]);
                }
                if (value.HasValue)
                {
                    return Min <= value && value <= Max;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Reads the rows after the header of a sheet, leaving blank rows out.
    /// </summary>
    internal static class SheetRows
    {
        internal static bool Read<T>(ExcelWorksheet sheet, string name, Func<ExcelWorksheet, int, int, T> read, out IEnumerable<T> rows)
        {
            var list = new List<T>();
            rows = list;
            if (sheet == null)
            {
                Logger.Error($"Can't load {name} config from empty sheet");
                return true;
            }
            try
            {
                var dim = sheet.Dimension;
                for (int r = (dim?.Start.Row ?? 0) + 1; dim != null && r <= dim.End.Row; r++)
                {
                    if (Enumerable.Range(dim.Start.Column, dim.Columns).Any(c => !string.IsNullOrWhiteSpace(sheet.GetValue<string>(r, c))))
                    {
                        list.Add(read(sheet, r, dim.Start.Column));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to load {name} config from sheet=[{sheet.Name}]", e);
                rows = null;
                return false;
            }
        }

        internal static SParameterEnum Param(ExcelWorksheet sheet, int row, int col)
        {
            return (SParameterEnum)Enum.Parse(typeof(SParameterEnum), sheet.GetValue<string>(row, col).Trim(), true);
        }
    }
}

namespace ChahoFW.Common
{
    /// <summary>
    /// Which ports a channel is calibrated on: NORMAL for none, else T and the ports.
    /// </summary>
    public enum DateCalMode
    {
        NORMAL = 0,
        T1, T2, T3, T4,
        T12, T13, T14, T23, T24, T34,
        T123, T124, T134, T234,
        T1234,
    }

    /// <summary>
    /// One statistics range: Channel | Param | StartX | StopX.
    /// </summary>
    public class StatisticsConfig
    {
        public string Channel { get; set; }
        public SParameterEnum Param { get; set; }
        public double StartX { get; set; }
        public double StopX { get; set; }

        public static bool LoadFromWorksheet(ExcelWorksheet sheet, ref IEnumerable<StatisticsConfig> rows)
        {
            var loaded = SheetRows.Read(sheet, "Statistics", (s, r, c) => new StatisticsConfig()
            {
                Channel = s.GetValue<string>(r, c),
                Param = SheetRows.Param(s, r, c + 1),
                StartX = s.GetValue<double>(r, c + 2) * 1e6,
                StopX = s.GetValue<double>(r, c + 3) * 1e6,
            }, out IEnumerable<StatisticsConfig> read);
            rows = read;
            return loaded;
        }
    }
}
