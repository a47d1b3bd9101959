/*
 * Holds one unit's loaded configuration: screws, limit lines, markers, traces and state. Channels
 * are derived from the screws rather than loaded.
 */
using ChahoFW;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALRAZO
{
    public class UnitConfig : ICloneable
    {
        public string Name { get; set; }
        public string MD5 { get; set; }
        public UnitState State { get; set; }
        public UnitMode Mode { get; set; }
        public List<UnitScrewConfig> Screws { get; private set; } = new List<UnitScrewConfig>();
        public List<ChahoFW.LimitLineConfig> Limits { get; private set; } = new List<LimitLineConfig>();
        public List<ChahoFW.MarkerConfig> Markers { get; private set; } = new List<MarkerConfig>();

        public List<UnitTrace> Traces { get; private set; } = new List<UnitTrace>();
        public List<UnitChannelConfig> Channels { get; private set; } = new List<UnitChannelConfig>();

        /// <summary>
        /// Replaces Channels with one entry per distinct ChannelID among Screws. Each entry holds
        /// only its id and the screws that carry it; other channel fields keep their defaults.
        /// </summary>
        public void Init()
        {
            var chIDs = Screws.Select(x => x.ChannelID).Distinct().ToList();
            Channels = chIDs.Select(x => new UnitChannelConfig { ChannelID = x, Screws = Screws.Where(y => y.ChannelID == x).ToList() }).ToList();
        }

        /// <summary>
        /// Copies each list, and each item through its own Clone. It then rebuilds Channels so the
        /// copy's channels point at the copied screws, not the original's.
        /// </summary>
        public object Clone()
        {
            UnitConfig clone = MemberwiseClone() as UnitConfig;
            clone.Screws = new List<UnitScrewConfig>(Screws.Select(x => (UnitScrewConfig)x.Clone()));
            clone.State = (UnitState)State.Clone();
            clone.Limits = new List<LimitLineConfig>(Limits.Select(x => (LimitLineConfig)x.Clone()));
            clone.Markers = new List<MarkerConfig>(Markers.Select(x => (MarkerConfig)x.Clone()));
            clone.Traces = new List<UnitTrace>(Traces.Select(x => (UnitTrace)x.Clone()));
            clone.Init();
            return clone;
        }
    }

}
