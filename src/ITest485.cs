/*
 * Replaces E5071C's single block read with a query per trace, keeping UpdateState's traces and
 * axis.
 */
using ChahoFW;
using System;
using System.Linq;

namespace CALRAZO
{
    public class ITest485 : E5071C
    {
        #region Overrides of E5071C

        public override bool UpdateData(int channelid = 1)
        {
            TraceCollection tc = new TraceCollection();
            foreach (var t in State?.Traces ?? new System.Collections.Generic.List<ChahoFW.Device.VnaTrace>())
            {
                // Each trace is read alone from its own MeasID, so any empty or failed read fails
                // the whole update and leaves TraceCollection unchanged.
                double[] data = ReadDoubleBlock($":CALCulate{channelid}:TRACe{t.MeasID}:DATA:SDATA?");
                if (data == null || !data.Any())
                    return false;

                Trace tr = new Trace();
                tr.MeasID = t.MeasID;
                tr.Param = t.Param;
                tr.Time = DateTime.Now;
                tr.SetSData(AxisX, data);
                tc.Traces.Add(tr);
            }
            
            tc.Time = DateTime.Now;
            TraceCollection = tc;
            return true;
        }

        #endregion
    }
}
