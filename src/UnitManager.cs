/*
 * Keeps the list of units found under the unit folder and loads each unit's workbook into its
 * UnitConfig. The folder is local, or remote when ConfigMgr.TeDef.UseRemote is set; remote access
 * is begun during the path lookup and ended after each scan or load. A scan publishes a new
 * Indexes array only when the set of units differs. It reuses existing UnitConfig objects by name,
 * so whatever they already loaded is kept. UpdateConfig then fills a chosen UnitConfig from the
 * Screws, Limit and Marker sheets, and skips the work when the file's MD5 matches the last
 * complete load.
 */
using ChahoFW;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALRAZO
{
    public class UnitManager : NotifyPropertyChangedObject
    {
        public UnitManager()
        {
        }


        /// <summary>
        /// Published copy of _IndexList for binding. It is reassigned only when a scan finds a
        /// change, or emptied when a scan throws.
        /// </summary>
        [ChahoProperty]
        public UnitConfig[] Indexes
        {
            get
            {
                return GetPropertyValue<UnitConfig[]>();
            }
            private set
            {
                SetPropertyValue(value);
            }
        }

        /// <summary>
        /// Performs one index scan; UpdateIndex does the same on demand.
        /// </summary>
        public void Init()
        {
            UpdateIndex();
        }

        public void Term()
        {
        }

        public void UpdateIndex()
        {
            _UpdateIndex();
        }

        public bool UpdateConfig(UnitConfig index)
        {
            // The remote access that the path lookup begins is ended whichever way the load ends.
            try
            {
                return _LoadConfig(index);
            }
            finally
            {
                _DisposeAccessIfNeeded();
            }
        }


        /// <summary>
        /// Without an index it returns the unit root folder; with one it returns the unit workbook,
        /// so Name A1 gives root\A1\A1.xlsx. In remote mode every call begins remote access, and
        /// both callers here end it through _DisposeAccessIfNeeded.
        /// </summary>
        private string _GetIndexPath(UnitConfig index = null)
        {
            string dirPath = IoC.UnitDirectory;

            if (IoC.ConfigMgr.TeDef.UseRemote)
            {
                IoC.BeginAccessRemoteFolder();
                dirPath = IoC.ConfigMgr.TeDef.RemotePath;
            }

            if (index == null)
            {
                return dirPath;
            }
            else
            {
                return Path.Combine(dirPath, index.Name, index.Name + ".xlsx");
            }
        }

        /// <summary>
        /// Ends remote access unconditionally, whether or not remote mode began it.
        /// </summary>
        private void _DisposeAccessIfNeeded()
        {
            IoC.EndAccessRemoteFolder();
        }

        private void _UpdateIndex()
        {
            var path = _GetIndexPath();
            // The root path is a folder: it is indexed whenever it exists.
            if (Directory.Exists(path)) { _LoadIndex(path); }
            _DisposeAccessIfNeeded();
        }

        /// <summary>
        /// A unit is a subfolder holding a workbook named after the folder; other subfolders are
        /// ignored.
        /// </summary>
        private void _LoadIndex(string path)
        {
            Logger.Info($"Will load Unit Index File from [{path}]");
            try
            {
                List<string> unitNames = new List<string>();
                DirectoryInfo d = new DirectoryInfo(path);
                foreach (var info in d.GetDirectories())
                {
                    if (File.Exists(Path.Combine(info.FullName, info.Name + ".xlsx")))
                    {
                        unitNames.Add(info.Name);
                    }
                }
                var newList = new List<UnitConfig>();
                bool changed = false;
                foreach (var item in unitNames)
                {
                    // Reuses the existing object for a known name, keeping its loaded screws and
                    // MD5.
                    var exist = _IndexList.FirstOrDefault(x => x.Name == item);
                    if (exist != null)
                    {
                        newList.Add(exist);
                    }
                    else
                    {
                        changed = true;
                        newList.Add(new UnitConfig { Name = item });
                    }
                }

                // A new name sets changed, and the count check catches removals. Example: old A
                // and B with only A found gives no new name, but the counts are 1 and 2, so the
                // list is replaced. The same names in another order are not republished.
                if (changed || newList.Count != _IndexList.Count)
                {
                    _IndexList = newList;
                    Indexes = _IndexList.ToArray();
                    Logger.Info($"Loaded Unit Index File, count=[{_IndexList.Count}]");
                }
                else
                {
                    Logger.Info($"Unit Index Unchanged!");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Except when loading unit index", e);
                // Indexes is emptied, but _IndexList is left as it was.
                Indexes = new UnitConfig[] { };
            }
        }
        private List<UnitConfig> _IndexList = new List<UnitConfig>();

        /// <summary>
        /// Loads into the passed index, replacing what it held, and records the file's MD5 on it.
        /// </summary>
        private bool _LoadConfig(UnitConfig config)
        {
            // In remote mode this path call begins remote access, which UpdateConfig ends.
            string path = _GetIndexPath(config);
            Logger.Info($"Will Load unit config from [{path}]");
            // Hashed before the try, so an exception from this call is not caught here; it passes
            // out through UpdateConfig after its finally runs.
            string md5 = FileExtensions.GetFileMD5(path);
            // An empty stored MD5 means no complete load yet, so the file is read.
            if (!string.IsNullOrEmpty(config.MD5) && md5 == config.MD5)
            {
                Logger.Info($"Unit [{config.Name}] config Unchanged");
                return true;
            }
            try
            {
                var fileInfo = new FileInfo(path);
                using (ExcelPackage package = new ExcelPackage(fileInfo))
                {
                    // The MD5 stands only for a complete load.
                    config.MD5 = null;
                    // Cleared before reading so a reload replaces rather than appends. Channels is
                    // not cleared here but is rebuilt by Init on success.
                    config.Screws.Clear();
                    config.Limits.Clear();
                    config.Markers.Clear();
                    // Sheets load in the order Screws, Limit, Marker and stop at the first
                    // failure. Sheets loaded before the failure stay loaded, MD5 stays null, and
                    // the next call reads the file again.
                    if (_LoadConfig_Screws(package, config))
                    {
                        if (_LoadConfig_Limit(package, config))
                        {
                            if (_LoadConfig_Marker(package, config))
                            {
                                config.Init();
                                config.MD5 = md5;

                                Logger.Info($"Loaded unit config from [{path}]");
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Except when loading unit config", e);
            }
            Logger.Info($"Failed to loaded unit config from [{path}]");
            return false;
        }

        /// <summary>
        /// Finds the sheet by name, ignoring case, and reads every row below the header in the
        /// fixed column order ScrewID, ChannelID, X, Y, Z, TuneAlias, Min, Max, MinT, MaxT.
        /// ScrewType and DefaultRecal keep their defaults.
        /// </summary>
        private bool _LoadConfig_Screws(ExcelPackage package, UnitConfig config)
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.FirstOrDefault(x => string.Compare("Screws", x.Name, true) == 0);
            if (sheet == null)
            {
                Logger.Error($"Can't find [Screws] sheet in unit config file=[{package.File.FullName}]");
                return false;
            }
            try
            {
                List<UnitScrewConfig> screwList = new List<UnitScrewConfig>();
                int rowStart = sheet.Dimension.Start.Row;
                int rowEnd = sheet.Dimension.End.Row;
                int colStart = sheet.Dimension.Start.Column;

                for (int i = rowStart + 1; i <= rowEnd; i++)
                {
                    int col = colStart;
                    UnitScrewConfig screw = new UnitScrewConfig();
                    screw.ScrewID = sheet.GetValue<string>(i, col++);
                    screw.ChannelID = sheet.GetValue<string>(i, col++);
                    screw.X = sheet.GetValue<double>(i, col++);
                    screw.Y = sheet.GetValue<double>(i, col++);
                    screw.Z = sheet.GetValue<double>(i, col++);
                    screw.TuneAlias = sheet.GetValue<string>(i, col++);
                    screw.Min = sheet.GetValue<double>(i, col++);
                    screw.Max = sheet.GetValue<double>(i, col++);
                    screw.MinT = sheet.GetValue<double>(i, col++);
                    screw.MaxT = sheet.GetValue<double>(i, col);
                    screwList.Add(screw);
                }
                // Rows are added only after all of them are read, so a failing row leaves Screws
                // empty.
                config.Screws.AddRange(screwList);
                Logger.Info($"Loaded config sheet in unit config file=[{package.File.FullName}]");
                return true;

            }
            catch (Exception e)
            {
                Logger.Error($"Failed to config sheet in unit config file=[{package.File.FullName}]", e);
                return false;
            }
        }

        /// <summary>
        /// Parsing is left to LimitLineConfig.LoadFromWorksheet; a missing sheet or a false result
        /// fails the whole load.
        /// </summary>
        private bool _LoadConfig_Limit(ExcelPackage package, UnitConfig config)
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.FirstOrDefault(x => string.Compare("Limit", x.Name, true) == 0);
            if (sheet == null)
            {
                Logger.Error($"Can't find 'Limit' sheet in unit config file=[{package.File.FullName}]");
                return false;
            }
            if (!LimitLineConfig.LoadFromWorksheet(sheet, out IEnumerable<LimitLineConfig> limits))
            {
                return false;
            }

            Logger.Info($"Loaded limit sheet, count=[{limits.Count()}], file=[{package.File.FullName}]");
            config.Limits.AddRange(limits);
            return true;
        }

        /// <summary>
        /// Same scheme as the Limit loader, for the sheet named Marker.
        /// </summary>
        private bool _LoadConfig_Marker(ExcelPackage package, UnitConfig config)
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.FirstOrDefault(x => string.Compare("Marker", x.Name, true) == 0);
            if (sheet == null)
            {
                Logger.Error($"Can't find 'Marker' sheet in unit config file=[{package.File.FullName}]");
                return false;
            }
            if (!MarkerConfig.LoadFromWorksheet(sheet, out IEnumerable<MarkerConfig> markers))
            {
                return false;
            }

            Logger.Info($"Loaded marker sheet, count=[{markers.Count()}], file=[{package.File.FullName}]");
            config.Markers.AddRange(markers);
            return true;
        }
    }

}
