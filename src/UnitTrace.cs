/*
 * Pairs an S-parameter with its display format; Clone gives a separate copy.
 */
using ChahoFW;
using OfficeOpenXml;
using System;

namespace CALRAZO
{
    public class UnitTrace : ICloneable
    {
        public SParameterEnum Param { get; set; }

        public SParameterFormatEnum Format { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

}
