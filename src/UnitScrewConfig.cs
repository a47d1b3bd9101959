/*
 * Describes one tuning screw as read from a workbook row: position, tune alias, outer and middle
 * ranges, recal flag and type. LoadFromWorksheet parses a whole sheet. Clone gives an independent
 * copy, since every field is a value or a string.
 */
using ChahoFW;
using ChahoFW.Client;
using OfficeOpenXml;
using System;
using System.Collections.Generic;

namespace CALRAZO
{
    public class UnitScrewConfig : ICloneable
    {
        public string ScrewID { get; set; }
        public string ChannelID { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string TuneAlias { get; set; }
        /// <summary>
        /// Min and Max bound the full range, and MinT and MaxT bound the middle band that
        /// ScrewModel maps onto its scale.
        /// </summary>
        public double Min { get; set; }
        public double Max { get; set; }

        public double MinT { get; set; }
        public double MaxT { get; set; }

        /// <summary>
        /// UnitManager's Screws loader never sets this, so it stays false on screws loaded there.
        /// </summary>
        public bool DefaultRecal { get; set; }

        public ScrewType ScrewType { get; set; }

        /// <summary>
        /// A shallow copy is enough because no field refers to a shared mutable object.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }


        /// <summary>
        /// Like the Screws loader in UnitManager, but also reads a recal column and derives
        /// ScrewType. Any exception, including a null sheet, gives false with unitScrews null.
        /// </summary>
        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<UnitScrewConfig> unitScrews)
        {
            // Set first so that every failure path returns null.
            unitScrews = null;
            try
            {

                List<UnitScrewConfig> screwList = new List<UnitScrewConfig>();
                int rowStart = sheet.Dimension.Start.Row;
                int rowEnd = sheet.Dimension.End.Row;
                int colStart = sheet.Dimension.Start.Column;

                for (int i = rowStart + 1; i <= rowEnd; i++)
                {
                    UnitScrewConfig screw = new UnitScrewConfig();
                    screw.ScrewID = sheet.GetValue<string>(i, colStart);
                    screw.ChannelID = sheet.GetValue<string>(i, colStart + 1);
                    screw.X = sheet.GetValue<double>(i, colStart + 2);
                    screw.Y = sheet.GetValue<double>(i, colStart + 3);
                    screw.Z = sheet.GetValue<double>(i, colStart + 4);
                    screw.TuneAlias = sheet.GetValue<string>(i, colStart + 5);
                    screw.Min = sheet.GetValue<double>(i, colStart + 6);
                    screw.Max = sheet.GetValue<double>(i, colStart + 7);
                    screw.MinT = sheet.GetValue<double>(i, colStart + 8);
                    screw.MaxT = sheet.GetValue<double>(i, colStart + 9);
                    // Only FALSE, NO or 0, in any case, turn recal off; a blank cell or any other
                    // text leaves it on.
                    var recal = sheet.GetValue<string>(i, colStart + 10)?.ToUpper();
                    if (recal == "FALSE" || recal == "NO" || recal == "0")
                    {
                        screw.DefaultRecal = false;
                    }
                    else
                    {
                        screw.DefaultRecal = true;
                    }


                    // The type comes from the alias prefix, checked case-sensitively in the order
                    // FQ, CP, RJ, CT, so fq1 is UNKNOWN. A null alias makes StartsWith throw,
                    // which fails the whole sheet.
                    if (screw.TuneAlias.StartsWith("FQ"))
                    {
                        screw.ScrewType = ScrewType.FQ;
                    }
                    else if (screw.TuneAlias.StartsWith("CP"))
                    {
                        screw.ScrewType = ScrewType.CP;
                    }
                    else if (screw.TuneAlias.StartsWith("RJ"))
                    {
                        screw.ScrewType = ScrewType.RJ;
                    }
                    else if (screw.TuneAlias.StartsWith("CT"))
                    {
                        screw.ScrewType = ScrewType.CT;
                    }
                    else
                    {
                        screw.ScrewType = ScrewType.UNKNOWN;
                    }
                    screwList.Add(screw);
                }
                Logger.Info($"Loaded config sheet in unit config file");
                unitScrews = screwList;
                return true;

            }
            catch (Exception e)
            {
                Logger.Error($"Failed to config sheet in unit config file", e);
                return false;
            }
        }


    }
}
