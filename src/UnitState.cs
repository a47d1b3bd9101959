/*
 * Plain record of sweep settings: start and stop frequency, power, points and IF bandwidth. Clone
 * gives a separate copy.
 */
using ChahoFW.Client;
using ChahoFW.Common;
using System;

namespace CALRAZO
{
    public class UnitState : ICloneable
    {
        public double StartFreq { get; set; }
        public double StopFreq { get; set; }
        public double Power { get; set; }
        public long Points { get; set; }
        public double IFBW { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

}
