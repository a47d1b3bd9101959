/*
 * Driver for the ZND analyzer, built on VNADevice's send and read helpers. SetupVNA switches block
 * replies to 64-bit binary so that trace and stimulus blocks can be read. UpdateState reads the
 * channel's sweep settings and each of its traces, with their scale and markers, and publishes
 * State and AxisX only once every read has succeeded. UpdateData then reads one data block per
 * trace of that State, so it depends on an earlier UpdateState. SetVnaState writes a channel setup
 * from a CatVnaChannel, and the calibration methods turn port lists and step strings into
 * correction commands.
 */
using ChahoFW;
using ChahoFW.Device;
using Ivi.Visa;
using String = System.String;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using static System.FormattableString;

namespace CALRAZO
{
    public class ZND : VNADevice
    {
        public override bool SetupVNA()
        {
            if (!IsConnected) return false;
            // REAL,64 makes block replies 64-bit floats as ReadDoubleBlock reads them, and BORDer
            // NORMal sets their byte order; UpdateData and _QueryAxisX read blocks in this form. A
            // failed send leaves the session closed and returns false.
            if (!SendCommand(":FORMat:DATA REAL,64;:FORMat:BORDer NORMal"))
            {
                _Disconnect();
                return false;
            }
            return true;
        }

        public override bool UpdateState(int channelid)
        {
            // Both queries finish before anything is assigned, so a failure leaves the previous
            // State and AxisX in place and IsLoaded unchanged.
            var ch = _QueryChannel(channelid);
            if (ch == null) return false;
            var axis = _QueryAxisX(channelid);
            if (axis == null) return false;
            State = ch;
            AxisX = axis;
            IsLoaded = true;
            return true;
        }

        public override bool UpdateData(int channelid)
        {
            var tc = new ChahoFW.TraceCollection();
            // A null State gives an empty collection and true. SDAT asks for the unformatted trace
            // data; any trace that returns nothing fails the whole update and keeps the previous
            // TraceCollection.
            foreach (var trace in State?.Traces ?? new List<VnaTrace>())
            {
                var ans = ReadDoubleBlock($":CALCulate{channelid}:DATA:TRACe? '{trace.Name}',SDAT");
                if (ans == null || !ans.Any()) return false;
                var tr = new ChahoFW.Trace()
                {
                    MeasID = trace.TraceID,
                    Param=trace.Param,
                    Time=DateTime.Now
                };
                // The values are paired with the stimulus axis read by the last UpdateState.
                tr.SetSData(AxisX, ans);
                tc.Traces.Add(tr);
            }
            tc.Time = DateTime.Now;
            TraceCollection = tc;
            return true;
        }
        protected VnaChannel _QueryChannel(int chID)
        {
            var ch = new VnaChannel();
            var start = ReadDouble($":SENSe{chID}:FREQuency:STARt?");
            if (!start.HasValue) return null;
            ch.Start = start.Value;
            var stop = ReadDouble($":SENSe{chID}:FREQuency:STOP?");
            if (!stop.HasValue) return null;
            ch.Stop = stop.Value;
            var points = ReadLong($":SENSe{chID}:SWEep:POINts?");
            if (!points.HasValue) return null;
            ch.Points = points.Value;
            var ifbw = ReadDouble($":SENSe{chID}:BANDwidth:RESolution?");
            if (!ifbw.HasValue) return null;
            ch.IFBW = ifbw.Value;
            var power = ReadDouble($":SOURce{chID}:POWer?");
            if (!power.HasValue) return null;
            ch.Power = power.Value;
            // The catalog lists number and name pairs, so every second item from the first is a
            // trace number: a reply 1,Trc1,2,Trc2 gives traces 1 and 2. A trace whose own query
            // fails is left out rather than failing the channel.
            var traceCatalog = ReadString($":CONFigure:CHANnel{chID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(traceCatalog)) return null;
            var traceCatalogItem = traceCatalog.Split(',');
            for (int i = 0; i < traceCatalogItem.Length; i += 2)
            {
                var traceID = int.Parse(traceCatalogItem[i]);
                var trace = _QueryTrace(chID, traceID);
                if (trace != null)
                    ch.Traces.Add(trace);
            }
            return ch;
        }

        protected VnaTrace _QueryTrace(int chID, int measID)
        {
            var tr = new VnaTrace();
            tr.ChannelID = chID;

            // The catalog number is used only to look up the trace name; TraceID comes later from
            // the window catalog.
            var traceName = ReadString($"CONFigure:TRACe{measID}:NAME?");
            if (string.IsNullOrWhiteSpace(traceName)) return null;
            tr.Name = traceName;

            // Selecting the trace comes first because the FORMat query below answers for the
            // selected trace.
            if (!SendCommand($":CALCulate{chID}:PARameter:SELect '{tr.Name}'")) return null;

            var traceParam = ReadString($":CALCulate{chID}:PARameter:MEASure? '{tr.Name}'");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            // The reply must match an enum member name exactly, case included, or the trace is
            // dropped; the same holds for the format below.
            if (!Enum.TryParse<ChahoFW.SParameterEnum>(traceParam, out ChahoFW.SParameterEnum sParam)) return null;
            tr.Param = sParam;

            traceParam = ReadString($":CALCulate{chID}:FORMat?");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            if (!Enum.TryParse<ChahoFW.SParameterFormatEnum>(traceParam, out ChahoFW.SParameterFormatEnum sFormat)) return null;
            tr.Format = sFormat;

            var windowID = ReadInt($":CONFigure:TRACe:WINDow? '{tr.Name}'");
            if (!windowID.HasValue) return null;
            tr.WindowID = windowID.Value;

            // The window catalog is again number and name pairs; the number paired with this
            // trace's name becomes TraceID, the trace's place in that window.
            traceParam = ReadString($":DISPlay:WINDow{tr.WindowID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            var traceItems = traceParam.Split(',');
            var traceNameOk = false;
            for (int i = 0; i < traceItems.Length; i += 2)
            {
                var itemNumber = traceItems[i];
                var itemName = traceItems[i + 1];
                if (itemName == tr.Name)
                {
                    tr.TraceID = int.Parse(itemNumber);
                    traceNameOk=true;
                    break;
                }
            }
            // The scale is read only when the name was found in the window catalog; otherwise it
            // keeps its initial values.
            if (traceNameOk)
            {
                var pdiv = ReadDouble($":DISPlay:WINDow{tr.WindowID}:TRACe{tr.TraceID}:Y:SCALe:PDIVision?");
                if (!pdiv.HasValue) return null;

                var rlev = ReadDouble($":DISPlay:WINDow{tr.WindowID}:TRACe{tr.TraceID}:Y:SCALe:RLEVel?");
                if (!rlev.HasValue) return null;

                var rpos = ReadDouble($":DISPlay:WINDow{tr.WindowID}:TRACe{tr.TraceID}:Y:SCALe:RPOSition?");
                if (!rpos.HasValue) return null;
                tr.Scale.PDiv = pdiv.Value;
                tr.Scale.RLev = rlev.Value;
                // The reference position is read in percent of the height and stored in divisions
                // of ten percent each: 50 becomes 5. SetVnaState multiplies by ten again when
                // writing.
                tr.Scale.RPos = rpos.Value / 10.0;
            }
            // Markers 1 to 9 are read whether or not they are enabled; one failed read discards
            // the whole trace.
            for (int i = 0; i < 9; ++i)
            {
                var en= ReadBool($":CALCulate{tr.ChannelID}:MARKer{i + 1}:STATe?");
                if (!en.HasValue) return null;
                var freq= ReadDouble($":CALCulate{tr.ChannelID}:MARKer{i + 1}:X?");
                if (!freq.HasValue) return null;
                var mk = new VnaMarker() {MarkerID=i+1,Freq=freq.Value,Enable=en.Value};
                tr.Markers.Add(mk);
            }
            return tr;
        }
        /// <summary>
        /// Writes the sweep and, for a segment sweep, its segments, then replaces the channel's
        /// traces with one per measurement, named Ch&lt;chID&gt;Tr&lt;n&gt; and shown as trace n of window
        /// chID, with its format, scale and markers. A channel with no measurements is left untouched
        /// but reported as success, as on the E5071C.
        /// </summary>
        public override bool SetVnaState(int chID, CAT.VNA.CatVnaChannel channel)
        {
            if (channel.Measurements == null || !channel.Measurements.Any())
                return true;

            // Invariant writes the numbers with a dot as decimal separator whatever the local
            // culture, so 2.5 reaches the instrument as 2.5 and not 2,5.
            if (!SendCommand(
                Invariant($":SENSe{chID}:FREQuency:STARt {channel.Start}"),
                Invariant($":SENSe{chID}:FREQuency:STOP {channel.Stop}"),
                Invariant($":SOURce{chID}:POWer {channel.Power}"),
                Invariant($":SENSe{chID}:BANDwidth:RESolution {channel.IFBW}"),
                $":SENSe{chID}:SWEep:POINts {channel.Points}"))
                return false;

            // Segments exist before the sweep turns to them. Each is start, stop, points, power,
            // segment time (0: automatic), an unused 0 and its IF bandwidth.
            if (channel.Segments != null && channel.Segments.Any())
            {
                if (!SendCommand($":SENSe{chID}:SEGMent:DELete:ALL"))
                    return false;
                for (int i = 0; i < channel.Segments.Count; i++)
                {
                    var seg = channel.Segments[i];
                    if (!SendCommand(Invariant($":SENSe{chID}:SEGMent{i + 1}:INSert {seg.Start},{seg.Stop},{seg.Points},{seg.Power},0,0,{seg.IFBW}")))
                        return false;
                }
            }

            // DELete:CALL removes all of the channel's traces, so none are left over from an
            // earlier setup before the new ones are defined.
            if (!SendCommand($":SENSe{chID}:SWEep:TYPE {channel.SweepType}", $":CALCulate{chID}:PARameter:DELete:CALL"))
                return false;

            for (int i = 0; i < channel.Measurements.Count; i++)
            {
                var m = channel.Measurements[i];
                // Trace numbers start at 1 in list order, so the third measurement on channel 2 is
                // named Ch2Tr3 and fed into trace 3 of window 2.
                var trace = i + 1;
                var name = $"Ch{chID}Tr{trace}";
                // Format and markers apply to the selected trace. The reference position is in
                // percent of the height, ten to each of the E5071C's divisions.
                if (!SendCommand(
                    $":CALCulate{chID}:PARameter:SDEFine '{name}','{m.Param}'",
                    $":DISPlay:WINDow{chID}:STATe ON",
                    $":DISPlay:WINDow{chID}:TRACe{trace}:FEED '{name}'",
                    $":CALCulate{chID}:PARameter:SELect '{name}'",
                    $":CALCulate{chID}:FORMat {m.Format}",
                    Invariant($":DISPlay:WINDow{chID}:TRACe{trace}:Y:SCALe:PDIVision {m.PDIV}"),
                    Invariant($":DISPlay:WINDow{chID}:TRACe{trace}:Y:SCALe:RLEVel {m.RLEV}"),
                    Invariant($":DISPlay:WINDow{chID}:TRACe{trace}:Y:SCALe:RPOSition {m.RPOS * 10}")))
                    return false;

                foreach (var mk in m.Markers ?? new List<CAT.VNA.CatVnaMarker>())
                {
                    if (!SendCommand($":CALCulate{chID}:MARKer{mk.ID}:STATe {mk.Enable.ToOnOff()}"))
                        return false;
                    if (!mk.Enable)
                        continue;
                    // A marker either stands at X or follows the trace's maximum or minimum.
                    var placed = mk.SearchMode == CAT.VNA.CatVnaMarkerSearchModeEnum.Normal
                        ? SendCommand(Invariant($":CALCulate{chID}:MARKer{mk.ID}:X {mk.X}"))
                        : SendCommand(
                            $":CALCulate{chID}:MARKer{mk.ID}:FUNCtion:EXECute {(mk.SearchMode == CAT.VNA.CatVnaMarkerSearchModeEnum.MaxValue ? "MAXimum" : "MINimum")}",
                            $":CALCulate{chID}:MARKer{mk.ID}:SEARch:TRACking ON");
                    if (!placed)
                        return false;
                }
            }

            // Turning continuous sweep on and then waiting for *OPC? means the call returns only
            // after the instrument has completed the commands above.
            return SendCommand($":INITiate{chID}:CONTinuous ON") && WaitUntilDone();
        }

        public override string[] UpdateCalkitList()
        {
            var kits = ReadString(":SENSe:CORRection:CKIT:CATalog?");
            // A failed read returns null; otherwise a reply such as KitA, KitB gives KitA and
            // KitB, with spaces trimmed and empty items dropped.
            return kits?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        /// <summary>
        /// A kit is selected for its connector type, so the connector type whose catalog lists the
        /// kit is looked up first.
        /// </summary>
        public override bool SelectCalkit(int chID, string calkit)
        {
            // The connector catalog is always read from channel 1, whatever chID is. Kit names are
            // compared exactly and untrimmed, and the first connector whose catalog lists the kit
            // is used; a failed kit catalog read stops with false.
            var connectors = ReadString(":SENSe1:CORRection:CONNection:CATalog?");
            foreach (var connector in connectors?.Split(',') ?? new string[0])
            {
                var kits = ReadString($":SENSe:CORRection:CKIT:CATalog? '{connector}'");
                if (kits == null)
                    return false;
                if (kits.Split(',').Contains(calkit))
                    return SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:CKIT:SELect '{connector}','{calkit}'");
            }
            return false;
        }

        /// <summary>
        /// An automatic calibration with the calibration unit's own characterization (''): full
        /// one-port over one port, TOSM over more.
        /// </summary>
        public override bool ECalibrate(int chID, string arg)
        {
            var ports = ParsePorts(arg);
            if (ports == null)
                return false;

            // For ports 1,2 the command ends in '',1,2. A command that completes still gives false
            // if the channel's correction is not on afterwards.
            return SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:AUTO '',{String.Join(",", ports)}") && IsCorrected(chID);
        }

        /// <summary>
        /// OPEN, SHORT and LOAD (the ZND's match) acquire that standard on one port, THRU between
        /// two; DONE defines the calibration over its ports, full one-port or TOSM, and computes it
        /// from the standards acquired, which turns the correction on.
        /// </summary>
        public override bool MecCalibrate(int chID, string str)
        {
            var standard = ParseStep(str, out int[] ports);
            // A step without a valid port list fails here, DONE included, before anything is sent.
            if (ports == null)
                return false;

            switch (standard)
            {
                case "OPEN":
                case "SHORT":
                case "LOAD":
                    // A wrong number of ports returns false without sending anything; LOAD 2 sends
                    // MATCh,2.
                    return ports.Length == 1 && SendCommandAndWaitUntilDone(
                        $":SENSe{chID}:CORRection:COLLect:ACQuire:SELected {(standard == "LOAD" ? "MATCh" : standard)},{ports[0]}");

                case "THRU":
                    return ports.Length == 2 && SendCommandAndWaitUntilDone(
                        $":SENSe{chID}:CORRection:COLLect:ACQuire:SELected THRough,{ports[0]},{ports[1]}");

                case "DONE":
                    // DONE 1,2 defines TOSM on ports 1,2 and DONE 1 defines FOPort on port 1;
                    // define and save go out as one line and one completion wait.
                    return SendCommandAndWaitUntilDone(
                        $":SENSe{chID}:CORRection:COLLect:METHod:DEFine 'Station',{(ports.Length == 1 ? "FOPort" : "TOSM")},{String.Join(",", ports)}",
                        $":SENSe{chID}:CORRection:COLLect:SAVE:SELected") && IsCorrected(chID);

                default:
                    return false;
            }
        }

        /// <summary>
        /// A transmission normalization between two ports: the thru is acquired and the correction
        /// computed and turned on.
        /// </summary>
        public override bool MecRTCalibrate(int chID, string str)
        {
            // Any count other than two ports fails before sending. For 1,2 the method FTRans,1,2,
            // the thru on 1,2 and the save go out as one line, and success also needs the
            // correction on afterwards.
            var ports = ParsePorts(str);
            if (ports == null || ports.Length != 2)
                return false;

            var pair = String.Join(",", ports);
            return SendCommandAndWaitUntilDone(
                $":SENSe{chID}:CORRection:COLLect:METHod:DEFine 'Station',FTRans,{pair}",
                $":SENSe{chID}:CORRection:COLLect:ACQuire:SELected THRough,{pair}",
                $":SENSe{chID}:CORRection:COLLect:SAVE:SELected") && IsCorrected(chID);
        }

        protected double[] _QueryAxisX(int chID)
        {
            // The stimulus comes from the first trace in the channel catalog: for 1,Trc1,2,Trc2
            // that is Trc1, which is selected before the stimulus query. The select's result is
            // not checked; a failed read after it returns null.
            var measIDTrace = ReadString($":CONFigure:CHANnel{chID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(measIDTrace)) return null;
            var measIDTraceItems = measIDTrace.Split(',');
            if (measIDTraceItems == null || measIDTraceItems.Length < 2) return null;
            var traceName = measIDTraceItems[1];
            SendCommandAndWaitUntilDone($":CALCulate{chID}:PARameter:SELect '{traceName}'");
            return ReadDoubleBlock($":CALCulate{chID}:DATA:STIMulus?");
        }
    }
}
