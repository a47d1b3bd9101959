/*
 * Runs calculations on measured S-parameter trace collections through one of three paths, chosen
 * by the mode of the loaded model. _ListModels classifies each folder under ConnectString by the
 * files it holds. _LoadModel loads that folder's DLL into CalcObject by reflection for non-VCH
 * modes, and _LoadChannel selects the channel config, filters statistics, segments, markers and
 * limits, prepares the VCH argument arrays and picks a calibration collection. Cal then calls the
 * DLL's Donatello methods with a struct of named traces, runs VCH interpolation on an 8-column
 * matrix, or applies the calibration in UkTrace. CheckEnable must run first so the VCH objects
 * exist, and the VCHInited and VCHCalculatorInited flags are cleared on every model or channel
 * load so the VCH build and the statistics init rerun lazily for the new setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using MathWorks.MATLAB.NET.Arrays;
using VCH;
using VCHCalculator;
using VCHCalculator.ToolBox;
using ChahoFW;
using ChahoFW.Common;
using ChahoFW.Client;
using ChahoFW.Client.Chart;
using ChahoFW.Client.Views;
using CALRAZO.Unit;

namespace CALRAZO
{
    class FileBasedCalculator : Calculator
    {
        /// <summary>
        /// Calibration cache keyed first by model name and then by channel ID. It is static, so all
        /// instances share it. _LoadChannel fills it on a miss and ReLoadUK replaces entries, so a
        /// calibration file is read once per model and channel until it is reloaded.
        /// </summary>
        protected static Dictionary<string, Dictionary<string, TraceCollection>> UK = new Dictionary<string, Dictionary<string, TraceCollection>>();
       
        /// <summary>
        /// The _Last_ arrays are built by _LoadChannel in VCH mode and passed to VCHBuild in the
        /// VCH _Cal. The segment arrays hold one entry per segment, in CurrentChannelSegs order.
        /// </summary>
        MWArray _Last_Axis;
        MWArray _Last_Seg_Num;
        MWArray _Last_Seg_Points;
        MWArray _Last_Seg_Start;
        MWArray _Last_Seg_Step;
        MWArray _Last_Seg_Stop;
        MWArray _Last_Seg_DeciFactor;
        MWArray _Last_VCH_InterpFactorCom;
        MWArray _Last_F;
        MWArray _Last_VCHSmoothArgs;
        MWArray _Last_VCHNoiseArgs;
        MWArray _Last_VCHOtherArgs;
        /// <summary>
        /// Holds the channel axis as [start, step, stop], built from the selected channel config
        /// rather than from the segments.
        /// </summary>
        MWArray _Last_VCHCfg;
        MWArray _Last_InterpSpec;
        /// <summary>
        /// The x axis given to every trace that VCH interpolation returns, which replaces the input
        /// axis.
        /// </summary>
        double[] _LastaxisX;
        /// <summary>
        /// The calibration collection in use; the Normal-mode _Cal passes it to
        /// TraceHelper.CalculteData.
        /// </summary>
        TraceCollection UkTrace;
        /// <summary>
        /// Limits logging of VCH interpolation exceptions to one entry; _CreateInstance sets it
        /// back to false.
        /// </summary>
        bool calErrorLogged;

        /// <summary>
        /// Set by CheckEnable once the VCH objects exist; CalStatistics and the VCH _Cal return
        /// false while it is unset.
        /// </summary>
        private bool VCHLoaded
        {
            get;
            set;
        }
        /// <summary>
        /// The instance created from the model DLL. Its methods are invoked by name through
        /// CallMethod. It stays null for VCH models and after _DestroyModel.
        /// </summary>
        private object CalcObject
        {
            get;
            set;
        }

        private VCHClass VCH
        {
            get;
            set;
        }

        private global::VCHCalculator.VCHCalculator VCHCalculator
        {
            get;
            set;
        }

        /// <summary>
        /// True once VCHBuild has reported success for the loaded channel; cleared by model load,
        /// model destroy and channel load.
        /// </summary>
        private bool VCHInited
        {
            get;
            set;
        }

        /// <summary>
        /// True once CalInit has accepted the channel's frequency axis; cleared on the same events
        /// as VCHInited.
        /// </summary>
        private bool VCHCalculatorInited
        {
            get;
            set;
        }
        private string Path
        {
            get;
            set;
        }
        internal FileBasedCalculator()
        {
        }

        #region Override Methods
        /// <summary>
        /// Only resets the loaded state and the stored standard and result traces; it always
        /// returns true.
        /// </summary>
        public override bool Init()
        {
            return _Init();
        }

        public override void Term()
        {
            _Term();
        }

        public override bool LoadChannel(string channel)
        {
            return _LoadChannel(channel);
        }

        /// <summary>
        /// Wakes the model DLL for the channel with the given standard traces; see the two-argument
        /// _LoadChannel.
        /// </summary>
        public override bool LoadChannel(string channel, TraceCollection standard)
        {
            return _LoadChannel(channel, standard);
        }

        /// <summary>
        /// Returns false when CheckEnable has not run. It returns true without touching traces when
        /// no channel is loaded or no statistics apply to it. traces is indexed in parallel with
        /// tracecollection.Traces, so both must have the same length and order.
        /// </summary>
        public override bool CalStatistics(TraceCollection tracecollection, ref TraceData[] traces)
        {
            if (!VCHLoaded)
            {
                return false;
            }
            if (CurrentChannel == null || CurrentChannelStatisticses == null || !CurrentChannelStatisticses.Any())
            {
                return true;
            }
            // Lazy init with an evenly spaced axis. For example, Start 1e9, Stop 2e9 and Points 5
            // give Step 2.5e8 and the axis 1e9, 1.25e9, 1.5e9, 1.75e9, 2e9. Stop is appended
            // directly, so the last point matches it exactly.
            if (!VCHCalculatorInited)
            {
                var F = new List<double> { CurrentChannel.Start };
                var Step = (CurrentChannel.Stop - CurrentChannel.Start) / (CurrentChannel.Points - 1);
                for (var i = 1; i < CurrentChannel.Points - 1; i++)
                {
                    F.Add(CurrentChannel.Start + Step * i);
                }
                F.Add(CurrentChannel.Stop);
                // A false result from CalInit leaves the flag unset, so the next call tries the
                // init again.
                if ((bool)(MWLogicalArray)VCHCalculator.CalInit(new MWNumericArray(F.ToArray())))
                {
                    VCHCalculatorInited = true;
                }
                else
                    return false;
            }

            try
            {
                // Each statistics item is applied to every trace whose Param matches, over its
                // StartX to StopX range.
                foreach (var statisticsItem in CurrentChannelStatisticses)
                {
                    for (var i = 0; i < tracecollection.Traces.Count; i++)
                    {
                        var tm = tracecollection.Traces[i];
                        if (tm.Param == statisticsItem.Param)
                        {
                            // Two outputs are requested: a logical success flag and a row of
                            // results. Column 0 becomes the peak-to-peak, column 1 the mean and
                            // column 2 the deviation.
                            var args = VCHCalculator.CalCompute(2, new MWNumericArray(tm.Real, tm.Imag), new MWNumericArray(statisticsItem.StartX), new MWNumericArray(statisticsItem.StopX));
                            var trace = traces[i];
                            // The trace is marked as having statistics even when the compute flag
                            // is false, in which case its Mean, Dev and P2p are not updated.
                            trace.Statistics = true;
                            if (args[0].IsLogicalArray && (bool)(MWLogicalArray)args[0])
                            {
                                var outputs = args[1].ToArray() as double[,];
                                trace.Mean = outputs[0, 1];
                                trace.Dev = outputs[0, 2];
                                trace.P2p = outputs[0, 0];
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception gives false, and traces already updated earlier in the loop keep
                // their new values.
                return false;
            }
        }
        public override bool Cal(TraceCollection traces, out Dictionary<string, double> values)
        {
            // Calls the model DLL and fills the named result values; see the dictionary _Cal
            // overload.
            return _Cal(traces, out values);
        }

        public override bool Cal(TraceCollection traces, out TraceCollection outtraces, double[] args = null)
        {
            // Normal mode applies the loaded calibration and ignores args; every other mode goes
            // to VCH interpolation with args.
            if (CurrentMode == UnitMode.Normal)
                return _Cal(traces, out outtraces);

            return _Cal(traces, out outtraces, args);
        }

        public override bool Recal(TraceCollection traces, List<bool> screws = null)
        {
            // A null screws list selects the plain recalculation; a list selects the deep variant
            // with one logical per screw.
            return _Recal(traces, screws);
        }

        public override bool ListAvailableModels(out string[] models)
        {
            return _ListModels(out models);
        }

        public override bool ListAvailableChannels(out UnitChannelConfig[] channels)
        {
            // Returns true whether or not channels are configured; a null result means none are.
            if (Channels != null)
            {
                channels = Channels;
                return true;
            }
            channels = null;
            return true;
        }

        /// <summary>
        /// Does nothing and returns true for channels in NORMAL cal mode. A missing file returns
        /// false silently, while an unreadable file is logged and alerted. On success the cache
        /// entry for the current Model and this channel is inserted or replaced.
        /// </summary>
        public override bool ReLoadUK(string path, UnitChannelConfig channelconfig)
        {
            if (channelconfig.CalMode != DateCalMode.NORMAL)
            {
                var channel = channelconfig.ChannelID;
                if (!File.Exists(path))
                {
                    return false;
                }
                TraceCollection collection;
                if (!TraceCollection.LoadFromTouchStone(path, out collection))
                {
                    Logger.Error("[PROD] Failed to load " + path);
                    DialogHelper.ShowAlarmBox("Failed to load " + path);
                    return false;
                }
                else
                {
                    // Two-level insert or replace, so an existing entry for the model is kept and
                    // only the channel's slot changes.
                    if (UK.ContainsKey(Model))
                    {
                        var dictionary = UK[Model];
                        if (dictionary.ContainsKey(channel))
                        {
                            dictionary[channel] = collection;
                        }
                        else
                        {
                            dictionary.Add(channel, collection);
                        }
                    }
                    else
                    {
                        var dict = new Dictionary<string, TraceCollection>();
                        dict.Add(channel, collection);
                        UK.Add(Model, dict);
                    }

                    // Only the current channel's reload replaces the calibration in use. This is a
                    // reference comparison, so it only matches the channel config object
                    // that is currently loaded.
                    if (CurrentChannel == channelconfig)
                    {
                        UkTrace = collection;
                    }
                }
            }
            return true;
        }
        #endregion
        #region Internal/private Methods
        /// <summary>
        /// Creates the VCH objects on the first call only; later calls leave the existing instances
        /// in place.
        /// </summary>
        internal override void CheckEnable()
        {
            if (VCH == null)
            {
                VCH = new VCHClass();
                VCHCalculator = new global::VCHCalculator.VCHCalculator();
                VCHLoaded = true;
                return;
            }
        }

        /// <summary>
        /// Loads the assembly from the trimmed path, looks up the type by its full name and
        /// constructs it with paras. A missing file, unknown type or failing constructor throws, is
        /// logged, and yields null.
        /// </summary>
        private object _CreateInstance(string assembly, string type, params object[] paras)
        {
            object o = null;
            try
            {
                o = Activator.CreateInstance(Assembly.LoadFrom(assembly.Trim()).GetType(type.Trim()), paras);
            }
            catch (Exception e)
            {
                o = null;
                Logger.Error("[Reflector] excpt= " + e.Message);
            }
            calErrorLogged = false;
            return o;
        }

        /// <summary>
        /// Only clears base state; no DLL or VCH objects are touched, so a model must still be
        /// loaded afterwards.
        /// </summary>
        private bool _Init()
        {
            IsLoaded = false;
            Standard = null;
            FTraces = null;
            FStdTraces = null;
            Parameters = null;
            return true;
        }

        private void _Term()
        {
            // Releases the model DLL instance and clears the loaded state.
            _DestroyModel();
        }
        private MWArray Trace2Array(Trace trace)
        {
            // Builds a 1 x Points complex row vector from the real and imaginary parts of Data, so
            // Data must hold at least Points samples.
            return new MWNumericArray(1, (int)trace.Points, (from x in trace.Data
                                                             select x.Real).ToArray(), (from x in trace.Data
                                                                                        select x.Imaginary).ToArray());
        }

        /// <summary>
        /// Gives one row vector per SParameterEnum value present in the collection, in the order
        /// Enum.GetValues returns, skipping absent parameters.
        /// </summary>
        private IEnumerable<MWArray> Collection2Array(TraceCollection coll)
        {

            var values = new List<MWArray>();
            foreach (SParameterEnum param in Enum.GetValues(typeof(SParameterEnum)))
            {
                var trace = coll.GetTrace(param);
                if (trace != null)
                {
                    values.Add(Trace2Array(trace));
                }
            }
            return values;
        }

        /// <summary>
        /// Builds an alternating name and value list, TS11 to TS22 from the standard and then S11
        /// to S22 from the measured traces, skipping absent ones. The module reads its inputs by
        /// these field names. A standard holding S11 and S21 plus a full measured set gives 12
        /// entries, six names and six vectors.
        /// </summary>
        private MWArray _ComposeSData(TraceCollection traces, TraceCollection standard)
        {
            var values = new List<MWArray>();

            Trace trace = standard.GetTrace(SParameterEnum.S11);
            if (trace != null)
            {
                values.Add(new MWCharArray("TS11"));
                values.Add(Trace2Array(trace));
            }
            trace = standard.GetTrace(SParameterEnum.S12);
            if (trace != null)
            {
                values.Add(new MWCharArray("TS12"));
                values.Add(Trace2Array(trace));
            }
            trace = standard.GetTrace(SParameterEnum.S21);
            if (trace != null)
            {
                values.Add(new MWCharArray("TS21"));
                values.Add(Trace2Array(trace));
            }
            trace = standard.GetTrace(SParameterEnum.S22);
            if (trace != null)
            {
                values.Add(new MWCharArray("TS22"));
                values.Add(Trace2Array(trace));
            }

            trace = traces.GetTrace(SParameterEnum.S11);
            if (trace != null)
            {
                values.Add(new MWCharArray("S11"));
                values.Add(Trace2Array(trace));
            }
            trace = traces.GetTrace(SParameterEnum.S12);
            if (trace != null)
            {
                values.Add(new MWCharArray("S12"));
                values.Add(Trace2Array(trace));
            }
            trace = traces.GetTrace(SParameterEnum.S21);
            if (trace != null)
            {
                values.Add(new MWCharArray("S21"));
                values.Add(Trace2Array(trace));
            }
            trace = traces.GetTrace(SParameterEnum.S22);
            if (trace != null)
            {
                values.Add(new MWCharArray("S22"));
                values.Add(Trace2Array(trace));
            }
            return new MWStructArray(values.ToArray());
        }

        /// <summary>
        /// Reads the input as a single row, taking element i from [0, i]. For complex input the
        /// count is the smaller of the real and imaginary lengths; real input gets zero imaginary
        /// parts.
        /// </summary>
        private Complex[] _MWNumericArray2ComplexArray(MWNumericArray input)
        {
            if (input.IsComplex)
            {
                var reals = (double[,])input.ToArray(MWArrayComponent.Real);
                var imaginaries = (double[,])input.ToArray(MWArrayComponent.Imaginary);
                int N = Math.Min(reals.Length, imaginaries.Length);
                var values = new List<Complex>(N);

                for (int i = 0; i < N; i++)
                {
                    values.Add(new Complex(reals[0, i], imaginaries[0, i]));
                }
                return values.ToArray();
            }
            var data = (double[,])input.ToArray(MWArrayComponent.Real);
            var vals = new List<Complex>(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                vals.Add(new Complex(data[0, i], 0));
            }
            return vals.ToArray();
        }

        /// <summary>
        /// Always returns four traces in the order S11, S12, S21, S22 with MeasID 1 to 4, all
        /// placed on the same axisX. Each MATLAB array must be numeric.
        /// </summary>
        private TraceCollection _MWArray2TraceCollection(double[] axisX, MWArray s11, MWArray s12, MWArray s21, MWArray s22)
        {
            var result = new TraceCollection();
            var trace = new Trace
            {
                MeasID = 1,
                Param = SParameterEnum.S11
            };
            var vals = _MWNumericArray2ComplexArray((MWNumericArray)s11);
            trace.SetSData(axisX, vals);
            result.Traces.Add(trace);

            trace = new Trace
            {
                MeasID = 2,
                Param = SParameterEnum.S12
            };
            vals = _MWNumericArray2ComplexArray((MWNumericArray)s12);
            trace.SetSData(axisX, vals);

            result.Traces.Add(trace);

            trace = new Trace
            {
                MeasID = 3,
                Param = SParameterEnum.S21
            };
            vals = _MWNumericArray2ComplexArray((MWNumericArray)s21);
            trace.SetSData(axisX, vals);
            result.Traces.Add(trace);

            trace = new Trace
            {
                MeasID = 4,
                Param = SParameterEnum.S22
            };
            vals = _MWNumericArray2ComplexArray((MWNumericArray)s22);
            trace.SetSData(axisX, vals);
            result.Traces.Add(trace);

            return result;
        }

        /// <summary>
        /// Returns false with an empty dictionary when no DLL instance is loaded. DonatelloUnit is
        /// asked for two outputs. The first is a struct of Frq, Cp, Rej and Ct column vectors, and
        /// the second holds the corrected S-parameters, stored in FTraces.
        /// </summary>
        private bool _Cal(TraceCollection traces, out Dictionary<string, double> values)
        {
            values = new Dictionary<string, double>();
            if (CalcObject == null)
            {
                return false;
            }
            try
            {
                var src = _ComposeSData(traces, Standard);
                var arrays = (MWArray[])CalcObject.CallMethod("DonatelloUnit", new Type[] { typeof(int), typeof(MWArray) }, 2, src);
                var ostructarray = (MWStructArray)arrays[0];
                var frq = (MWNumericArray)ostructarray["Frq"];
                var cp = (MWNumericArray)ostructarray["Cp"];
                var rej = (MWNumericArray)ostructarray["Rej"];
                var ct = (MWNumericArray)ostructarray["Ct"];
                var os = (MWStructArray)arrays[1];
                var s11 = (MWNumericArray)os["S11"];
                var s12 = (MWNumericArray)os["S12"];
                var s21 = (MWNumericArray)os["S21"];
                var s22 = (MWNumericArray)os["S22"];

                // Dimensions[0] is the row count. Keys are numbered from 1 to match the one-based
                // MATLAB indexing, so a 3 x 1 Frq gives FQ1, FQ2 and FQ3.
                for (var i = 0; i < frq.Dimensions[0]; i++)
                {
                    values.Add(string.Format("FQ{0}", i + 1), (double)frq[i + 1, 1]);
                }
                for (var i = 0; i < cp.Dimensions[0]; i++)
                {
                    values.Add(string.Format("CP{0}", i + 1), (double)cp[i + 1, 1]);
                }
                for (var i = 0; i < rej.Dimensions[0]; i++)
                {
                    values.Add(string.Format("RJ{0}", i + 1), (double)rej[i + 1, 1]);
                }
                for (var i = 0; i < ct.Dimensions[0]; i++)
                {
                    values.Add(string.Format("CT{0}", i + 1), (double)ct[i + 1, 1]);
                }

                // The corrected traces reuse the input's axis.
                FTraces = _MWArray2TraceCollection(traces.AxisX, s11, s12, s21, s22);
                return true;
            }
            catch (Exception e)
            {
                // After an exception the dictionary may hold the keys added so far, although false
                // is returned.
                Logger.Error("[ALG] Failed to calculate", e);
                return false;
            }
        }
        /// <summary>
        /// Needs CheckEnable and a channel loaded in VCH mode, since the first call builds VCH from
        /// the _Last_ arrays that _LoadChannel prepared.
        /// </summary>
        private bool _Cal(TraceCollection traces, out TraceCollection outtraces, double[] args = null)
        {
            outtraces = null;
            if (CurrentChannelSegs == null || CurrentChannel == null || !VCHLoaded)
            {
                return false;
            }
            if (!VCHInited)
            {
                var result = VCH.VCHBuild(_Last_Seg_Num, _Last_Seg_Points, _Last_Seg_Start, _Last_Seg_Step, _Last_Seg_Stop, _Last_Seg_DeciFactor, _Last_VCHCfg,
                    _Last_VCHSmoothArgs, _Last_VCHNoiseArgs, _Last_VCHOtherArgs);
                // A build result other than 1 leaves VCHInited false, so the build is attempted
                // again on the next call.
                if ((result as MWNumericArray).ToScalarInteger() == 1)
                {
                    VCHInited = true;
                }
                else
                    return false;

            }
            // The matrix has one row per point. Columns 0 to 3 hold the real parts of S11, S12,
            // S21 and S22, and columns 4 to 7 the imaginary parts. For example, point j of S21
            // goes to S[j, 2] and S[j, 6]. All four traces must be present with at least Points
            // samples.
            var sparm = new[] { SParameterEnum.S11, SParameterEnum.S12, SParameterEnum.S21, SParameterEnum.S22 };

            var numofpoints = (int)traces.Points;
            var S = new double[numofpoints, 8];
            for (var i = 0; i < sparm.Length; i++)
            {
                var param = sparm[i];
                var data = traces.GetTrace(param).Data;
                var ri = i + 4;
                for (var j = 0; j < numofpoints; j++)
                {
                    var x = data[j];
                    S[j, i] = x.Real;
                    S[j, ri] = x.Imaginary;
                }
            }
            var sdata = new MWNumericArray(S);
            // Missing args become two zeros.
            var interpArgs = new MWNumericArray(args == null ? new double[2] : args);
            try
            {
                // Five outputs are requested: the first four hold the parameter results and the
                // fifth is a status that must equal 1.
                var result = VCH.VCHInterpolate(5, sdata, interpArgs);
                if ((result[4] as MWNumericArray).ToScalarInteger() != 1)
                {
                    return false;
                }
                outtraces = new TraceCollection(traces);
                foreach (var trace in outtraces.Traces)
                {
                    // The parameter's numeric value minus one picks the output, so the enum values
                    // must line up with the order of the four outputs.
                    var indirection = (int)trace.Param - 1;
                    var datasets = result[indirection].ToArray() as double[,];
                    var data = new double[datasets.Length * 2];
                    for (var i = 0; i < datasets.Length; i++)
                    {
                        // Each output value is read as dB and converted to a linear magnitude with
                        // a zero imaginary part, so the phase is dropped. For example, 0 dB gives
                        // 1 and -20 dB gives 0.1. The data array interleaves real and imaginary
                        // values.
                        data[i * 2] = Math.Pow(10, datasets[0, i] / 20.0);
                        data[i * 2 + 1] = 0;
                    }
                    trace.SetSData(_LastaxisX, data);
                }
                return true;
            }
            catch (Exception e)
            {
                // The first exception is logged; later ones are only swallowed until
                // _CreateInstance clears the flag.
                if (calErrorLogged == false)
                {
                    calErrorLogged = true;
                    Logger.Error("Cal Mistake", e);
                }
            }
            return false;
        }
        /// <summary>
        /// Applies the calibration chosen by _LoadChannel or ReLoadUK, using the channel's CalMode,
        /// and always reports success.
        /// </summary>
        private bool _Cal(TraceCollection traces, out TraceCollection outtraces)
        {
            outtraces = TraceHelper.CalculteData(traces, UkTrace, CurrentChannel.CalMode);

            return true;
        }
        /// <summary>
        /// Sends the standard and measured struct to the DLL and reads back the TS fields of the
        /// second output as the new standard traces in FStdTraces, on the input axis. Any exception
        /// is logged and gives false.
        /// </summary>
        private bool _Recal(TraceCollection traces, List<bool> screws = null)
        {
            try
            {
                var tc = _ComposeSData(traces, Standard);
                MWArray[] arrays = null;
                if (screws == null)
                {
                    arrays = (MWArray[])CalcObject.CallMethod("DonatelloPondering", new Type[] { typeof(int), typeof(MWArray) }, 2, tc);
                }
                else
                {
                    var s = new MWLogicalArray(screws.ToArray());
                    arrays = (MWArray[])CalcObject.CallMethod("DonatelloDeepPondering", new Type[] { typeof(int), typeof(MWArray), typeof(MWArray) }, 2, tc, s);
                }

                var os = (MWStructArray)arrays[1];
                var s11 = (MWNumericArray)os["TS11"];
                var s12 = (MWNumericArray)os["TS12"];
                var s21 = (MWNumericArray)os["TS21"];
                var s22 = (MWNumericArray)os["TS22"];

                FStdTraces = _MWArray2TraceCollection(traces.AxisX, s11, s12, s21, s22);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("[ALG] Failed to recal", e);
                return false;
            }
        }

        /// <summary>
        /// Destroys any previous instance and resets the VCH flags before loading. For a non-VCH
        /// model named AB12 it loads ConnectString/AB12/AB12.dll and creates type AB12.Danatello.
        /// Model is only updated on success.
        /// </summary>
        protected override internal bool _LoadModel(string model)
        {
            if (CalcObject != null)
            {
                _DestroyModel();
            }

            VCHInited = false;
            VCHCalculatorInited = false;
            object calcobject = null;
            // The mode comes from the folder listing, which is refreshed for a model it lacks; a
            // folder that is no model gives false.
            if (!_Modes.ContainsKey(model)) _ListModels(out _);
            if (!_Modes.ContainsKey(model)) return false;
            // Every mode but VCH loads the module DLL. For VCH CalcObject stays null, so the
            // DLL-based Cal and Recal paths are not available.
            if (_Modes[model] != UnitMode.VCH)
            {
                try
                {
                    // The catch below covers path building; failures inside _CreateInstance
                    // already come back as null.
                    var assembly = System.IO.Path.Combine(ConnectString, model, model + ".dll");
                    calcobject = _CreateInstance(assembly, model + ".Danatello");
                    if (calcobject == null)
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("[ALG] Failed to load model=[" + model + "]", e);
                    return false;
                }

            }
            CalcObject = calcobject;
            Model = model;
            return true;
        }

        /// <summary>
        /// The flags are cleared first, and the finally block clears CalcObject and IsLoaded even
        /// when Dispose throws, whose exception is swallowed.
        /// </summary>
        private void _DestroyModel()
        {
            try
            {
                VCHInited = false;
                VCHCalculatorInited = false;

                if (CalcObject is IDisposable)
                {
                    ((IDisposable)CalcObject).Dispose();
                }
            }
            catch (Exception)
            {
                //cont.
            }
            finally
            {
                CalcObject = null;
                IsLoaded = false;
            }
        }

        /// <summary>
        /// Returns false when no model is loaded or the channel ID is not listed. Both VCH flags
        /// are reset so the next Cal and CalStatistics rebuild for this channel.
        /// </summary>
        protected virtual bool _LoadChannel(string channel)
        {
            if (string.IsNullOrWhiteSpace(Model))
            {
                return false;
            }
            VCHCalculatorInited = false;
            VCHInited = false;

            var cchannel = Channels?.FirstOrDefault(x => x.ChannelID == channel);
            // A channel that the model does not list cannot be loaded.
            if (cchannel == null) return false;

            //如果存在统计配置，那么保留和该通道一样的部分
            if (Statisticses != null)
            {
                // Merge rule: a channel entry replaces a common entry with the same Param, and a
                // common entry after a channel entry is ignored. For example, a common S21
                // followed by a channel S21 keeps the channel one, and the reverse order keeps it
                // too. For two entries of the same kind, the first one wins.
                var statisticses = new List<StatisticsConfig>();
                foreach (var st in Statisticses)
                {
                    //如果状态为公共该通道，或者为该通道里面参数
                    if (string.IsNullOrEmpty(st.Channel) || st.Channel == channel)
                    {
                        var localst = statisticses.FirstOrDefault(x => x.Param == st.Param);
                        //如果没有包含一样的参数，则直接添加
                        if (localst == null)
                        {
                            statisticses.Add(st);
                        }
                        else
                        {
                            //如果是该通道参数，则覆盖已经有的公共参数设置
                            if (string.IsNullOrEmpty(localst.Channel))
                            {
                                statisticses.Remove(localst);
                                statisticses.Add(st);
                            }
                            //如果是相同的通道，多余的不予理睬
                        }
                    }
                }
                CurrentChannelStatisticses = statisticses.ToArray();
            }
            //支持多个通道公共，默认为公共，如果不为公共则为单个通道
            var channels = Segs;

            if (channels != null)
            {
                // Segments with an empty ChannelID apply to every channel.
                channels = channels.Where(x => string.IsNullOrEmpty(x.ChannelID) || x.ChannelID == channel).ToArray();

                CurrentChannelSegs = channels.ToArray();
            }
            else
            {
                CurrentChannelSegs = null;
            }

            if (CurrentMode == UnitMode.VCH)
            {


                // VCH mode needs at least one segment, since First, Last, Max and Min are taken
                // over the filtered segments.
                _Last_Seg_Num = new MWNumericArray(channels.Count());
                _Last_Seg_Points = new MWNumericArray(channels.Select(x => x.Points).ToArray());
                _Last_Seg_Start = new MWNumericArray(channels.Select(x => x.Start).ToArray());
                _Last_Seg_Stop = new MWNumericArray(channels.Select(x => x.Stop).ToArray());
                _Last_Seg_Step = new MWNumericArray(channels.Select(x => x.Step).ToArray());
                _Last_Seg_DeciFactor = new MWNumericArray(channels.Select(x => x.Decifactor).ToArray());
                // Ratio of the largest to the smallest decimation factor among the segments.
                _Last_VCH_InterpFactorCom = new MWNumericArray(channels.Max(x => x.Decifactor) / channels.Min(x => x.Decifactor));
                _Last_F = new MWNumericArray(new[] { channels.First().Start, channels.Last().Stop });
                _Last_VCHSmoothArgs = new MWNumericArray(channels.Select(x => x.Smooth).ToArray());
                _Last_VCHNoiseArgs = new MWNumericArray(channels.Select(x => x.Noise).ToArray());
                _Last_VCHOtherArgs = new MWNumericArray(new double[0]);
                // Start 100, Stop 200 and Points 11 give [100, 10, 200].
                _Last_VCHCfg = new MWNumericArray(new[] {
                cchannel.Start,
                (cchannel.Stop-cchannel.Start)/(cchannel.Points-1),
                cchannel.Stop
             });
                _Last_InterpSpec = new MWNumericArray(new double[] { 0, 1, 1, 0 });
                // The axis is built by repeated addition and the last point is then set to Stop,
                // so rounding drift cannot move the endpoint. The example above gives 100, 110 and
                // so on up to 190, then 200.
                var Step = (cchannel.Stop - cchannel.Start) / (cchannel.Points - 1);
                var Xi = new double[cchannel.Points];
                var start = cchannel.Start;
                for (var i = 0; i < cchannel.Points - 1; i++)
                {
                    Xi[i] = start;
                    start += Step;
                }
                Xi[cchannel.Points - 1] = cchannel.Stop;
                _LastaxisX = Xi;
            }


            // Markers and limits follow the same rule as the segments, keeping common entries plus
            // this channel's, and stay null when their source is null.
            Markers = _Markers?.Where(x => x.Channel == cchannel.ChannelID || string.IsNullOrEmpty(x.Channel)).ToArray();
            Limits = _Limits?.Where(x => x.Channel == cchannel.ChannelID || string.IsNullOrEmpty(x.Channel)).ToArray();
            CurrentChannel = cchannel;
            Channel = channel;
            if (CurrentMode == UnitMode.Normal)
            {
                // The standard comes from Model-channel.s2p, falling back to Model-CH.s2p. For
                // model AB12 and channel CH1 that is AB12-CH1.s2p, then AB12-CH.s2p.
                var conf = System.IO.Path.Combine(ConnectString, Model, Model + "-" + channel + ".s2p");
                if (!File.Exists(conf))
                {
                    conf = System.IO.Path.Combine(ConnectString, Model, Model + "-" + "CH" + ".s2p");
                }
                TraceCollection tc;
                if (!TraceCollection.LoadFromTouchStone(conf, out tc))
                {
                    return false;
                }
                // Once its standard is woken, a Normal channel reads its calibration below like the
                // other modes.
                if (!_LoadChannel(channel, tc))
                {
                    return false;
                }
            }
            // A cache hit is reused. Otherwise Model-channel-uk.s2p is tried, then Model-uk.s2p. A
            // missing or unreadable file only logs and alerts, the load still succeeds, and
            // UkTrace keeps whatever it held.
            if (cchannel.CalMode != DateCalMode.NORMAL)
            {
                if (!(UK.ContainsKey(Model) && UK[Model].ContainsKey(channel)))
                {
                    var calibrate = true;
                    var ukPath = System.IO.Path.Combine(ConnectString, Model, Model + "-" + channel + "-uk.s2p");
                    if (!File.Exists(ukPath))
                    {
                        ukPath = System.IO.Path.Combine(ConnectString, Model, Model + "-uk.s2p");
                        if (!File.Exists(ukPath))
                        {
                            calibrate = false;
                        }
                    }
                    if (calibrate)
                    {
                        TraceCollection collection;
                        if (!TraceCollection.LoadFromTouchStone(ukPath, out collection))
                        {
                            Logger.Error("[PROD] Failed to load " + Model + "-" + channel + "-uk.s2p");
                            DialogHelper.ShowAlarmBox("Failed to load " + Model + "-" + channel + "-uk.s2p");
                        }
                        else
                        {
                            UkTrace = collection;

                            if (UK.ContainsKey(Model))
                            {
                                var dictionary = UK[Model];
                                if (dictionary.ContainsKey(channel))
                                {
                                    dictionary[channel] = collection;
                                }
                                else
                                {
                                    dictionary.Add(channel, collection);
                                }
                            }
                            else
                            {
                                var dict = new Dictionary<string, TraceCollection>();
                                dict.Add(channel, collection);
                                UK.Add(Model, dict);
                            }
                        }
                    }
                    else
                    {
                        Logger.Error("[PROD] " + Model + "-" + channel + "-uk.s2p is not exist");
                        DialogHelper.ShowAlarmBox(Model + "-" + channel + "-uk.s2p is not exist");
                    }
                }
                else
                {
                    UkTrace = UK[Model][channel];
                }
            }

            // Reached in all modes once the channel config was found and any Normal-mode standard
            // woke successfully.
            IsLoaded = true;
            return true;
        }

        /// <summary>
        /// Needs a DLL instance and a non-null standard, which is stored in Standard before the
        /// call. The standard fills both the TS and S fields of the struct. The channel ID goes in
        /// a one-element string array to DonatelloWake, which is asked for one output.
        /// </summary>
        protected virtual bool _LoadChannel(string channel, TraceCollection standard)
        {
            try
            {
                if (CalcObject == null)
                {
                    return false;
                }
                if (standard == null)
                {
                    return false;
                }
                Standard = standard;
                IoC.MeasureScheduler.SetStand(false);
                var Ts = _ComposeSData(standard, standard);
                var channelName = new MWStringArray(new int[] { 1 });
                channelName[new int[] { 1, 1 }] = channel;
                var resulted = CalcObject.CallMethod("DonatelloWake", new Type[] { typeof(int), typeof(MWArray), typeof(MWArray) }, 1, channelName, Ts);
                // Success requires the first output to be a true logical.
                if (resulted is MWArray[] && (bool)(MWLogicalArray)((MWArray[])resulted)[0][new[] { 1, 1 }])
                {
                    // IsLoaded is set only on a true wake result; a false result returns false and
                    // leaves IsLoaded as it was.
                    IsLoaded = true;
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // Only an exception clears IsLoaded here.
                IsLoaded = false;
                Logger.Error("[ALG] Failed to load channel=[" + channel + "]", e);
                return false;
            }
        }

        /// <summary>
        /// Returns false with an empty list when ConnectString is not an existing folder. _Modes is
        /// cleared before the rescan, so folders that disappeared drop out, and the returned names
        /// are its keys. Folder AB12 holding AB12.dll and AB12state.xlsx counts as Calrazo.
        /// </summary>
        protected virtual bool _ListModels(out string[] models)
        {
            try
            {
                var di = new DirectoryInfo(ConnectString);
                if (!di.Exists)
                {
                    models = new string[0];
                    return false;
                }
                var directories = di.EnumerateDirectories("*", SearchOption.TopDirectoryOnly);

                _Modes.Clear();

                foreach (var dir in directories)
                {
                    var dllFile = new FileInfo(System.IO.Path.Combine(dir.FullName, dir.Name + ".dll"));
                    var xlsxFile = new FileInfo(System.IO.Path.Combine(dir.FullName, dir.Name + "state.xlsx"));
                    // A folder holding both the DLL and a state.xlsx file is an Calrazo model.
                    // Otherwise vch.xlsx marks a VCH model and a plain .xlsx file marks a Normal
                    // model; a folder holding both is VCH, as _LoadState reads it.
                    if (dllFile.Exists && xlsxFile.Exists)
                    {
                        _Modes.Add(dir.Name, UnitMode.Calrazo);
                    }
                    else
                    {
                        xlsxFile = new FileInfo(System.IO.Path.Combine(dir.FullName, dir.Name + "vch.xlsx"));
                        if (xlsxFile.Exists)
                        {
                            _Modes.Add(dir.Name, UnitMode.VCH);
                        }
                        xlsxFile = new FileInfo(System.IO.Path.Combine(dir.FullName, dir.Name + ".xlsx"));
                        // The ContainsKey check stops a folder already marked VCH from being added
                        // a second time as Normal.
                        if (xlsxFile.Exists && !_Modes.ContainsKey(dir.Name))
                        {
                            _Modes.Add(dir.Name, UnitMode.Normal);
                        }
                    }
                }
                models = _Modes.Keys.ToArray();
                return true;
            }
            catch (Exception)
            {
                // An exception during the scan gives an empty list and false, and _Modes may keep
                // the folders added before it.
                models = new string[0];
                return false;
            }
        }
        #endregion
    }
}
