// Stand-in for ChahoFW.Device (the station framework, not served by any registry): the analyzer
// state that the drivers read, as plain data.
using System.Collections.Generic;

namespace ChahoFW.Device
{
    public class VnaChannel
    {
        public double Start { get; set; }
        public double Stop { get; set; }
        public long Points { get; set; }
        public double IFBW { get; set; }
        public double Power { get; set; }
        public List<VnaTrace> Traces { get; } = new List<VnaTrace>();
    }

    public class VnaTrace
    {
        public int ChannelID { get; set; }
        public int MeasID { get; set; }
        public int TraceID { get; set; }
        public string Name { get; set; }
        public SParameterEnum Param { get; set; }
        public SParameterFormatEnum Format { get; set; }
        public int WindowID { get; set; }
        public VnaScale Scale { get; } = new VnaScale();
        public List<VnaMarker> Markers { get; } = new List<VnaMarker>();
    }

    public class VnaScale
    {
        public double PDiv { get; set; }
        public double RLev { get; set; }
        public double RPos { get; set; }
    }

    public class VnaMarker
    {
        public int MarkerID { get; set; }
        public double Freq { get; set; }
        public bool Enable { get; set; }
    }
}
