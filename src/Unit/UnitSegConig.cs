using ChahoFW;
using OfficeOpenXml;
using System;
using System.Collections.Generic;

namespace CALRAZO.Unit
{
    /// <summary>
    /// One VCH sweep segment read from a row of the Segments sheet. Start and Stop are stored in Hz.
    /// </summary>
    public class UnitSegConig
    {
        public string ChannelID { get; set; }
        public double Start { get; set; }
        public double Stop { get; set; }
        public int Points { get; set; }
        public double Step { get; set; }
        public double IFBW { get; set; }
        public double Power { get; set; }
        public double Decifactor { get; set; }
        public double Smooth { get; set; }
        public double Noise { get; set; }

        /// <summary>
        /// Columns: Channel | Start MHz | Stop MHz | Points | IFBW kHz | Power | Decifactor | Smooth |
        /// Noise, after a header row. A blank Channel is shared by all channels. An absent sheet is
        /// logged but still returns true with an empty list.
        /// </summary>
        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<UnitSegConig> segments)
        {
            if (sheet == null)
            {
                Logger.Error("Can't load Segment config from empty sheet");
                segments = new List<UnitSegConig>();
                return true;
            }
            try
            {
                List<UnitSegConig> configList = new List<UnitSegConig>();
                int rowStart = sheet.Dimension.Start.Row;
                int rowEnd = sheet.Dimension.End.Row;
                int colStart = sheet.Dimension.Start.Column;
                for (int i = rowStart + 1; i <= rowEnd; i++)
                {
                    string id = sheet.GetValue<string>(i, colStart);
                    double start = sheet.GetValue<double>(i, colStart + 1);
                    double stop = sheet.GetValue<double>(i, colStart + 2);
                    int point = sheet.GetValue<int>(i, colStart + 3);
                    // Rows with a zero or blank start, stop or point count are skipped as empty.
                    if (start != 0 && stop != 0 && point != 0)
                    {
                        var segment = new UnitSegConig();
                        segment.ChannelID = id;
                        segment.Start = start * 1e6;
                        segment.Stop = stop * 1e6;
                        segment.Points = point;
                        segment.Step = (segment.Stop - segment.Start) / (point - 1);
                        segment.IFBW = sheet.GetValue<double>(i, colStart + 4) * 1000;
                        segment.Power = sheet.GetValue<double>(i, colStart + 5);
                        segment.Decifactor = sheet.GetValue<double>(i, colStart + 6);
                        segment.Smooth = sheet.GetValue<double>(i, colStart + 7);
                        segment.Noise = sheet.GetValue<double>(i, colStart + 8);
                        configList.Add(segment);
                    }
                }
                segments = configList;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to load UnitSegConig from sheet=[{sheet.Name}]", e);
                segments = null;
                return false;
            }
        }
    }
}
