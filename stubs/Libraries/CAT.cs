// Stand-in for the CAT instrument library (not served by any registry): the analyzer channel
// setup as plain data, and the RF switch, a device that is not rebuilt: simulated, or a plain TCP
// connection to IP:Port.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using ChahoFW;

namespace CAT.VNA
{
    /// <summary>
    /// Holds plain data classes for the analyzer channel setup, with no behaviour. It also holds a
    /// switch that either reports itself connected without any I/O when simulated or opens a bare
    /// TCP connection and sends nothing over it.
    /// </summary>
    public enum CatVnaSweepType
    {
        Linear,
        Segment,
    }

    public enum CatVnaMarkerSearchModeEnum
    {
        Normal,
        MaxValue,
        MinValue,
    }

    public class CatVnaChannel
    {
        public int ChannelID { get; set; }
        public double Start { get; set; }
        public double Stop { get; set; }
        public int Points { get; set; }
        public double IFBW { get; set; }
        public double Power { get; set; }
        public CatVnaSweepType SweepType { get; set; }
        public bool AverageEnable { get; set; }
        public int AverageCount { get; set; }
        public List<CatVnaMeasurement> Measurements { get; set; } = new List<CatVnaMeasurement>();
        public List<CatVnaSegment> Segments { get; set; } = new List<CatVnaSegment>();
        public List<CatVnaMultipleRange> MultipleRanges { get; set; } = new List<CatVnaMultipleRange>();
    }

    public class CatVnaMeasurement
    {
        public int MeasID { get; set; }
        public SParameterEnum Param { get; set; }
        public SParameterFormatEnum Format { get; set; }
        public double PDIV { get; set; }
        public double RLEV { get; set; }
        public double RPOS { get; set; }
        public bool MarkerSearchRange { get; set; }
        public double MarkerSearchStart { get; set; }
        public double MarkerSearchStop { get; set; }
        public bool BandwithEnable { get; set; }
        public bool StatisticsEnable { get; set; }
        public List<CatVnaLimit> Limits { get; set; } = new List<CatVnaLimit>();
        public List<CatVnaMarker> Markers { get; set; } = new List<CatVnaMarker>();
    }

    public class CatVnaLimit
    {
        public int Mode { get; set; }
        public double StartX { get; set; }
        public double StopX { get; set; }
        public double StartY { get; set; }
        public double StopY { get; set; }
    }

    public class CatVnaMarker
    {
        public int ID { get; set; }
        public bool Enable { get; set; }
        public double X { get; set; }
        public CatVnaMarkerSearchModeEnum SearchMode { get; set; }
        public bool MultipleRange { get; set; }
        public int MultipleRangeID { get; set; }
        public double MultipleRangeStart { get; set; }
        public double MultipleRangeStop { get; set; }
        public double BandwithThreshold { get; set; }
    }

    public class CatVnaMultipleRange
    {
        public int MultipleRangeID { get; set; }
        public double MultipleRangeStart { get; set; }
        public double MultipleRangeStop { get; set; }
    }

    public class CatVnaSegment
    {
        public double Start { get; set; }
        public double Stop { get; set; }
        public int Points { get; set; }
        public double IFBW { get; set; }
        public double Power { get; set; }
    }
}

namespace CAT.SWITCH
{
    public class CatSwitch
    {
        private TcpClient _Client;

        public static CatSwitch CreateSwitch(string model)
        {
            return new CatSwitch() { Model = model };
        }

        public string Model { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public TimeSpan Timeout { get; set; }
        public string ConfigPath { get; set; }
        public bool IsSimulate { get; set; }
        public bool IsConnected { get; private set; }

        public bool Init()
        {
            return Connect();
        }

        /// <summary>
        /// Simulated when IsSimulate, else a TCP connection to IP:Port within Timeout.
        /// </summary>
        public bool Connect()
        {
            Term();
            if (IsSimulate)
            {
                return IsConnected = true;
            }
            var client = new TcpClient();
            try
            {
                if (client.ConnectAsync(IP, Port).Wait(Timeout))
                {
                    _Client = client;
                    return IsConnected = true;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"[Switch] Failed to connect to [{IP}:{Port}]", e);
            }
            client.Close();
            return false;
        }

        public void Term()
        {
            _Client?.Close();
            _Client = null;
            IsConnected = false;
        }
    }
}
