using ChahoFW.Device;
using Ivi.Visa;
using String = System.String;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;

namespace CALRAZO
{
    public class ZND : VNADevice
    {
        /// <summary>
        /// ReadDoubleBlock depends on this 64-bit real binary format.
        /// </summary>
        public override bool SetupVNA()
        {
            if (!IsConnected) return false;
            if (!SendCommand(":FORMat:DATA REAL,64;:FORMat:BORDer NORMal"))
            {
                _Disconnect();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Channel and axis are both queried before anything is assigned. State, AxisX and IsLoaded
        /// therefore change only when both succeed, and the previous values remain on failure.
        /// </summary>
        public override bool UpdateState(int channelid)
        {
            var ch = _QueryChannel(channelid);
            if (ch == null) return false;
            var axis = _QueryAxisX(channelid);
            if (axis == null) return false;
            State = ch;
            AxisX = axis;
            IsLoaded = true;
            return true;
        }

        /// <summary>
        /// Pairs each trace with AxisX from the last UpdateState, so UpdateState must run first for
        /// the same channel. One failed trace returns false and keeps the previous TraceCollection.
        /// With no State the result is an empty collection.
        /// </summary>
        public override bool UpdateData(int channelid)
        {
            var tc = new ChahoFW.TraceCollection();
            foreach (var trace in State?.Traces ?? new List<VnaTrace>())
            {
                var ans = ReadDoubleBlock($":CALCulate{channelid}:DATA:TRACe? '{trace.Name}',SDAT");
                if (ans == null || !ans.Any()) return false;
                var tt = new ChahoFW.Trace()
                {
                    MeasID = trace.TraceID,
                    Param=trace.Param,
                    Time=DateTime.Now
                };
                tt.SetSData(AxisX, ans);
                tc.Traces.Add(tt);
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
            var traceCatalog = ReadString($":CONFigure:CHANnel{chID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(traceCatalog)) return null;
            var traceCatalogItem = traceCatalog.Split(',');
            // The catalog alternates number and name, so "1,Trc1,2,Trc2" yields traces 1 and 2.
            // Traces that fail are skipped rather than failing the channel.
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

            var traceName = ReadString($"CONFigure:TRACe{measID}:NAME?");
            if (string.IsNullOrWhiteSpace(traceName)) return null;
            tr.Name = traceName;

            // The trace is selected first because the FORMat? query below names no trace and reads
            // the selected one.
            var selectTrace = SendCommand($":CALCulate{chID}:PARameter:SELect '{tr.Name}'");
            if (!selectTrace) return null;

            var traceParam = ReadString($":CALCulate{chID}:PARameter:MEASure? '{tr.Name}'");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            if (!Enum.TryParse<ChahoFW.SParameterEnum>(traceParam, out ChahoFW.SParameterEnum sParam)) return null;
            tr.Param = sParam;

            traceParam = ReadString($":CALCulate{chID}:FORMat?");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            if (!Enum.TryParse<ChahoFW.SParameterFormatEnum>(traceParam, out ChahoFW.SParameterFormatEnum sFormat)) return null;
            tr.Format = sFormat;

            var windowID = ReadInt($":CONFigure:TRACe:WINDow? '{tr.Name}'");
            if (!windowID.HasValue) return null;
            tr.WindowID = windowID.Value;

            traceParam = ReadString($":DISPlay:WINDow{tr.WindowID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(traceParam)) return null;
            var traceItems = traceParam.Split(',');
            var traceNameOk = false;
            // The window catalog also alternates number and name. The number paired with this
            // trace's name is used by the scale queries. If none matches, Scale keeps its
            // defaults.
            for (int i = 0; i < traceItems.Length; i += 2)
            {
                var aTrName = traceItems[i];
                var aTrType = traceItems[i + 1];
                if (aTrType == tr.Name)
                {
                    tr.TraceID = int.Parse(aTrName);
                    traceNameOk=true;
                    break;
                }
            }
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
                // An RPOSition reply of 50 is stored as 5.
                tr.Scale.RPos = rpos.Value / 10.0;
            }
            // Markers 1 to 9 are always read, enabled or not. One failed read drops the whole
            // trace.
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
        /// The stimulus comes from the first trace listed for the channel, which is selected and
        /// waited on first. Fewer than two catalog items gives null.
        /// </summary>
        protected double[] _QueryAxisX(int chID)
        {
            var measIDTrace = ReadString($":CONFigure:CHANnel{chID}:TRACe:CATalog?");
            if (string.IsNullOrWhiteSpace(measIDTrace)) return null;
            var measIDTraceItems = measIDTrace.Split(',');
            if (measIDTraceItems == null || measIDTraceItems.Length < 2) return null;
            var measID = measIDTraceItems[0];
            var traceName = (measIDTraceItems[1]);
            SendCommandAndWaitUntilDone($":CALCulate{chID}:PARameter:SELect '{traceName}'");
            var dd = ReadDoubleBlock($":CALCulate{chID}:DATA:STIMulus?");
            return dd;
        }
    }
}
