/*
 * Describes one measurement channel of a unit: VNA channel, sweep range, points, power, IF
 * bandwidth, recal kind and calibrated ports. LoadFromWorksheet builds these from a sheet whose
 * first row is a header, converting sheet units to Hz and filling defaults when optional columns
 * are absent.
 */
using ChahoFW;
using ChahoFW.Common;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALRAZO
{
    /// <summary>
    /// One channel of a unit, read from a row of the Channels sheet. Start and Stop are stored in Hz.
    /// </summary>
    public class UnitChannelConfig : ICloneable
    {
        /// <summary>
        /// Default 1; the loader overwrites it from the first column.
        /// </summary>
        public int VNAChannelID { get; set; } = 1;
        public string ChannelID { get; set; }
        public double Start { get; set; }
        public double Stop { get; set; }
        public int Points { get; set; }
        public double Power { get; set; }
        public double IFBW { get; set; }
        public ReCalType ReCalType { get; set; }
        public DateCalMode CalMode { get; set; }
        /// <summary>
        /// Filled only when UnitConfig.Init builds channels; LoadFromWorksheet leaves it empty.
        /// </summary>
        public List<UnitScrewConfig> Screws { get; set; } = new List<UnitScrewConfig>();

        /// <summary>
        /// A single shared array of the four two-port S-parameters.
        /// </summary>
        public static SParameterEnum[] Params { get; } = { SParameterEnum.S1P1, SParameterEnum.S1P2, SParameterEnum.S2P1, SParameterEnum.S2P2 };
        /// <summary>
        /// Shallow: the copy shares the Screws list with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Returns true with an empty list for a null sheet, and true with the parsed rows on
        /// success. If any read throws, it returns false with lines set to null.
        /// </summary>
        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<UnitChannelConfig> lines)
        {
            if (sheet == null)
            {
                Logger.Error("Can't load Segment config from empty sheet");
                lines = new List<UnitChannelConfig>();
                return true;
            }
            try
            {
                List<UnitChannelConfig> configList = new List<UnitChannelConfig>();
                int rowStart = sheet.Dimension.Start.Row;
                int rowEnd = sheet.Dimension.End.Row;
                int colStart = sheet.Dimension.Start.Column;
                int colEnd = sheet.Dimension.End.Column;
                // Row one is the header. The optional Power, IFBW and ReCal columns are read only
                // if their header text starts with the expected word, in any case. A blank or
                // absent header cell leaves that column unread.
                bool vnaPower = sheet.GetValue<string>(rowStart, colStart + 5)?.ToUpper().StartsWith("POWER") == true;
                bool vnaIfbw = sheet.GetValue<string>(rowStart, colStart + 6)?.ToUpper().StartsWith("IFBW") == true;
                bool vnaRe = sheet.GetValue<string>(rowStart, colStart + 7)?.ToUpper().StartsWith("RECAL") == true;
                for (int i = rowStart + 1; i <= rowEnd; i++)
                {
                    List<int> calPorts = new List<int>();
                    // Fixed column order from the first used column: VNA channel, channel id,
                    // start and stop in MHz, point count, then the optional Power, IFBW in kHz and
                    // ReCal columns. Column colStart+8 is not read.
                    int vna = sheet.GetValue<int>(i, colStart);
                    string id = sheet.GetValue<string>(i, colStart + 1);
                    double start = sheet.GetValue<double>(i, colStart + 2);
                    double stop = sheet.GetValue<double>(i, colStart + 3);
                    int point = sheet.GetValue<int>(i, colStart + 4);
                    // A row whose start, stop or point count reads as zero is skipped.
                    if (start != 0 && stop != 0 && point != 0)
                    {
                        // Used when the optional column is absent: power 10 and IFBW 30000 Hz.
                        double power = 10;
                        double ifbw = 30000;
                        ReCalType reCal = ReCalType.Normal;
                        if (vnaPower)
                        {
                            power = sheet.GetValue<double>(i, colStart + 5);
                        }
                        if (vnaIfbw)
                        {
                            // The sheet value is in kHz: 70 becomes 70000.
                            ifbw = sheet.GetValue<double>(i, colStart + 6) * 1000;
                        }

                        if (vnaRe)
                        {
                            // Only ANY or ANYRECAL, in any case, select AnyReCal; a blank cell or
                            // any other text stays Normal.
                            var re = sheet.GetValue<string>(i, colStart + 7)?.ToUpper();
                            if (re == "ANY" || re == "ANYRECAL")
                            {
                                reCal = ReCalType.AnyReCal;
                            }
                        }


                        // Columns colStart+9 to +12 flag ports 1 to 4 with "CAL". Each channel's
                        // CalMode covers the ports flagged on its own row.
                        for (int portIndex = 0; portIndex < 4; portIndex++)
                        {
                            int colIndex = portIndex + colStart + 9;
                            if (colIndex > colEnd)
                            {
                                break;
                            }
                            var flag = sheet.GetValue<string>(i, colIndex);
                            if (!string.IsNullOrEmpty(flag) && flag.ToUpper() == "CAL")
                            {
                                if (!calPorts.Contains(portIndex + 1))
                                {
                                    calPorts.Add(portIndex + 1);
                                }
                            }
                        }


                        var channel = new UnitChannelConfig();
                        channel.VNAChannelID = vna;
                        channel.ChannelID = id;
                        // MHz to Hz: 800 becomes 8e8.
                        channel.Start = start * 1e6;
                        channel.Stop = stop * 1e6;
                        channel.Points = point;
                        channel.Power = power;
                        channel.IFBW = ifbw;
                        channel.ReCalType = reCal;
                        // The flagged ports, sorted and joined behind a T, name the DateCalMode
                        // member: ports 3 and 1 give T13. A name with no matching member, or no
                        // flagged port at all, leaves CalMode at its default.
                        if (calPorts.Any())
                        {
                            DateCalMode cal;
                            if (Enum.TryParse("T" + string.Join("", calPorts.OrderBy(x => x)), out cal))
                            {
                                channel.CalMode = cal;
                            }
                        }

                        configList.Add(channel);

                    }
                }
                lines = configList;
                return true;

            }
            catch (Exception e)
            {
                Logger.Error($"Failed to load UnitSegConig from sheet=[{sheet.Name}]", e);
                lines = null;
                return false;
            }
        }
    }
}
