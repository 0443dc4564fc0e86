/*
 * Stores front and rear ride height in both inches and centimetres and returns the pair that
 * matches the display unit. The two unit pairs are set separately and never converted here.
 * DisplayUOM changes only what Front, Rear and UnitLabel return, not the stored data or the
 * comparison.
 */
using TuningEngine.Enums;

namespace TuningEngine.Tune.Properties
{
    public class RideHeight
    {
        /// <summary>
        /// Defaults to Metric; any value other than Imperial selects the centimetre figures and the
        /// "(cm)" label.
        /// </summary>
        public Units DisplayUOM { get; private set; } = Units.Metric;


        public decimal FrontIN { get; set; }
        public decimal RearIN { get; set; }
        public decimal FrontCM { get; set; }
        public decimal RearCM { get; set; }

        public string UnitLabel
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return "(in)";

                    default:
                        return "(cm)";
                }
            }
        }

        public decimal Front
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return FrontIN;

                    default:
                        return FrontCM;
                }
            }
        }

        public decimal Rear
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return RearIN;

                    default:
                        return RearCM;
                }
            }
        }


        public void SetDisplayUOM(Units displayUOM)
        {
            this.DisplayUOM = displayUOM;
        }

        /// <summary>
        /// Compares all four stored values, so a difference in the unit not on display still
        /// returns true; compare must not be null.
        /// </summary>
        public bool DiffersFrom(RideHeight compare)
        {
            if (FrontIN != compare.FrontIN ||
                RearIN != compare.RearIN ||
                FrontCM != compare.FrontCM ||
                RearCM != compare.RearCM)
                return true;

            return false;
        }
    }
}
