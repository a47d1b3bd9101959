using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChahoFW;
using ChahoFW.Common;
using ChahoFW.Client.Chart;
using OfficeOpenXml;
using CALRAZO.Unit;

namespace CALRAZO
{
    /// <summary>
    /// Base online calculator, must be inherited to be usable.
    /// </summary>
    public class Calculator : NotifyPropertyChangedObject, ICalculator
    {
        /// <summary>
        /// Connection string of model source.
        /// </summary>
        [ChahoProperty]
        public string ConnectString
        {
            get { return GetPropertyValue<string>(); }
            protected internal set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Current model, empty string if no loaded model
        /// </summary>
        [ChahoProperty]
        public string Model
        {
            get { return GetPropertyValue<string>(); }
            protected internal set { SetPropertyValue(value); }
        }


        /// <summary>
        /// Current mode for selected mdoel
        /// </summary>
        [ChahoProperty]
        public UnitMode CurrentMode
        {
            get { return GetPropertyValue<UnitMode>(); }
            // ModeChanged fires only when the stored value differs, so loading two models of the
            // same mode raises it once.
            protected internal set { if (SetPropertyValue(value)) FireModeChangedEvent(); }
        }

        /// <summary>
        /// Current channel, empty string if no loaded chanel
        /// </summary>
        [ChahoProperty]
        public string Channel
        {
            get { return GetPropertyValue<string>(); }
            // ChannelChanged fires on every set, even when the value is unchanged.
            protected internal set { SetPropertyValue(value); FireChannelChangedEvent(); }
        }

        /// <summary>
        /// Loaded model info
        /// </summary>
        [ChahoProperty]
        public bool IsLoaded
        {
            get { return GetPropertyValue<bool>(); }
            protected internal set { SetPropertyValue(value); }
        }


        /// <summary>
        /// Parameters of current channel
        /// </summary>
        [ChahoProperty]
        public string[] Parameters
        {
            get { return GetPropertyValue<string[]>(); }
            protected internal set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Limit lines information
        /// </summary>
        [ChahoProperty]
        public LimitLineConfig[] Limits
        {
            get { return GetPropertyValue<LimitLineConfig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Statistics limits
        /// </summary>
        [ChahoProperty]
        public StatisticsConfig[] Statisticses
        {
            get { return GetPropertyValue<StatisticsConfig[]>(); }
            protected set { SetPropertyValue(value); }

        }

        /// <summary>
        /// Markers information
        /// </summary>
        [ChahoProperty]
        public MarkerConfig[] Markers
        {
            get { return GetPropertyValue<MarkerConfig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Screws configuration
        /// </summary>
        [ChahoProperty]
        public UnitScrewConfig[] Screws
        {
            get { return GetPropertyValue<UnitScrewConfig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// CALRAZO, VCH segent configuration
        /// </summary>
        [ChahoProperty]
        public UnitSegConig[] Segs
        {
            get { return GetPropertyValue<UnitSegConig[]>(); }
            protected set { SetPropertyValue(value); }
        }
        /// <summary>
        /// Channel configurations
        /// </summary>
        [ChahoProperty]
        public UnitChannelConfig[] Channels
        {
            get { return GetPropertyValue<UnitChannelConfig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Current Channel configurations
        /// </summary>
        [ChahoProperty]
        public UnitChannelConfig CurrentChannel
        {
            get { return GetPropertyValue<UnitChannelConfig>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Current Channel's calrazo configurations
        /// </summary>
        [ChahoProperty]
        public UnitSegConig[] CurrentChannelSegs
        {
            get { return GetPropertyValue<UnitSegConig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Current Channel's statistics configurations
        /// </summary>
        [ChahoProperty]
        public StatisticsConfig[] CurrentChannelStatisticses
        {
            get { return GetPropertyValue<StatisticsConfig[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Screw model configurations
        /// </summary>
        [ChahoProperty]
        public ScrewModel[] ScrewModels
        {
            get { return GetPropertyValue<ScrewModel[]>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Traces of the standard part
        /// </summary>
        public TraceCollection Standard { get; set; }

        /// <summary>
        /// Corrected traces the module gives for the last measurement
        /// </summary>
        [ChahoProperty]
        public TraceCollection FTraces
        {
            get { return GetPropertyValue<TraceCollection>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Standard traces the module re-derived in the last recalculation
        /// </summary>
        [ChahoProperty]
        public TraceCollection FStdTraces
        {
            get { return GetPropertyValue<TraceCollection>(); }
            protected set { SetPropertyValue(value); }
        }

        /// <summary>
        /// Event of model changed
        /// </summary>
        public event EventHandler<string> ModelChanged;

        /// <summary>
        /// Event of channel changed
        /// </summary>
        public event EventHandler<string> ChannelChanged;

        /// <summary>
        /// Event of mode changed
        /// </summary>
        public event EventHandler<UnitMode> ModeChanged;

        /// <summary>
        /// Init the calculator
        /// </summary>
        /// <returns>True if succeed or false</returns>
        public virtual bool Init()
        {
            // Returns false here; a usable calculator must override this and the other virtual
            // members.
            return false;
        }

        /// <summary>
        /// Terminate
        /// </summary>
        public virtual void Term()
        {
        }

        /// <summary>
        /// Load a model
        /// </summary>
        /// <param name="model">Model name to be loaded</param>
        /// <returns>True to succeed otherwise false</returns>
        public virtual bool LoadModel(string model)
        {
            // These are cleared before loading so no earlier model's values remain if loading
            // stops part way.
            Limits = null;
            Markers = null;
            Channels = null;
            Channel = string.Empty;
            // Both always run, so a failed module load still clears the previous model's state; true
            // only when both succeed.
            var loaded = _LoadModel(model) & _LoadState(model);
            // Raises ModelChanged, not ModeChanged; ModeChanged fires from the CurrentMode setter
            // only when the value actually changes.
            FireModelChangedEvent();
            return loaded;
        }

        protected Dictionary<string, UnitMode> _Modes { get; set; } = new Dictionary<string, UnitMode>();


        /// <summary>
        /// Load a model channel
        /// </summary>
        /// <param name="channel">The channel name to be loaded</param>
        /// <returns>True to succeed otherwise false</returns>
        public virtual bool LoadChannel(string channel)
        {
            return false;
        }

        /// <summary>
        /// load channel with standards
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="standard"></param>
        /// <returns></returns>
        public virtual bool LoadChannel(string channel, TraceCollection standard)
        {
            return false;
        }



        /// <summary>
        /// Calculate measurement values
        /// </summary>
        /// <param name="traces"> traces to be calculated</param>
        /// <param name="values"> Return of calculating result</param>
        /// <returns>true if valid measurement values</returns>
        public virtual bool Cal(TraceCollection traces, out Dictionary<string, double> values)
        {
            values = null;
            return false;
        }

        /// <summary>
        /// Calculate Statistics data
        /// </summary>
        /// <param name="tracecollection">measure tracecollection</param>
        /// <param name="traces">Statistics chart tracecollection</param>
        /// <returns>True to succeed and false to failure</returns>
        public virtual bool CalStatistics(TraceCollection tracecollection, ref TraceData[] traces)
        {
            return false;
        }

        /// <summary>
        /// Calculate new traces with distance
        /// </summary>
        /// <param name="traces">traces to be calculated</param>
        /// <param name="outtraces">result of calculating</param>
        /// <param name="args">invalid parameter - null</param>
        /// <returns>return true if the calculating succeed</returns>
        public virtual bool Cal(TraceCollection traces, out TraceCollection outtraces, double[] args = null)
        {
            outtraces = null;
            return false;
        }

        /// <summary>
        /// Re cal traces
        /// </summary>
        /// <param name="traces">traces to be cal</param>
        /// <param name="screws">opetions select</param>
        /// <returns>true to succeed to false</returns>
        public virtual bool Recal(TraceCollection traces, List<bool> screws = null)
        {
            return false;
        }
        /// <summary>
        /// List all available models
        /// </summary>
        /// <param name="models">return list of models</param>
        /// <returns>true if success otherwise false</returns>
        public virtual bool ListAvailableModels(out string[] models)
        {
            models = new string[0];
            return false;
        }

        // List all available channels of a model

        /// <summary>
        /// List all available channles
        /// </summary>
        /// <param name="channels">return list of availble channels</param>
        /// <returns>true succcess otherwise false</returns>
        public virtual bool ListAvailableChannels(out UnitChannelConfig[] channels)
        {
            channels = null;
            return false;
        }

        /// <summary>
        /// Test 
        /// </summary>
        /// <param name="traces"> traces to be checked</param>
        /// <returns>test result</returns>
        public virtual TestResultEnum Test(TraceCollection traces)
        {
            return _Test(traces);
        }


        #region protected
        protected LimitLineConfig[] _Limits { get; set; }
        protected MarkerConfig[] _Markers { get; set; }

        internal virtual void CheckEnable()
        {
        }

        protected internal void FireModelChangedEvent()
        {
            // Exceptions from handlers are logged and swallowed so a failing subscriber cannot
            // break loading; a throwing handler also stops the handlers after it from being
            // called.
            try
            {
                ModelChanged?.Invoke(this, Model);
            }
            catch (Exception e)
            {
                Logger.Error("[ALG] exception in model changed event handler", e);
            }
        }

        protected internal void FireChannelChangedEvent()
        {
            try
            {
                ChannelChanged?.Invoke(this, Channel);
            }
            catch (Exception e)
            {
                Logger.Error("[ALG] exception in channel changed event handler", e);
            }
        }

        protected internal void FireModeChangedEvent()
        {
            try
            {
                ModeChanged?.Invoke(this, CurrentMode);
            }
            catch (Exception e)
            {
                Logger.Error("[ALG] exception in Mode changed event handler", e);
            }
        }

        /// <summary>
        /// Load model implemenation
        /// </summary>
        /// <param name="model">Model name</param>
        /// <returns>True to succeed otherwise false</returns>
        protected internal virtual bool _LoadModel(string model)
        {
            return true;
        }

        /// <summary>
        /// Load model state information
        /// </summary>
        /// <param name="model">Model name</param>
        /// <returns>True to succeed otherwise false</returns>
        protected virtual bool _LoadState(string model)
        {
            IEnumerable<LimitLineConfig> lines = null;
            IEnumerable<MarkerConfig> markers = null;
            IEnumerable<UnitScrewConfig> screws = null;
            IEnumerable<UnitChannelConfig> channels = null;
            IEnumerable<UnitSegConig> segs = null;
            IEnumerable<StatisticsConfig> statistics = null;

            try
            {
                // The state file is tried first, then the vch file, then the plain model file; the
                // first one found fixes the mode and the others are not read, so a folder holding
                // more than one file is always loaded as Calrazo if the state file exists.
                var fi = new FileInfo(Path.Combine(ConnectString, model, model + "state.xlsx"));
                if (fi.Exists)
                {
                    CheckEnable();
                    // The mode is set before the sheets are read, so it stays Calrazo even when
                    // reading fails later and this method returns false.
                    CurrentMode = UnitMode.Calrazo;

                    using (var package = new ExcelPackage(fi))
                    {
                        var worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Screws");
                        if (!UnitScrewConfig.LoadFromWorksheet(worksheet, out screws)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Channels");
                        if (!UnitChannelConfig.LoadFromWorksheet(worksheet, out channels)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Limits");
                        if (!LimitLineConfig.LoadFromWorksheet(worksheet, out lines)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Markers");
                        if (!MarkerConfig.LoadFromWorksheet(worksheet, out markers)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Statistics");
                        // The Statistics sheet is optional: a missing sheet leaves statistics null
                        // and still succeeds, while a sheet that fails to load makes the whole
                        // load fail.
                        if (worksheet != null && !StatisticsConfig.LoadFromWorksheet(worksheet, ref statistics))
                            return false;
                    }

                    // When the Channels sheet gives no channels, one channel is built per distinct
                    // ChannelID found in the screws, holding that channel's screws; for example
                    // screws with IDs A, A, B give two channels, A with two screws and B with one.
                    if (channels == null || !channels.Any())
                    {
                        channels = screws
                            .Select(x => x.ChannelID)
                            .Distinct()
                            .Select(x => new UnitChannelConfig()
                            {
                                ChannelID = x,
                                Screws = screws.Where(y => y.ChannelID == x).ToList()
                            })
                            .ToArray();
                    }


                    return true;
                }

                fi = new FileInfo(Path.Combine(ConnectString, model, model + "vch.xlsx"));
                if (fi.Exists)
                {
                    // Every mode that reads a Statistics sheet creates the statistics engines.
                    CheckEnable();
                    CurrentMode = UnitMode.VCH;

                    using (var package = new ExcelPackage(fi))
                    {
                        var worksheet = package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Segments");
                        if (!UnitSegConig.LoadFromWorksheet(worksheet, out segs)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Channels");
                        if (!UnitChannelConfig.LoadFromWorksheet(worksheet, out channels)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Limits");
                        if (!LimitLineConfig.LoadFromWorksheet(worksheet, out lines)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Markers");
                        if (!MarkerConfig.LoadFromWorksheet(worksheet, out markers)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Statistics");
                        if (worksheet != null && !StatisticsConfig.LoadFromWorksheet(worksheet, ref statistics))
                            return false;
                    }


                    return true;
                }

                fi = new FileInfo(Path.Combine(ConnectString, model, model + ".xlsx"));
                if (fi.Exists)
                {
                    CheckEnable();
                    CurrentMode = UnitMode.Normal;

                    using (var package = new ExcelPackage(fi))
                    {
                        var worksheet = package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Segments");
                        if (!UnitSegConig.LoadFromWorksheet(worksheet, out segs)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Channels");
                        if (!UnitChannelConfig.LoadFromWorksheet(worksheet, out channels)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Limits");
                        if (!LimitLineConfig.LoadFromWorksheet(worksheet, out lines)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Markers");
                        if (!MarkerConfig.LoadFromWorksheet(worksheet, out markers)) return false;

                        worksheet =
                            package.Workbook.Worksheets.FirstOrDefault(x => x.Name == "Statistics");
                        if (worksheet != null && !StatisticsConfig.LoadFromWorksheet(worksheet, ref statistics))
                            return false;
                    }

                    return true;
                }
                // No recognised file was found; every configuration is then cleared by the finally
                // block and the mode is left as it was.
                return false;
            }
            catch (Exception e)
            {
                Logger.Error("[ALG] Failed to load state of model=[" + model + "]", e);
                return false;
            }
            finally
            {
                // Runs on every exit path, including early false returns and exceptions, so the
                // public configuration is always replaced by whatever was read before the stop; a
                // partly read file leaves some arrays set and the rest null rather than keeping
                // the previous model's values.
                Screws = screws == null ? null : screws.ToArray();
                ScrewModels = screws == null ? null : screws.Select(x => new ScrewModel(x)).ToArray();
                _Limits = lines == null ? null : lines.ToArray();
                _Markers = markers == null ? null : markers.ToArray();
                // Limits and Markers share the same arrays as _Limits and _Markers, so changing an
                // element through one is seen through the other.
                Limits = _Limits;
                Markers = _Markers;
                Channels = channels == null ? null : channels.ToArray();
                Segs = segs == null ? null : segs.ToArray();
                Statisticses = statistics == null ? null : statistics.ToArray();
                // Per-channel selections are cleared here because they belong to the previous
                // model; a channel must be loaded again to fill them.
                CurrentChannelSegs = null;
                CurrentChannelStatisticses = null;
            }
        }

        /// <summary>
        /// Test implemenation
        /// </summary>
        /// <param name="traces"></param>
        /// <returns></returns>
        protected virtual TestResultEnum _Test(TraceCollection traces)
        {
            // Both limits and markers must be loaded; a model with either missing is rated Error
            // rather than Passed.
            if (Limits == null || Markers == null)
            {
                return TestResultEnum.Error;
            }

            // Limits are checked before markers and the first failure returns at once, so later
            // lines and markers are not evaluated; empty arrays give Passed.
            foreach (var line in Limits)
            {
                if (!line.IsLimitLinePassed(traces))
                {
                    return TestResultEnum.Failed;
                }
            }

            foreach (var marker in Markers)
            {
                if (!marker.IsMarkerPassed(traces))
                {
                    return TestResultEnum.Failed;
                }
            }

            return TestResultEnum.Passed;
        }
        #endregion

        public static ICalculator NewCalculator(string type, string connect)
        {
            // The type is matched case-insensitively and ignoring surrounding spaces, so " file "
            // selects the file based calculator; null, blank or any other type gives null.
            type = type?.Trim()?.ToUpper();
            if (!string.IsNullOrWhiteSpace(type) && "FILE" == type)
            {
                return new FileBasedCalculator
                {
                    ConnectString = connect
                };
            }
            return null;
        }

        public virtual bool ReLoadUK(string path,UnitChannelConfig channel)
        {
            return false;
        }
    }
}
