// Stand-in for ChahoFW's client side (the station framework, not served by any registry): the
// S-parameter chart's interface and data, and the alarm dialog. The chart itself is a WPF control
// of the station's window and is not rebuilt.
using System.Collections.Generic;
using System.Threading.Tasks;
using ChahoFW.UIControlsLibrary;

namespace ChahoFW.Client.Chart
{
    public interface ISParaChart
    {
        IEnumerable<TraceConfig> TraceCollection { get; }

        Task SetTraces(IEnumerable<TraceConfig> traces);

        Task AddTraces(IEnumerable<TraceConfig> traces);

        Task UpdateTraceData(IEnumerable<TraceData> traces);

        Task SetAxisX(double[] axisX);

        Task UpdateIFBWAsync(double ifbw);

        Task ClearAllLimitLines();

        Task ClearAllMarkers();

        Task AddLimitLinesAsync(IEnumerable<LimitLineConfig> lines);

        Task AddMarkersAsync(IEnumerable<MarkerConfig> markers);
    }

    /// <summary>
    /// Data of one chart trace, with its statistics when they are computed.
    /// </summary>
    public class TraceData
    {
        public int MeasID { get; set; }
        public SParameterEnum SParam { get; set; }
        public double[] X { get; set; }
        public double[] Y { get; set; }
        public bool Statistics { get; set; }
        public double P2p { get; set; }
        public double Mean { get; set; }
        public double Dev { get; set; }
    }
}

namespace ChahoFW.UIControlsLibrary
{
    /// <summary>
    /// How one chart trace is drawn.
    /// </summary>
    public class TraceConfig
    {
        public int MeasID { get; set; }
        public SParameterEnum Param { get; set; }
        public SParameterFormatEnum Format { get; set; }
        public double PDIV { get; set; }
        public double RLEV { get; set; }
        public int RPOS { get; set; }
        public bool IsStand { get; set; }
    }
}

namespace ChahoFW.Client.Views
{
    public static class DialogHelper
    {
        /// <summary>
        /// The alarm dialog of the station's window; here the text is logged.
        /// </summary>
        public static void ShowAlarmBox(string text)
        {
            Logger.Error($"[ALARM] {text}");
        }
    }
}
