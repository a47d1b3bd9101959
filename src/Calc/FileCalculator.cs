/*
 * Reads model configuration from a folder tree rooted at ConnectString, where each subfolder is
 * one model. _ListModels scans those subfolders and records each qualifying model's mode in
 * _Modes. _LoadState reads the model's Excel workbook and fills the model-wide arrays: screws,
 * channels, limits, markers, segments and statistics. It prefers the Calrazo workbook and falls
 * back to the VCH one. _LoadChannel then narrows the limits, markers and statistics from those
 * arrays to one channel. It returns false while Model is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChahoFW;
using System.IO;
using System.Windows;
using CLibBase;
using VCHCalculator.ToolBox;
using Coord = ChahoFW.Coord2D;
using ChahoFW.Client.Chart;
using ChahoFW.Client;
using OfficeOpenXml;

namespace CALRAZO.Calc
{ 
    class FileCalculator : FileBasedCalculator
    {
        internal FileCalculator() : base() { }

        /// <summary>
        /// 读取目录下的模型标识
        /// </summary>
        /// <param name="model">模型的标识</param>
        /// <returns>是否成功</returns>
        protected internal override bool _LoadModel(string model)
        {
            // Only records the identifier and checks no folder or file, so any string, including
            // null, is accepted and true is returned.
            Model = model;

            return true;
        }

        /// <summary>
        /// 读取目录下的通道标识
        /// </summary>
        /// <param name="channel">通道的标识</param>
        /// <returns>是否成功</returns>
        protected override bool _LoadChannel(string channel)
        {
            // No state changes in this case, so IsLoaded, Channel and CurrentChannel keep their
            // earlier values.
            if (string.IsNullOrWhiteSpace(Model)) return false;
            // This is null when the channel is not listed or Channels was never loaded. The marker
            // and limit filters below then keep only the shared entries.
            var cchannel = Channels?.FirstOrDefault(x => x.ChannelID == channel);

            // When Statisticses is null, CurrentChannelStatisticses is left as it was; _LoadState
            // resets it to null.
            if (Statisticses != null)
            {
                var stats = new List<ChahoFW.Common.StatisticsConfig>();
                foreach (var stat in Statisticses)
                {
                    // Entries with no channel are shared, and an entry for this channel replaces a
                    // shared one with the same Param. Example: shared {Q} then {Q, A} gives only
                    // the A entry for channel A. In the reverse order, the shared {Q} is skipped.
                    // Between two channel entries the first wins, and between two shared ones the
                    // last wins.
                    if (string.IsNullOrEmpty(stat.Channel) || stat.Channel == channel)
                    {
                        var old = stats.FirstOrDefault(x => x.Param == stat.Param);

                        if (old == null)
                        {
                            stats.Add(stat);
                        }
                        else if (string.IsNullOrEmpty(old.Channel))
                        {
                            // Removing and re-adding moves the replacing entry to the end of the
                            // list.
                            stats.Remove(old);

                            stats.Add(stat);
                        }
                    }
                }

                CurrentChannelStatisticses = stats.ToArray();
            }

            // Filtering always starts from the full _Markers and _Limits arrays, so repeated
            // channel switches do not compound earlier filters.
            Markers = _Markers?.Where(x => x.Channel == cchannel?.ChannelID || string.IsNullOrEmpty(x.Channel)).ToArray();

            Limits = _Limits?.Where(x => x.Channel == cchannel?.ChannelID || string.IsNullOrEmpty(x.Channel)).ToArray();

            CurrentChannel = cchannel;

            // Channel keeps the requested string even when it matched no configured channel and
            // CurrentChannel is null.
            Channel = channel;

            IsLoaded = true;

            return true;
        }

        /// <summary>
        /// 读取通道和标准件标识
        /// </summary>
        /// <param name="channel">通道标识</param>
        /// <param name="standard">标准件标识</param>
        /// <returns>是否成功</returns>
        protected override bool _LoadChannel(string channel, TraceCollection standard)
        {
            // This overload ignores both arguments, changes no state and returns true.
            return true;
        }

        /// <summary>
        /// 获取模型统计表中的模型标识
        /// 1、预装了至少一个模型
        /// </summary>
        /// <param name="models">模型标识</param>
        /// <returns>结果</returns>
        protected override bool _ListModels(out string[] models)
        {
            try
            {
                // ConnectString is used as the root directory whose immediate subfolders are
                // candidate models.
                DirectoryInfo dir = new DirectoryInfo(ConnectString);

                if (!dir.Exists)
                {
                    models = new string[] { };

                    return false;
                }

                var dirs = dir.EnumerateDirectories("*", SearchOption.TopDirectoryOnly);

                // Cleared only after the root is confirmed to exist, so a missing root returns
                // false and leaves the previous entries.
                _Modes.Clear();

                foreach (var item in dirs)
                {
                    // For a folder named M1, the code checks M1\M1.dll plus M1\M1state.xlsx first,
                    // then M1\M1vch.xlsx. A folder matching neither is skipped.
                    var dllFile = new FileInfo(Path.Combine(item.FullName, item.Name + ".dll"));
                    var xlsxFile = new FileInfo(Path.Combine(item.FullName, item.Name + "state.xlsx"));

                    // Calrazo mode requires both "<name>.dll" and "<name>state.xlsx". This check comes
                    // before the VCH check, so a folder that qualifies for both is listed as Calrazo.
                    if (dllFile.Exists && xlsxFile.Exists)
                    {
                        _Modes.Add(item.Name, UnitMode.Calrazo);

                        continue;
                    }

                    xlsxFile = new FileInfo(Path.Combine(item.FullName, item.Name + "vch.xlsx"));

                    if (xlsxFile.Exists)
                    {
                        _Modes.Add(item.Name, UnitMode.VCH);

                        continue;
                    }
                }

                // A true result with an empty array means the root exists but no subfolder
                // qualified.
                models = _Modes.Keys.ToArray();

                return true;
            }
            catch ( Exception ex )
            {
                // Any exception yields an empty list and false, and _Modes may then hold the
                // entries added before the error.
                models = new string[] { };

                return false;
            }
        }

        /// <summary>
        /// 读取螺钉表
        /// </summary>
        /// <param name="model">零件类型的标识</param>
        /// <returns>操作结果</returns>
        protected override bool _LoadState(string model)
        {
            // Locals start null so the finally block can publish whatever was read before a
            // failure. A loader that fails leaves its own result and every later one null.
            IEnumerable<LimitLineConfig> limits = null;

            IEnumerable<MarkerConfig> markers = null;

            IEnumerable<UnitScrewConfig> screws = null;

            IEnumerable<UnitChannelConfig> channels = null;

            IEnumerable<Unit.UnitSegConig> segments = null;

            IEnumerable<ChahoFW.Common.StatisticsConfig> stats = null;

            try
            {
                // Example path: <ConnectString>\M1\M1state.xlsx for model M1.
                var fi = new FileInfo(Path.Combine(ConnectString, model, model + "state.xlsx"));

                if (fi.Exists)
                {
                    // The file found decides the mode. Calrazo state is checked first, and VCH is used
                    // only when that file is absent.
                    CurrentMode = UnitMode.Calrazo;

                    using (var ep = new ExcelPackage(fi))
                    {
                        // Sheets are matched by exact name. Screws, Channels, Limits and Markers
                        // must each load, and a false from any loader returns false with
                        // CurrentMode already switched.
                        var sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Screws");

                        if (!UnitScrewConfig.LoadFromWorksheet(sheet, out screws))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Channels");

                        if (!UnitChannelConfig.LoadFromWorksheet(sheet, out channels))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Limits");

                        if (!LimitLineConfig.LoadFromWorksheet(sheet, out limits))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Markers");

                        if (!MarkerConfig.LoadFromWorksheet(sheet, out markers))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Statistics");

                        // Statistics is optional: an absent sheet leaves stats null, and only a
                        // present sheet that fails to load aborts.
                        if (sheet != null && !ChahoFW.Common.StatisticsConfig.LoadFromWorksheet(sheet, ref stats))
                        {
                            return false;
                        }
                    }

                    // Without channel rows, one channel is built for each distinct screw
                    // ChannelID, holding that channel's screws. Example: screws on A, A, B give
                    // channel A with 2 screws and B with 1.
                    if( channels == null || channels.Any() == false )
                    {
                        channels = screws.Select(x => x.ChannelID).Distinct().Select(x => new UnitChannelConfig()
                        {
                            ChannelID = x,
                            Screws = screws.Where(y => y.ChannelID == x).ToList()
                        }).ToArray();
                    }

                    return true;
                }

                fi = new FileInfo(Path.Combine(ConnectString, model, model + "vch.xlsx"));

                if (fi.Exists)
                {
                    // VCH workbooks provide Segments in place of Screws, so Screws and ScrewModels
                    // end up null and no fallback channel list is built.
                    CurrentMode = UnitMode.VCH;

                    using (var ep = new ExcelPackage(fi))
                    {
                        var sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Segments");

                        if (!Unit.UnitSegConig.LoadFromWorksheet(sheet, out segments))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Channels");

                        if (!UnitChannelConfig.LoadFromWorksheet(sheet, out channels))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Limits");

                        if (!LimitLineConfig.LoadFromWorksheet(sheet, out limits))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Markers");

                        if (!MarkerConfig.LoadFromWorksheet(sheet, out markers))
                        {
                            return false;
                        }

                        sheet = ep.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Statistics");

                        if (sheet != null && !ChahoFW.Common.StatisticsConfig.LoadFromWorksheet(sheet, ref stats))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                // With neither workbook present, CurrentMode is unchanged and the finally block
                // sets every array to null.
                return false;
            }
            catch( Exception ex)
            {
                // Exceptions, such as an unreadable workbook, are logged with the model name and
                // reported as false.
                Logger.Error("[ALG] Failed to load state of model=[" + model + "]", ex);
                return false;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, replacing all
                // model-level arrays from the locals.
                Screws = screws?.ToArray();

                ScrewModels = screws?.Select(x => new ScrewModel(x)).ToArray();

                _Limits = limits?.ToArray();

                _Markers = markers?.ToArray();

                // Limits and Markers start as the unfiltered arrays until _LoadChannel narrows
                // them from _Limits and _Markers.
                Limits = _Limits;

                Markers = _Markers;

                Channels = channels?.ToArray();

                Segs = segments?.ToArray();

                Statisticses = stats?.ToArray();

                // Per-channel selections are cleared, so a channel has to be loaded again after
                // each state load.
                CurrentChannelSegs = null;

                CurrentChannelStatisticses =  null;
            }
        }
    }
}
