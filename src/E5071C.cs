/*
 * Drives a network analyzer with text commands sent through the inherited SendCommand and Read
 * helpers, and reports a failed command or unreadable reply by returning false or null. SetupVNA
 * selects the binary REAL data format that the block reads rely on; the limit and segment writes
 * in SetVnaState switch to ASCII inside one command string and restore REAL at its end.
 * UpdateState reads a channel's settings, traces, markers and frequency axis into State and AxisX,
 * and UpdateData cuts its data block using both, so it must follow UpdateState for the same
 * channel. The calibration-kit methods select kits by number, and each calibration method checks
 * the result with IsCorrected.
 */
using ChahoFW;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ChahoFW.Device;
using static System.FormattableString;

namespace CALRAZO
{
    /// <summary>
    /// Implements the VNADevice operations for this analyzer; State, AxisX, IsLoaded and
    /// TraceCollection are inherited members that the methods here write.
    /// </summary>
    public class E5071C : VNADevice
    {
        #region Overrides of VNADevice

        public override bool SetupVNA()
        {
            // Without a connection nothing is sent and setup reports failure.
            if (IsConnected == false)
                return false;

            // Both format settings go in one command string, and the connection is closed if it
            // fails.
            if (SendCommand(":FORMat:DATA REAL;:FORMat:BORDer NORMal") == false)
            {
                _Disconnect();
                return false;
            }

            
            return true;
        }

        public override bool UpdateState(int channelid)
        {
            // State, AxisX and IsLoaded are assigned only after both queries succeed, so a failed
            // query leaves the earlier values in place.
            VnaChannel state = _QueryChannel(channelid);
            if (state == null)
                return false;

            double[] axis_x = _QueryAxisX(channelid);
            if (axis_x == null)
                return false;

            State = state;
            AxisX = axis_x;
            IsLoaded = true;

            List<string> commands = new List<string>();
            // These trigger and window commands run after State is stored, so their failure
            // returns false with the new state already kept.
            commands.Add(":TRIGger:SEQuence:SCOPe ACTive");
            commands.Add(":TRIGger:SEQuence:SOURce INTernal");
            commands.Add($":DISPlay:WINDow{channelid}:ACTivate");

            return SendCommand(commands.ToArray());
        }

        public override bool UpdateData(int channelid)
        {
            TraceCollection tc = new TraceCollection();
            // The MeasID list, in State order, is both the query argument and the order in which
            // the returned block is cut into traces.
            List<VnaTrace> traces = State?.Traces ?? new List<VnaTrace>();
            List<int> measures = traces.Select(x => x.MeasID).ToList();
            // The block read targets the channel asked for.
            double[] data = ReadDoubleBlock($":CALCulate{channelid}:TRACe:DATA:MSData? \"{String.Join(",", measures)}\"");
            // The block holds two values per point for each trace, so with 2 traces and 201 points
            // it must hold 2*2*201 = 804 values.
            if (data == null || data.Length != 2 * measures.Count * AxisX.Length)
                return false;

            int index = 0;
            // With 201 points each trace takes 402 values, and the trace at index 1 starts at
            // value 402.
            int chunk_size = AxisX.Length * 2;

            foreach (var t in traces)
            {
                double[] sdata = new double[chunk_size];
                // BlockCopy works in bytes, so the offset and length are scaled by sizeof(double):
                // index 1 with 402 values per trace starts at byte 402*1*8 = 3216.
                Buffer.BlockCopy(data, chunk_size* index * sizeof(double), sdata, 0, chunk_size * sizeof(double));
                if (data == null || !data.Any())
                    return false;

                Trace tr = new Trace();
                tr.MeasID = t.MeasID;
                tr.Param = t.Param;
                tr.Time = DateTime.Now;
                tr.SetSData(AxisX, sdata);
                tc.Traces.Add(tr);
                index++;
            }

            tc.Time = DateTime.Now;
            TraceCollection = tc;
            return true;
        }

        /// <summary>
        /// Reads start, stop, points, IF bandwidth and power in that order; any of these reads that
        /// fails makes the whole channel null.
        /// </summary>
        protected VnaChannel _QueryChannel(int chID)
        {
            VnaChannel channel = new VnaChannel();
            double? start = ReadDouble($":SENSe{chID}:FREQuency:STARt?");
            if (start.HasValue == false)
                return null;

            channel.Start = start.Value;
            double? stop = ReadDouble($":SENSe{chID}:FREQuency:STOP?");
            if (stop.HasValue == false)
                return null;

            channel.Stop = stop.Value;
            long? points = ReadLong($":SENSe{chID}:SWEep:POINts?");
            if (points.HasValue == false)
                return null;

            channel.Points = points.Value;
            double? ifbw = ReadDouble($":SENSe{chID}:BANDwidth:RESolution?");
            if (ifbw.HasValue == false)
                return null;

            channel.IFBW = ifbw.Value;
            double? power = ReadDouble($":SOURce{chID}:POWer?");
            if (power.HasValue == false)
                return null;

            channel.Power = power.Value;
            int? numOfTrace = ReadInt($":CALCulate{chID}:PARameter:COUNt?");
            if (numOfTrace.HasValue == false)
                return null;

            // Trace numbers run from 1 to the reported count, and a trace whose query fails is
            // left out instead of failing the channel.
            for (int i = 0; i < numOfTrace.Value; i++)
            {
                VnaTrace trace = _QueryTrace(chID, i+1);
                if (trace != null)
                    channel.Traces.Add(trace);
            }

            return channel;
        }

        /// <summary>
        /// Builds one trace from its parameter, format, scale and markers; any failed or unparsable
        /// reply returns null.
        /// </summary>
        protected VnaTrace _QueryTrace(int chID, int measID)
        {
            VnaTrace trace = new VnaTrace();
            trace.ChannelID = chID;
            trace.MeasID = measID;
            trace.Name = $"Tr{measID}";
            // query parameter
            string param = ReadString($":CALCulate{chID}:PARameter{measID}:DEFine?");
            if (string.IsNullOrWhiteSpace(param))
                return null;

            SParameterEnum param_enum;
            // The reply must be the text of an SParameterEnum member, and this TryParse overload
            // compares names case-sensitively.
            if (Enum.TryParse(param, out param_enum) == false)
                return null;

            trace.Param = param_enum;
            // query format
            param = ReadString($":CALCulate{chID}:TRACe{measID}:FORMat?");
            if (string.IsNullOrWhiteSpace(param))
                return null;

            SParameterFormatEnum fmt_enum;
            if (Enum.TryParse(param, out fmt_enum) == false)
                return null;

            trace.Format = fmt_enum;
            // The window number is taken to equal the channel number, as the scale queries below
            // address WINDow{chID}.
            trace.WindowID = chID;
            // query scale
            double? pdiv = ReadDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:PDIVision?");
            if (pdiv.HasValue == false)
                return null;

            double? rlev = ReadDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RLEVel?");
            if (rlev.HasValue == false)
                return null;

            double? rpos = ReadDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RPOSition?");
            if (rpos.HasValue == false)
                return null;

            trace.Scale.PDiv = pdiv.Value;
            trace.Scale.RLev = rlev.Value;
            trace.Scale.RPos = rpos.Value;
            // query marker
            for (int i = 0; i < 9; i++)
            {
                // Markers 1 to 9 are read whether enabled or not, and a failed read on any of them
                // discards the whole trace.
                bool? mkEnable = ReadBool($":CALCulate{chID}:TRACe{measID}:MARKer{i + 1}:STATe?");
                if (mkEnable.HasValue == false)
                    return null;

                double? mkx = ReadDouble($":CALCulate{chID}:TRACe{measID}:MARKer{i + 1}:X?");
                if (mkx.HasValue == false)
                    return null;

                VnaMarker marker = new VnaMarker();
                marker.MarkerID = i + 1;
                marker.Freq = mkx.Value;
                marker.Enable = mkEnable.Value;
                trace.Markers.Add(marker);
            }

            return trace;
        }

        protected double[] _QueryAxisX(int chID)
        {
            // The axis of trace 1 serves as the channel's axis for every trace in UpdateData.
            return ReadDoubleBlock($":CALCulate{chID}:TRACe1:DATA:XAXis?");
        }
        #endregion

        #region Overrides of VNADevice

        /// <summary>
        /// Writes a channel's settings, then each measurement's definition, scale, markers and
        /// limits, then averaging and segments, and starts continuous sweeps; the first failed
        /// command stops it with false.
        /// </summary>
        public override bool SetVnaState(int chID, CAT.VNA.CatVnaChannel channel)
        {
            // With no measurements nothing is sent and the call counts as a success.
            if (channel.Measurements == null || !channel.Measurements.Any())
                return true;

            // From here commands address channel.ChannelID, not the chID argument.
            chID = channel.ChannelID;
            // The trace count is set first so that trace numbers 1 to n exist before they are
            // defined below.
            if (SendCommand($":CALCulate{chID}:PARameter:COUNt {channel.Measurements.Count}") == false)
                return false;

            // Invariant formats the doubles with a '.' decimal point whatever the current culture
            // is.
            if(SendCommand(
                Invariant($":SENSe{chID}:FREQuency:STARt {channel.Start}"),
                Invariant($":SENSe{chID}:FREQuency:STOP {channel.Stop}"),
                Invariant($":SOURce{chID}:POWer {channel.Power}"),
                Invariant($":SENSe{chID}:BANDwidth:RESolution {channel.IFBW}"),
                $":SENSe{chID}:SWEep:POINts {channel.Points}",
                $":SENSe{chID}:SWEep:TYPE {channel.SweepType}") == false)
                return false;

            for(int i=0; i< channel.Measurements.Count; i++)
            {
                CAT.VNA.CatVnaMeasurement m = channel.Measurements[i];
                // Measurements map to trace numbers by list position, the first becoming trace 1.
                int measID = i + 1;
                if (SendCommand(
                    $":CALCulate{chID}:PARameter{measID}:DEFine {m.Param.ToString()}",
                    $":CALCulate{chID}:TRACe{measID}:FORMat {m.Format.ToString()}",
                    Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:PDIVision {m.PDIV}"),
                    Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RLEVel {m.RLEV}"),
                    Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RPOSition {m.RPOS}"),
                    $":CALCulate{chID}:TRACe{measID}:FUNCtion:DOMain:COUPle OFF",
                    $":CALCulate{chID}:TRACe{measID}:MARKer:COUPle OFF",
                    $":CALCulate{chID}:TRACe{measID}:MARKer:FUNCtion:DOMain:COUPle OFF") == false)
                    return false;

                if (SendCommand($":CALCulate{chID}:TRACe{measID}:MARKer:FUNCtion:DOMain:STATe {m.MarkerSearchRange.ToOnOff()}") == false)
                    return false;

                // The search start and stop are sent only when range search was switched on just
                // before.
                if(m.MarkerSearchRange == true)
                {
                    if (SendCommand(
                        Invariant($":CALCulate{chID}:TRACe{measID}:MARKer:FUNCtion:DOMain:STARt {m.MarkerSearchStart}"),
                        Invariant($":CALCulate{chID}:TRACe{measID}:MARKer:FUNCtion:DOMain:STOP {m.MarkerSearchStop}")) == false)
                        return false;
                }

                if(m.Limits!=null && m.Limits.Any())
                {
                    StringBuilder sb = new StringBuilder();
                    // The limit table is sent as ASCII values inside the same command string,
                    // which ends by restoring the REAL format used by block reads.
                    sb.Append($":FORMat:DATA ASCii;:CALCulate{chID}:TRACe{measID}:LIMit:DATA ");
                    // The table is the limit count followed by five values per limit: mode, start
                    // X, stop X, start Y, stop Y.
                    sb.Append($"{m.Limits.Count},");
                    foreach (var l in m.Limits)
                    {
                        sb.Append($"{(int)l.Mode},");
                        sb.Append(Invariant($"{l.StartX},"));
                        sb.Append(Invariant($"{l.StopX},"));
                        sb.Append(Invariant($"{l.StartY},"));
                        sb.Append(Invariant($"{l.StopY},"));
                    }
                    // Drops the comma after the last value, so one limit yields "1,m,sx,ex,sy,ey"
                    // with no trailing comma.
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(";:FORMat:DATA REAL");
                    if (SendCommand(sb.ToString()) == false)
                        return false;
                }

                if(m.Markers!=null && m.Markers.Any())
                {
                    for(int j=0; j< m.Markers.Count;j++)
                    {
                        CAT.VNA.CatVnaMarker mk = m.Markers[j];
                        // Marker numbers come from mk.ID, not from the marker's place in the list.
                        int markerID = mk.ID;
                        if (SendCommand(
                            $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:STATe {mk.Enable.ToOnOff()}") == false)
                            return false;

                        if (mk.Enable)
                        {
                            if (mk.SearchMode == CAT.VNA.CatVnaMarkerSearchModeEnum.Normal)
                            {
                                if (SendCommand(
                                    Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:X {mk.X}"),
                                    $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:TRACking OFF") == false)
                                    return false;
                            }
                            else
                            {
                                if (SendCommand(
                                    $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:TYPE {_MarkerSearchModeEnum2String(mk.SearchMode)}",
                                    $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:TRACking ON",
                                    $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:STATe {mk.MultipleRange.ToOnOff()}") == false)
                                    return false;

                                if (mk.MultipleRange)
                                {
                                    // A range with the marker's MultipleRangeID is looked up in
                                    // the channel; when none is found or the list is null, the
                                    // range values stored on the marker are sent.
                                    var msr = channel.MultipleRanges?.FirstOrDefault(x => x.MultipleRangeID == mk.MultipleRangeID);
                                    if (msr!=null)
                                    {
                                        if (SendCommand(
                                            $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:RANGe {msr.MultipleRangeID}",
                                            Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:STARt {msr.MultipleRangeID},{msr.MultipleRangeStart}"),
                                            Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:STOP {msr.MultipleRangeID},{msr.MultipleRangeStop}")) == false)
                                            return false;
                                    }
                                    else
                                    {
                                        if (SendCommand(
                                            $":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:RANGe {mk.MultipleRangeID}",
                                            Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:STARt {mk.MultipleRangeID},{mk.MultipleRangeStart}"),
                                            Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:FUNCtion:DOMain:MULTiple:STOP {mk.MultipleRangeID},{mk.MultipleRangeStop}")) == false)
                                            return false;
                                    }

                                }
                            }

                            // The bandwidth threshold is sent for every enabled marker, whatever
                            // its search mode.
                            if (SendCommand(
                                Invariant($":CALCulate{chID}:TRACe{measID}:MARKer{markerID}:BWIDth:THReshold {mk.BandwithThreshold}")) == false)
                                return false;
                        }
                    }
                }

                // Bandwidth display is set on marker 1 only, once per measurement.
                if (SendCommand($":CALCulate{chID}:TRACe{measID}:MARKer1:BWIDth:STATe {m.BandwithEnable.ToOnOff()}") == false)
                    return false;

                if (SendCommand($":CALCulate{chID}:TRACe{measID}:MSTatistics {m.StatisticsEnable.ToOnOff()}") == false)
                    return false;
            }

            if (SendCommand($":SENSe{chID}:AVERage:STATe {channel.AverageEnable.ToOnOff()}") == false)
                return false;

            // The average count is sent only when averaging is on.
            if(channel.AverageEnable == true)
            {
                if (SendCommand($":SENSe{chID}:AVERage:COUNt {channel.AverageCount}") == false)
                    return false;
            }

            if(channel.Segments!=null && channel.Segments.Any())
            {
                StringBuilder sb = new StringBuilder();
                // The fixed values before the segment count are sent unchanged; each segment then
                // adds start, stop, points, IF bandwidth and power, and the REAL format is
                // restored at the end.
                sb.Append($":DISPlay:WINDow{chID}:X:SPACing LINear;:FORMat:DATA ASCii;:SENSe{chID}:SEGMent:DATA 5,0,1,1,0,0,{channel.Segments.Count}");
                for(int i=0; i< channel.Segments.Count; i++)
                {
                    CAT.VNA.CatVnaSegment seg = channel.Segments[i];
                    sb.Append(Invariant($",{seg.Start},{seg.Stop},{seg.Points},{seg.IFBW},{seg.Power}"));
                }
                sb.Append(";:FORMat:DATA REAL");
                if (SendCommand(sb.ToString()) == false)
                    return false;
            }
            
            // Sweeping is set continuous and the call waits for the analyzer to finish before
            // reporting success.
            if (SendCommand($":INITiate{chID}:CONTinuous ON") == false)
                return false;

            if (WaitUntilDone() == false)
                return false;

            return true;
        }

        /// <summary>
        /// Kits are numbered from 1: each is selected on channel 1 to read its label, up to the
        /// first number the analyzer does not keep, and the kit selected before is selected again.
        /// </summary>
        public override string[] UpdateCalkitList()
        {
            // The current kit is saved so it can be selected again after the scan.
            int? selected = ReadInt(":SENSe1:CORRection:COLLect:CKIT?");
            if (selected.HasValue == false)
                return null;

            List<string> kits = new List<string>();
            // The analyzer holds 30 kits at the most.
            for (int i = 1; i <= 30; i++)
            {
                if (SendCommand($":SENSe1:CORRection:COLLect:CKIT {i}") == false)
                    return null;

                // When the read-back number differs from the one just sent, that kit number is
                // taken as not kept and the scan stops.
                if (ReadInt(":SENSe1:CORRection:COLLect:CKIT?") != i)
                    break;

                string label = ReadString(":SENSe1:CORRection:COLLect:CKIT:LABel?");
                if (label == null)
                    return null;

                kits.Add(label);
            }

            // Restoring the kit selected before the scan is required; if it fails the list is
            // discarded.
            if (SendCommandAndWaitUntilDone($":SENSe1:CORRection:COLLect:CKIT {selected.Value}") == false)
                return null;

            return kits.ToArray();
        }

        public override bool SelectCalkit(int chID, string calkit)
        {
            string[] kits = UpdateCalkitList();
            // The kit number is the list position plus one, as the list is built from kit 1 upward
            // without gaps; with duplicate labels the first match is used.
            int index = kits == null ? -1 : Array.IndexOf(kits, calkit);
            if (index < 0)
                return false;

            // The kit list is read on channel 1, but the selection is made on chID.
            return SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:CKIT {index + 1}");
        }

        /// <summary>
        /// One port gives a 1-port calibration and n ports a full n-port one; the ECal module turns
        /// the correction on when it is done.
        /// </summary>
        public override bool ECalibrate(int chID, string arg)
        {
            int[] ports = ParsePorts(arg);
            if (ports == null)
                return false;

            // Ports {1,2} give ":SENSe1:CORRection:COLLect:ECAL:SOLT2 1,2" on channel 1; the call
            // succeeds only if IsCorrected then reports true.
            return SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:ECAL:SOLT{ports.Length} {String.Join(",", ports)}")
                && IsCorrected(chID);
        }

        /// <summary>
        /// OPEN, SHORT and LOAD measure that standard on one port, THRU between two ports in both
        /// directions; DONE chooses the full calibration over its ports and computes it from the
        /// standards measured, which turns the correction on.
        /// </summary>
        public override bool MecCalibrate(int chID, string str)
        {
            // ParseStep yields the standard name and its ports, and a null port list fails the
            // step before anything is sent.
            string standard = ParseStep(str, out int[] ports);
            if (ports == null)
                return false;

            switch (standard)
            {
                case "OPEN":
                case "SHORT":
                case "LOAD":
                    // A single-port standard needs exactly one port, so "LOAD" with two ports
                    // returns false unsent.
                    return ports.Length == 1 && SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:{standard} {ports[0]}");

                case "THRU":
                    // Ports {1,2} send THRU 1,2 and then THRU 2,1.
                    return ports.Length == 2 && SendCommandAndWaitUntilDone(
                        $":SENSe{chID}:CORRection:COLLect:THRU {ports[0]},{ports[1]}",
                        $":SENSe{chID}:CORRection:COLLect:THRU {ports[1]},{ports[0]}");

                case "DONE":
                    // Ports {1,2,3} send METHod:SOLT3 1,2,3 and then SAVE, after which IsCorrected
                    // must report true.
                    return SendCommandAndWaitUntilDone(
                        $":SENSe{chID}:CORRection:COLLect:METHod:SOLT{ports.Length} {String.Join(",", ports)}",
                        $":SENSe{chID}:CORRection:COLLect:SAVE") && IsCorrected(chID);

                default:
                    return false;
            }
        }

        /// <summary>
        /// A response (thru) calibration between two ports: the thru is measured and the correction
        /// computed and turned on.
        /// </summary>
        public override bool MecRTCalibrate(int chID, string str)
        {
            int[] ports = ParsePorts(str);
            if (ports == null || ports.Length != 2)
                return false;

            string pair = String.Join(",", ports);
            // The method is set before the thru is measured, and SAVE then computes the correction
            // from it.
            return SendCommandAndWaitUntilDone(
                $":SENSe{chID}:CORRection:COLLect:METHod:THRU {pair}",
                $":SENSe{chID}:CORRection:COLLect:THRU {pair}",
                $":SENSe{chID}:CORRection:COLLect:SAVE") && IsCorrected(chID);
        }

        /// <summary>
        /// Maps the search modes to their command keywords; any other mode gives an empty string.
        /// </summary>
        protected string _MarkerSearchModeEnum2String(CAT.VNA.CatVnaMarkerSearchModeEnum mode)
        {
            switch (mode)
            {
                case CAT.VNA.CatVnaMarkerSearchModeEnum.MaxValue:
                    return "MAXimum";

                case CAT.VNA.CatVnaMarkerSearchModeEnum.MinValue:
                    return "MINimum";

                default:
                    return "";
            }
        }

        #endregion
    }
}
