/*
 * Runs the measurement loop that reads traces from the network analyzer, runs them through
 * IoC.Calculator, and pushes the results to the main chart and IoC.DataCenter. Init starts two
 * background workers, each with its own dispatcher and a 5 ms DispatcherTimer: the read timer
 * triggers acquisition through _Trigger, and the calculation timer runs _Cal. Both timers do work
 * only while AutoRefresh is on, and AutoRefresh is kept in step with TriggerMode. The public sync
 * and async methods send analyzer and calibration commands through these dispatchers or run them
 * on the caller's thread. Init must run before anything that uses Dispatcher or DispatcherCal, and
 * Term undoes it.
 */
using CAT.SWITCH;
using ChahoFW;
using ChahoFW.Client.Chart;
using ChahoFW.Device;
using ChahoFW.UIControlsLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CALRAZO
{
    public class MeasureScheduler : NotifyPropertyChangedObject, CALRAZO.IMeasureScheduler
    {
        #region ======== Protected Members =======
        /// <summary>
        /// Owns the thread for acquisition; Dispatcher exposes its dispatcher and is null before
        /// Init and after Term.
        /// </summary>
        protected BackgroundWorker Worker { get; set; }
        public Dispatcher Dispatcher { get { return Worker?.Dispatcher; } }

        /// <summary>
        /// Owns a second thread for _Cal and _Recal, so calculation runs apart from acquisition.
        /// </summary>
        protected BackgroundWorker WorkerCal { get; set; }
        public Dispatcher DispatcherCal { get { return WorkerCal?.Dispatcher; } }

        /// <summary>
        /// Running sum of the intervals held in TriggerTimes, kept in step so the frame rate needs
        /// no re-summing.
        /// </summary>
        private double TotalTime;
        private DateTime LastTriggerTime;
        private DateTime LastCalTime;
        /// <summary>
        /// Rolling window of at most 100 trigger intervals in milliseconds, oldest first.
        /// </summary>
        private List<double> TriggerTimes = new List<double>();

        protected DispatcherTimer HealthTimer { get; set; }
        protected DispatcherTimer ReadTimer { get; set; }
        protected DispatcherTimer CalTimer { get; set; }
        /// <summary>
        /// Re-entry flags for the two timer handlers, each set only while its handler's body runs.
        /// </summary>
        private bool InProcess;
        private bool CalInProcess;

        #endregion

        #region ====== Public Events ======

        public event EventHandler NewDataAvailable;

        #endregion

        #region ====== Public Properties =========

        /// <summary>
        /// Setting the trigger mode also sets AutoRefresh to true for Continuous and false
        /// otherwise; the AutoRefresh setter does the reverse, and each pushes into the other only
        /// when its own SetPropertyValue returns true.
        /// </summary>
        [ChahoProperty]
        public TriggerMode TriggerMode
        {
            get { return GetPropertyValue<TriggerMode>(); }
            protected set
            {
                if (SetPropertyValue(value))
                {
                    this.AutoRefresh = value == TriggerMode.Continuous;
                }
            }
        }
        [ChahoProperty]
        public string Channel
        {
            get { return GetPropertyValue<string>(); }
            protected set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public IVna Vna
        {
            get { return GetPropertyValue<IVna>(); }
            protected set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public CatSwitch Switch
        {
            get { return GetPropertyValue<CatSwitch>(); }
            protected set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public int VnaChannelID
        {
            get { return GetPropertyValue<int>(); }
            protected set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public bool AutoRefresh
        {
            get { return GetPropertyValue<bool>(); }
            set
            {
                if (SetPropertyValue(value))
                {
                    TriggerMode = (value) ? TriggerMode.Continuous : TriggerMode.Single;
                }
            }
        }

        [ChahoProperty]
        public bool NoiseAmp
        {
            get { return GetPropertyValue<bool>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public bool SmoothAmp
        {
            get { return GetPropertyValue<bool>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public string[] Calkits
        {
            get { return GetPropertyValue<string[]>(); }
            protected set { SetPropertyValue(value); }
        }

        #endregion

        #region ========= Constructors ==========
        static MeasureScheduler()
        {
        }

        /// <summary>
        /// Both values are set so the two linked properties start out consistent, in continuous
        /// refresh.
        /// </summary>
        public MeasureScheduler()
        {
            TriggerMode = TriggerMode.Continuous;
            AutoRefresh = true;
        }
        #endregion

        #region ======== Public Methods ========
        /// <summary>
        /// Ordering matters: the workers must exist before the timers, because each timer is bound
        /// to its worker's dispatcher and would otherwise get a null dispatcher.
        /// </summary>
        public bool Init()
        {
            Vna = IoC.VNA;
            Switch = IoC.Switch;
            VnaChannelID = 1;
            Worker = new BackgroundWorker();
            Worker.StartBackgroundTask();
            WorkerCal = new BackgroundWorker();
            WorkerCal.StartBackgroundTask();
            // Both timers tick every 5 ms; the handlers' in-process flags and the sleeps on
            // failure keep ticks from piling up work.
            ReadTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(5), DispatcherPriority.Normal, ReaderTimerHandler, Dispatcher);
            CalTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(5), DispatcherPriority.Normal, CalTimerHandler, DispatcherCal);
            ReadTimer.Start();
            CalTimer.Start();
            IoC.Calculator.ChannelChanged += ChannelChanged;
            // Called once by hand so the chart axis, limits and markers match the current channel
            // before any ChannelChanged event arrives.
            ChannelChanged(null, "");
            return true;
        }

        /// <summary>
        /// Timers are stopped before their workers end, so no tick is queued on a dispatcher that
        /// is shutting down.
        /// </summary>
        public void Term()
        {
            if (ReadTimer != null)
            {
                ReadTimer.Stop();
                ReadTimer = null;
            }

            if(CalTimer != null)
            {
                CalTimer.Stop();
                CalTimer = null;
            }

            if (Worker != null)
            {
                Worker.TermBackgroundTask();
                Worker = null;
            }

            if (WorkerCal != null)
            {
                WorkerCal.TermBackgroundTask();
                WorkerCal = null;
            }
            IoC.Calculator.ChannelChanged -= ChannelChanged;
        }

        /// <summary>
        /// Called from another thread, this re-enters itself on the acquisition dispatcher and
        /// blocks until done; with no dispatcher it sets the mode directly.
        /// </summary>
        public void SetTriggerMode(TriggerMode mode)
        {
            if (Dispatcher != null && !Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetTriggerMode(mode));
                return;
            }
            TriggerMode = mode;
        }

        /// <summary>
        /// Unlike the sync version this always goes through the dispatcher when one exists, even if
        /// already on that thread.
        /// </summary>
        public async Task SetTriggerModeAsync(TriggerMode mode)
        {
            if(Dispatcher != null) 
                await Dispatcher.InvokeAsync(() => TriggerMode = mode);
            else
                TriggerMode = mode;
        }

        /// <summary>
        /// Requires Init to have run, since Dispatcher is used without a null check; calls from
        /// other threads block until the dispatcher runs the trigger.
        /// </summary>
        public bool Trigger()
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => Trigger());
            }

            return _Trigger();
        }

        public async Task<bool> TriggerAsync()
        {
            return await Dispatcher.InvokeAsync(() => _Trigger());
        }
        /// <summary>
        /// Runs on the calculation dispatcher, so a recalibration is serialized with the
        /// timer-driven _Cal calls on that same thread.
        /// </summary>
        public bool Recal(List<bool> screws = null)
        {
            if (!DispatcherCal.CheckAccess())
            {
                return DispatcherCal.Invoke(() => _Recal(screws));
            }

            return _Recal(screws);
        }

        public async Task<bool> RecalAsync(List<bool> screws = null)
        {
            return await DispatcherCal.InvokeAsync(() => _Recal(screws));
        }

        /// <summary>
        /// The sync versions of these commands run on the caller's thread; only the Async versions
        /// go through the acquisition dispatcher.
        /// </summary>
        public bool SetVnaState(string channel) { return _SetVnaState(channel); }

        public async Task<bool> SetVnaStateAsync(string channel)
        {
            return await Dispatcher.InvokeAsync(() => _SetVnaState(channel));
        }

        public bool UpdateCalkitList() { return _UpdateCalkitList(); }

        public async Task<bool> UpdateCalkitListAsync()
        {
            return await Dispatcher.InvokeAsync(() => _UpdateCalkitList());
        }

        public bool SelectCalkit(string channel, string calkit) { return _SelectCalkit(channel, calkit); }

        public async Task<bool> SelectCalkitAsync(string channel, string calkit)
        {
            return await Dispatcher.InvokeAsync(() => _SelectCalkit(channel, calkit));
        }

        public bool MecRTCalibrate(string channel, string str) { return _MecRTCalibrate(channel, str); }

        public async Task<bool> MecRTCalibrateAsync(string channel, string str)
        {
            return await Dispatcher.InvokeAsync(() => _MecRTCalibrate(channel, str));
        }

        public bool MecCalibrate(string channel, string str) { return _MecCalibrate(channel, str); }

        public async Task<bool> MecCalibrateAsync(string channel, string str)
        {
            return await Dispatcher.InvokeAsync(() => _MecCalibrate(channel, str));
        }

        public bool ECalibrate(string channel, string arg) { return _ECalibrate(channel, arg); }

        public async Task<bool> ECalibrateAsync(string channel, string arg)
        {
            return await Dispatcher.InvokeAsync(() => _ECalibrate(channel, arg));
        }

        /// <summary>
        /// Shows the reference (standard) curves as extra chart traces next to the measured ones.
        /// </summary>
        public void SetStand(bool init = false)
        {
            IVna vna = IoC.VNA;
            ISParaChart chart = IoC.MainChart;
            if (vna == null || chart == null || IoC.Calculator.Standard == null || IoC.VNA.State == null) return;

            int TracesCount = IoC.VNA.State.Traces.Count;
            // Stand traces are added on init or when the chart has none; otherwise only their data
            // is refreshed.
            if (init || !chart.TraceCollection.Any(x => x.IsStand))
            {
                List<TraceConfig> traces = new List<TraceConfig>();
                foreach (var tr in IoC.Calculator.Standard.Traces)
                {
                    // A standard trace whose parameter is not measured by the analyzer is skipped
                    // here and in the data update below.
                    var t = vna.State.Traces.FirstOrDefault(x => x.Param == tr.Param);
                    if (t != null)
                    {
                        TraceConfig c = new TraceConfig();
                        // Stand MeasIDs follow the analyzer's own: with 4 analyzer traces and 2
                        // matching standard traces, the stand traces get 5 and 6.
                        c.MeasID = ++TracesCount;
                        c.Param = tr.Param;
                        c.Format = t.Format;
                        c.PDIV = t.Scale.PDiv;
                        c.RPOS = (int)t.Scale.RPos;
                        c.RLEV = t.Scale.RLev;
                        c.IsStand = true;
                        traces.Add(c);
                    }
                }
                IoC.MainChart.AddTraces(traces).ConfigureAwait(false);
            }
            // The counter is reset so the data update below numbers the same filtered standard
            // traces again as 5, 6 and so on, matching the IDs given when they were added.
            TracesCount = IoC.VNA.State.Traces.Count;
            IoC.MainChart.UpdateTraceData(IoC.Calculator.Standard.Traces.Where(x => vna.State.Traces.Any(t => t.Param == x.Param)).Select(x => new TraceData() { MeasID = ++TracesCount, X = x.AxisX, Y = x.DB })).ConfigureAwait(false);
        }

        #endregion

        #region ======== Protected Methods ========

        /// <summary>
        /// Does one acquisition cycle: read analyzer data, apply the calculator, update chart,
        /// tests and trigger rate.
        /// </summary>
        protected Boolean _Trigger()
        {
            if (!IoC.VNA.UpdateData(VnaChannelID))
            {
                // The sleep blocks the acquisition thread for a second, which slows retries while
                // the analyzer cannot deliver data.
                Thread.Sleep(1000);
                return false;
            }
            TraceCollection result_cal = IoC.VNA.TraceCollection;
            // VCH mode passes smoothing and noise options as 1 or 0; Normal mode passes none; in
            // other modes result_cal stays the raw analyzer collection.
            if (IoC.Calculator.CurrentMode == UnitMode.VCH)
            {
                if(!IoC.Calculator.Cal(IoC.VNA.TraceCollection, out result_cal, new double[] {SmoothAmp ? 1 : 0, NoiseAmp ? 1 : 0}))
                {
                    return false;
                }
            }
            else if(IoC.Calculator.CurrentMode == UnitMode.Normal)
            {
                if (!IoC.Calculator.Cal(IoC.VNA.TraceCollection, out result_cal, null))
                {
                    return false;
                }
            }

            // Chart data is taken from the calculated traces, so in VCH and Normal modes the chart
            // shows processed curves.
            TraceData[] traceDatas = result_cal.Traces.Select(x => new TraceData
            {
                SParam = x.Param,
                MeasID = x.MeasID,
                X = x.AxisX,
                Y = x.DB
            }).ToArray();

            // May modify the array in place before it goes to the chart.
            IoC.Calculator.CalStatistics(result_cal, ref traceDatas);

            IoC.MainChart.UpdateTraceData(traceDatas).ConfigureAwait(false);

            if (IoC.Calculator.IsLoaded)
            {
                var result = IoC.Calculator.Test(result_cal);
                IoC.DataCenter.SetTestResult(result);
            }

            // The trigger rate comes from the average of up to 100 recent intervals between
            // triggers.
            DateTime compTime = DateTime.Now;
            var timespan = (compTime - LastTriggerTime).TotalMilliseconds;
            // The oldest interval is dropped before adding, even when the new one is then
            // rejected, so the window can shrink.
            if (TriggerTimes.Count >= 100)
            {
                double removeTime = TriggerTimes.First();
                TriggerTimes.RemoveAt(0);
                TotalTime -= removeTime;
            }
            
            // Intervals of 100 seconds or more are ignored; the first trigger measures from
            // DateTime.MinValue and is dropped this way.
            if (timespan < 1e5)
            {
                TriggerTimes.Add(timespan);
                TotalTime += timespan;
            }
            // Example: 100 intervals summing to 2000 ms give 1000 * 100 / 2000 = 50 per second;
            // with no interval kept yet, both are zero and the double division gives NaN.
            IoC.DataCenter.SetFpsAsync((1000 * TriggerTimes.Count) / TotalTime, SchedulerType.Vna);
            LastTriggerTime = compTime;
            // The calculation loop runs only while AutoRefresh is on, so in Single mode one trigger
            // calculates once itself.
            if (!AutoRefresh)
            {
                _Cal();
            }
            return true;
        }

        /// <summary>
        /// Runs the calculator's scalar evaluation on current analyzer data and publishes the named
        /// results.
        /// </summary>
        protected Boolean _Cal()
        {
            if (!IoC.Calculator.IsLoaded || !IoC.VNA.IsLoaded)
            {
                return false;
            }
                
            // A new TraceCollection is built from the analyzer's collection for each run.
            if(!IoC.Calculator.Cal(new TraceCollection(IoC.VNA.TraceCollection), out Dictionary<string, double> results))
            {
                return false;
            }

            foreach (var pair in results)
            {
                // Later values overwrite earlier ones under the same key, so Data always holds the
                // latest result per name.
                IoC.DataCenter.Data.AddOrUpdate(pair.Key, pair.Value, (k, v) => { return pair.Value; });
            }

            DateTime now = DateTime.Now;
            // This rate uses just the last interval: 20 ms since the previous run gives 50; the
            // first run measures from DateTime.MinValue and reports a rate near zero.
            IoC.DataCenter.SetFpsAsync(1000 / (now - LastCalTime).TotalMilliseconds, SchedulerType.Cal);
            LastCalTime = now;
            // An exception from a subscriber is swallowed, so a failing handler does not turn a
            // finished calculation into a failure.
            try
            {
                NewDataAvailable?.Invoke(this, EventArgs.Empty);
            }catch(Exception) { }
            
            return true;
        }

        /// <summary>
        /// Asks the calculator to recalibrate from current analyzer data, optionally with one flag
        /// per screw.
        /// </summary>
        protected Boolean _Recal(List<bool> screws = null)
        {
            if (!IoC.Calculator.IsLoaded || !IoC.VNA.IsLoaded)
                return false;

            // A second call while one is running returns true at once without recalibrating.
            if (ReCalInProcess)
                return true;
            ReCalInProcess = true;

            var compTime = DateTime.Now;
            if (!IoC.Calculator.Recal(new TraceCollection(IoC.VNA.TraceCollection), screws))
            {
                ReCalInProcess = false;
                return false;
            }
            // Reports the elapsed recalibration time in milliseconds under the ReCal type, not a
            // rate.
            IoC.DataCenter.SetFpsAsync((DateTime.Now - compTime).TotalMilliseconds, SchedulerType.ReCal);
            ReCalInProcess = false;
            return true;
        }
        private bool ReCalInProcess;

        /// <summary>
        /// Builds the analyzer channel from the unit channel configuration and sends it to the
        /// analyzer.
        /// </summary>
        protected Boolean _SetVnaState(string channel)
        {
            // SetVnaInProcess is static and shared with _ECalibrate, so while either is sending,
            // every instance's call returns true without sending anything.
            if (SetVnaInProcess)
                return true;

            if (!IoC.Calculator.IsLoaded || !IoC.VNA.IsConnected || IoC.Calculator.Channels == null) return false;
            var vconf = IoC.Calculator.Channels.FirstOrDefault(x => x.ChannelID == channel);
            if (vconf == null) return false;
            // Only the calculator's current channel can be applied; any other known channel ID
            // gives false.
            if(vconf != IoC.Calculator.CurrentChannel) return false;

            var vnaChannel = new CAT.VNA.CatVnaChannel()
            {
                ChannelID = vconf.VNAChannelID,
                IFBW = vconf.IFBW,
                Start = vconf.Start,
                Stop = vconf.Stop,
                Points = vconf.Points,
                Power = vconf.Power,
            };
            // The four S-parameters are always set up as LogMag traces with MeasIDs 1 to 4,
            // transmission traces using 14 per division against 4 for reflection.
            vnaChannel.Measurements = new List<CAT.VNA.CatVnaMeasurement>()
            {
                new CAT.VNA.CatVnaMeasurement()
                {
                    MeasID = 1,
                    Format = SParameterFormatEnum.LogMag,
                    Param = SParameterEnum.S11,
                    PDIV = 4,
                    RLEV = 0,
                    RPOS = 10
                },
                new CAT.VNA.CatVnaMeasurement()
                {
                    MeasID = 2,
                    Format = SParameterFormatEnum.LogMag,
                    Param = SParameterEnum.S21,
                    PDIV = 14,
                    RLEV = 0,
                    RPOS = 10
                },
                new CAT.VNA.CatVnaMeasurement()
                {
                    MeasID = 3,
                    Format = SParameterFormatEnum.LogMag,
                    Param = SParameterEnum.S12,
                    PDIV = 14,
                    RLEV = 0,
                    RPOS = 10
                },
                new CAT.VNA.CatVnaMeasurement()
                {
                    MeasID = 4,
                    Format = SParameterFormatEnum.LogMag,
                    Param = SParameterEnum.S22,
                    PDIV = 4,
                    RLEV = 0,
                    RPOS = 10
                },
            };
            // A non-empty segment list switches to a segment sweep; the channel-wide start, stop
            // and points are still sent alongside it.
            if (IoC.Calculator.CurrentChannelSegs != null && IoC.Calculator.CurrentChannelSegs.Any())
            {
                vnaChannel.SweepType = CAT.VNA.CatVnaSweepType.Segment;
                vnaChannel.Segments = new List<CAT.VNA.CatVnaSegment>();
                foreach(var x in IoC.Calculator.CurrentChannelSegs)
                {
                    vnaChannel.Segments.Add(new CAT.VNA.CatVnaSegment()
                    {
                        IFBW = x.IFBW,
                        Points = x.Points,
                        Start = x.Start,
                        Stop = x.Stop,
                        Power = x.Power
                    });
                }
            }
            else
                vnaChannel.SweepType = CAT.VNA.CatVnaSweepType.Linear;

            SetVnaInProcess = true;
            if (IoC.VNA.SetVnaState(vconf.VNAChannelID, vnaChannel))
            {
                SetVnaInProcess = false;
                return true;
            }

            SetVnaInProcess = false;
            return false;
        }
        /// <summary>
        /// Being static, this flag is shared by all instances and by both _SetVnaState and
        /// _ECalibrate.
        /// </summary>
        private static bool SetVnaInProcess;

        /// <summary>
        /// On each read tick with AutoRefresh on, this makes sure the analyzer is connected and
        /// loaded, then triggers once; exceptions are swallowed so the timer keeps running.
        /// </summary>
        private void ReaderTimerHandler(object sender, EventArgs e)
        {
            if (InProcess) return;
            InProcess = true;
            try
            {
                if (AutoRefresh)
                {
                    if (!_ValidateVna()) { return; }
                    _Trigger();
                }
            }
            catch (Exception) { }
            finally { InProcess = false; }
        }

        /// <summary>
        /// VCH mode is skipped here because in that mode _Trigger already applies the calculator.
        /// </summary>
        private void CalTimerHandler(object sender, EventArgs e)
        {
            if (CalInProcess)
                return;
            if (IoC.Calculator.CurrentMode == UnitMode.VCH)
                return;

            CalInProcess = true;
            try
            {
                if (AutoRefresh)
                {
                    _Cal();
                }
            }
            catch (Exception) { }
            finally { CalInProcess = false; }
        }
        /// <summary>
        /// Returns quickly once the analyzer is loaded; otherwise it reloads analyzer state and
        /// rebuilds the chart to match.
        /// </summary>
        private Boolean _ValidateVna()
        {
            IVna vna = Vna;
            ISParaChart chart = IoC.MainChart;

            if (vna == null || chart == null)
                return false;

            // A disconnected analyzer gets one reconnect attempt per call.
            if (!vna.IsConnected && !vna.Reconnect())
                return false;

            // ChannelChanged clears IsLoaded when the analyzer channel changes, which forces the
            // full reload below on the next tick.
            if (vna.IsLoaded)
                return true;

            if (!vna.UpdateState(VnaChannelID))
            {
                // Blocks the acquisition thread for two seconds so a failing analyzer is not
                // polled every 5 ms.
                Thread.Sleep(2000);
                return false;
            }

            // Chart traces are numbered 1 upward in the analyzer's trace order, which SetStand
            // relies on when numbering stand traces after them.
            int MeasId = 1;
            var traces = vna.State.Traces.Select(x => new TraceConfig()
            {
                MeasID = MeasId++,
                Param = x.Param,
                RLEV = x.Scale.RLev,
                RPOS = (int)x.Scale.RPos,
                PDIV = x.Scale.PDiv,
                Format = x.Format,
            }).ToList();
            chart.SetTraces(traces).ConfigureAwait(false);
            if(IoC.Calculator.CurrentMode == UnitMode.VCH || IoC.Calculator.CurrentMode == UnitMode.Normal)
            {
                if (IoC.VNA.AxisX != null)
                {
                    IoC.MainChart.SetAxisX(IoC.VNA.AxisX).ConfigureAwait(false);
                }
            }

            IoC.MainChart.UpdateIFBWAsync(IoC.VNA.State.IFBW).ConfigureAwait(false);
            IoC.MainChart.ClearAllLimitLines().ConfigureAwait(false);
            IoC.MainChart.ClearAllMarkers().ConfigureAwait(false);
            IoC.MainChart.AddLimitLinesAsync(IoC.Calculator.Limits).ConfigureAwait(false);
            IoC.MainChart.AddMarkersAsync(IoC.Calculator.Markers).ConfigureAwait(false);
            // Passing true makes SetStand add the stand traces again after SetTraces has replaced
            // the chart's traces.
            SetStand(true);
            return true;
        }

        /// <summary>
        /// Passes whenever no switch is present; otherwise it connects a disconnected switch.
        /// </summary>
        private Boolean _ValidateSwitch()
        {
            if (!IoC.SwitchIsPresent)
                return true;

            if (!Switch.IsConnected && !Switch.Connect())
                return false;


            return true;
        }

        /// <summary>
        /// Brings the chart axis, limits and markers, and outside VCH and Normal modes the channel
        /// IDs too, in line with the calculator's current channel.
        /// </summary>
        private void ChannelChanged(object sender ,string e)
        {
            if (IoC.Calculator.CurrentMode == UnitMode.VCH || IoC.Calculator.CurrentMode == UnitMode.Normal)
            {
                if (IoC.VNA.AxisX != null)
                {
                    IoC.MainChart?.SetAxisX(IoC.VNA.AxisX).ConfigureAwait(false);
                }
            }
            else
            {
                if (IoC.Calculator.CurrentChannel != null)
                {
                    var channel = IoC.Calculator.CurrentChannel;
                    // Builds an evenly spaced axis: Start 1e9, Stop 2e9 and 11 points give a step
                    // of 1e8 and values 1.0e9 to 2.0e9.
                    var diff = (channel.Stop - channel.Start) / (channel.Points - 1);
                    var axisX = new double[channel.Points];
                    var start = channel.Start;
                    for (int i = 0; i < channel.Points - 1; i++)
                    {
                        axisX[i] = start;
                        start += diff;
                    }
                    // The last point is set to Stop itself so rounding from repeated addition does
                    // not shift the end; with one point the loop does not run and the single entry
                    // is Stop.
                    axisX[channel.Points - 1] = channel.Stop;
                    IoC.MainChart?.SetAxisX(axisX).ConfigureAwait(false);
                    Channel = channel.ChannelID;
                    // Marking the analyzer not loaded makes the next read tick run the full reload
                    // in _ValidateVna for the new channel.
                    if(VnaChannelID != channel.VNAChannelID)
                    {
                        (IoC.VNA as VNADevice).IsLoaded = false;  //trigger refresh
                        VnaChannelID = channel.VNAChannelID;
                    }
                }
            }
            IoC.MainChart?.ClearAllLimitLines().ConfigureAwait(false);
            IoC.MainChart?.ClearAllMarkers().ConfigureAwait(false);
            IoC.MainChart?.AddLimitLinesAsync(IoC.Calculator.Limits).ConfigureAwait(false);
            IoC.MainChart?.AddMarkersAsync(IoC.Calculator.Markers).ConfigureAwait(false);
        }

        /// <summary>
        /// Fails when the analyzer returns null for the list; Calkits is replaced either way.
        /// </summary>
        private bool _UpdateCalkitList()
        {
            Calkits = IoC.VNA.UpdateCalkitList();            
            return Calkits != null;
        }

        private bool _SelectCalkit(string channel, string calkit)
        {
            var vconf = _GetUnitChannelConfig(channel);
            if (vconf == null) return false;
            return IoC.VNA.SelectCalkit(vconf.VNAChannelID, calkit);
        }

        private bool _MecRTCalibrate(string channel, string str)
        {
            var vconf = _GetUnitChannelConfig(channel);
            if (vconf == null) return false;
            return IoC.VNA.MecRTCalibrate(vconf.VNAChannelID, str);
        }

        private bool _MecCalibrate(string channel, string str)
        {
            var vconf = _GetUnitChannelConfig(channel);
            if (vconf == null) return false;
            return IoC.VNA.MecCalibrate(vconf.VNAChannelID, str);
        }

        /// <summary>
        /// Uses the same static flag as _SetVnaState, so a calibration and a state change never
        /// send at the same time, and an overlapping call returns true without acting.
        /// </summary>
        private bool _ECalibrate(string channel, string arg)
        {
            if (SetVnaInProcess)
                return true;

            var vconf = _GetUnitChannelConfig(channel);
            if (vconf == null) return false;

            SetVnaInProcess = true;
            if (IoC.VNA.ECalibrate(vconf.VNAChannelID, arg))
            {
                SetVnaInProcess = false;
                return true;
            }

            SetVnaInProcess = false;
            return false;
        }

        /// <summary>
        /// Returns the configuration only if the calculator and analyzer are ready and the channel
        /// is the current one; otherwise null, which the callers turn into false.
        /// </summary>
        private UnitChannelConfig _GetUnitChannelConfig(string channel)
        {
            if (!IoC.Calculator.IsLoaded || !IoC.VNA.IsConnected || IoC.Calculator.Channels == null) return null;
            var vconf = IoC.Calculator.Channels.FirstOrDefault(x => x.ChannelID == channel);
            if (vconf == null) return null;
            if (vconf != IoC.Calculator.CurrentChannel) return null;

            return vconf;
        }
        #endregion

    }
}
