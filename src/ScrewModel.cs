/*
 * Holds one screw's bindable tuning state, copied from a UnitScrewConfig, and maps its Value onto
 * a position scale and a percentage for display. Setting Value records that a value exists and
 * recomputes ValuePostion and ValuePoint. Changing MinT or MaxT recomputes BestValue and, once a
 * value exists, the position as well. Shared static brushes colour screw types and directions, and
 * ScrewType2Brush converts between a ScrewType and those type brushes.
 */
using ChahoFW;
using System;
using System.Windows;
using System.Windows.Media;

namespace CALRAZO
{
    public class ScrewModel : NotifyPropertyChangedObject
    {
        /// <summary>
        /// Copies every config field except Z and DefaultRecal. Value is not set here, so the MinT
        /// and MaxT setters may compute BestValue but compute no position.
        /// </summary>
        public ScrewModel(UnitScrewConfig config)
        {
            this.ScrewID = config.ScrewID;
            this.ChannelID = config.ChannelID;
            this.X = config.X;
            this.Y = config.Y;
            this.TuneAlias = config.TuneAlias;
            this.Min = config.Min;
            this.Max = config.Max;
            this.MinT = config.MinT;
            this.MaxT = config.MaxT;
            this.ScrewType = config.ScrewType;
        }

        /// <summary>
        /// ScrewType2Brush starts from these same instances, and its ConvertBack needs that because
        /// it compares brushes by instance.
        /// </summary>
        public static SolidColorBrush FQBrush { get; } = Brushes.DarkOrange;
        public static SolidColorBrush CPBrush { get; } = Brushes.LightSkyBlue;
        public static SolidColorBrush RJBrush { get; } = Brushes.MediumOrchid;
        public static SolidColorBrush CTBrush { get; } = Brushes.HotPink;
        public static SolidColorBrush UnknownBrush { get; } = Brushes.Transparent;
        public static SolidColorBrush PassBrush { get; } = Brushes.ForestGreen;
        public static SolidColorBrush UpBrush { get; } = Brushes.Blue;
        public static SolidColorBrush DownBrush { get; } = Brushes.Red;

        private static SolidColorBrush _FillUpBrush = null;
        /// <summary>
        /// Built on first read and then reused: UpBrush's colour at alpha 60 of 255, so Blue, ARGB
        /// (255,0,0,255), becomes (60,0,0,255).
        /// </summary>
        public static SolidColorBrush FillUpBrush
        {
            get
            {
                if (_FillUpBrush == null)
                {
                    var color = UpBrush.Color;
                    _FillUpBrush = new SolidColorBrush(new System.Windows.Media.Color() { A = 60, B = color.B, G = color.G, R = color.R });
                }
                return _FillUpBrush;
            }
        }
        private static SolidColorBrush _FillDownBrush = null;
        /// <summary>
        /// Same lazy scheme, built from DownBrush: Red becomes ARGB (60,255,0,0).
        /// </summary>
        public static SolidColorBrush FillDownBrush
        {
            get
            {
                if (_FillDownBrush == null)
                {
                    var color = DownBrush.Color;
                    _FillDownBrush = new SolidColorBrush(new System.Windows.Media.Color() { A = 60, B = color.B, G = color.G, R = color.R });
                }
                return _FillDownBrush;
            }
        }

        #region Prop And Field


        [ChahoProperty]
        public String ScrewID
        {
            get { return GetPropertyValue<String>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public String ChannelID
        {
            get { return GetPropertyValue<String>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public double X
        {
            get { return GetPropertyValue<double>(); }
            set { SetPropertyValue(value); }
        }
        [ChahoProperty]
        public double Y
        {
            get { return GetPropertyValue<double>(); }
            set { SetPropertyValue(value); }
        }
        [ChahoProperty]
        public ScrewType ScrewType
        {
            get { return GetPropertyValue<ScrewType>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public String TuneAlias
        {
            get { return GetPropertyValue<String>(); }
            set { SetPropertyValue(value); }
        }


        /// <summary>
        /// Setting Min or Max does not recompute the position. The change shows on the next Value
        /// change, or on the next MinT or MaxT change once a value exists.
        /// </summary>
        [ChahoProperty]
        public double Min
        {
            get { return GetPropertyValue<double>(); }
            set { SetPropertyValue(value); }
        }
        [ChahoProperty]
        public double Max
        {
            get { return GetPropertyValue<double>(); }
            set { SetPropertyValue(value); }
        }

        /// <summary>
        /// When SetPropertyValue returns true, BestValue is refreshed and, if Value has been set,
        /// the position too.
        /// </summary>
        [ChahoProperty]
        public double MinT
        {
            get { return GetPropertyValue<double>(); }
            set
            {
                if (SetPropertyValue(value))
                {
                    CheckBestValue();
                }
            }
        }
        [ChahoProperty]
        public double MaxT
        {
            get { return GetPropertyValue<double>(); }
            set
            {
                if (SetPropertyValue(value))
                {
                    CheckBestValue();
                }
            }
        }


        [ChahoProperty]
        public double Value
        {
            get { return GetPropertyValue<double>(); }
            set
            {
                // A true result records that a value exists, which lets later MinT and MaxT
                // changes recompute the position.
                if (SetPropertyValue(value))
                {
                    _IsDirty = true;
                    ValueChanged();
                }
            }
        }


        /// <summary>
        /// Positions run from 0 at Max to MaxStep at Min. Each outer zone spans LimitStep, the
        /// middle band spans twice BanlanceStep, and PointStep marks the centre. With the defaults
        /// the band covers 9 to 11 around 10.
        /// </summary>
        public double LimitStep { get; protected set; } = 9;
        public double BanlanceStep { get; protected set; } = 1;
        public double MaxStep { get; protected set; } = 20;
        public double PointStep { get; protected set; } = 10;


        /// <summary>
        /// Not raised through SetPropertyValue, so ValueChanged sends its change notice itself, as
        /// it does for ValuePoint.
        /// </summary>
        public double ValuePostion { get; set; } = 10;

        [ChahoProperty]
        public bool HighLight
        {
            get { return GetPropertyValue<bool>(); }
            set { SetPropertyValue(value); }
        }

        [ChahoProperty]
        public double BestValue
        {
            get { return GetPropertyValue<double>(); }
            protected set { SetPropertyValue(value); }
        }


        /// <summary>
        /// Distance of ValuePostion from PointStep as a percentage of PointStep, to one decimal: 0
        /// at the centre and 100 at either end.
        /// </summary>
        public double ValuePoint { get; set; }


        /// <summary>
        /// Maps Value piecewise linearly, with higher values giving lower positions, and the zones
        /// join at 9 and 11. With Min 0, Max 100, MinT 40, MaxT 60: Value 80 gives 9*20/40 = 4.5
        /// and ValuePoint 55. Value 20 gives 20-9*20/40 = 15.5, also 55. Value 50 gives 9+2*10/20 =
        /// 10 and 0.
        /// </summary>
        private void ValueChanged()
        {
            // value > regulating max
            if (Value >= Max)
            {
                // Outside the range the end position is used and ValuePoint is pinned at 100
                // without rounding.
                this.ValuePostion = 0;
                ValuePoint = 100;

            }
            // value < regulating min
            else if (Value <= Min)
            {
                this.ValuePostion = MaxStep;
                ValuePoint = 100;
            }
            else
            {
                // value > flat max
                if (Value > MaxT)
                {
                    this.ValuePostion = LimitStep * (Max - Value) / (Max - MaxT);
                }
                // value < flat min
                else if (Value < MinT)
                {
                    this.ValuePostion = MaxStep - LimitStep * (Value - Min) / (MinT - Min);
                }
                else
                {
                    this.ValuePostion = LimitStep + 2 * BanlanceStep * (MaxT - Value) / (MaxT - MinT);
                }

                ValuePoint = Math.Round((this.PointStep - this.ValuePostion) * 100 / this.PointStep, 1);
                // Positions past the centre give negative values; a position of 11 gives -10,
                // reported as 10.
                if (ValuePoint < 0)
                {
                    ValuePoint = -ValuePoint;
                }
            }
            NotifyPropertyChanged(nameof(ValuePoint));
            NotifyPropertyChanged(nameof(ValuePostion));
        }

        private void CheckBestValue()
        {
            // MinT 40 and MaxT 60 give 20 + 30 = 50.
            this.BestValue = this.MinT / 2 + this.MaxT / 2;
            // Skipped until Value has been set, so no position is computed from an unset value.
            if (_IsDirty)
            {
                ValueChanged();
            }
        }

        #endregion
        /// <summary>
        /// Set by Value's setter; nothing here clears it.
        /// </summary>
        private bool _IsDirty = false;

    }


    /// <summary>
    /// Each brush property defaults to the matching ScrewModel brush and can be replaced per
    /// converter.
    /// </summary>
    public class ScrewType2Brush : System.Windows.Data.IValueConverter
    {
        public SolidColorBrush FQBrush { get; set; } = ScrewModel.FQBrush;
        public SolidColorBrush CPBrush { get; set; } = ScrewModel.CPBrush;
        public SolidColorBrush RJBrush { get; set; } = ScrewModel.RJBrush;
        public SolidColorBrush CTBrush { get; set; } = ScrewModel.CTBrush;
        public SolidColorBrush UnknownBrush { get; set; } = ScrewModel.UnknownBrush;

        #region IValueConverter Members

        /// <summary>
        /// Input that is not a ScrewType, and any type without a case such as UNKNOWN, yields
        /// UnknownBrush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ScrewType)
            {
                switch ((ScrewType)value)
                {
                    case ScrewType.CP:
                        return CPBrush;
                    case ScrewType.FQ:
                        return FQBrush;
                    case ScrewType.RJ:
                        return RJBrush;
                    case ScrewType.CT:
                        return CTBrush;
                }
            }
            return UnknownBrush;
        }

        /// <summary>
        /// A brush of equal colour but a different instance maps to UNKNOWN. If two properties hold
        /// the same instance, the first match in the order FQ, RJ, CP, CT wins.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SolidColorBrush brush = value as SolidColorBrush;
            if (brush != null)
            {
                if (brush == FQBrush)
                {
                    return ScrewType.FQ;
                }
                else if (brush == RJBrush)
                {
                    return ScrewType.RJ;
                }
                else if (brush == CPBrush)
                {
                    return ScrewType.CP;
                }
                else if (brush == CTBrush)
                {
                    return ScrewType.CT;
                }
            }
            return ScrewType.UNKNOWN;
        }
        #endregion
    }
}
