/*
 * Stores front and rear roll centre heights in inches and centimetres and shows the pair that
 * matches the display unit. Unlike the other unit-aware properties, it compares front and rear
 * separately, each check covering both units for that end, so a caller can tell which end changed.
 */
using TuningEngine.Enums;

namespace TuningEngine.Tune.Properties
{
    public class RollCenter
    {
        public Units DisplayUOM { get; private set; } = Units.Metric;


        public decimal FrontIN { get; set; }
        public decimal RearIN { get; set; }

        public decimal FrontCM { get; set; }
        public decimal RearCM { get; set; }

        /// <summary>
        /// Follows the same unit rule as Front and Rear: only Imperial gives "(in)", and every
        /// other value gives "(cm)".
        /// </summary>
        public string UnitLabel
        {
            get
            {
                if (this.DisplayUOM == Units.Imperial)
                    return "(in)";
                else
                    return "(cm)";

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
        /// True if either the inch or the centimetre front value differs; compare must not be null,
        /// and the rear check mirrors this.
        /// </summary>
        public bool FrontDiffersFrom(RollCenter compare)
        {
            if (FrontIN != compare.FrontIN ||
                FrontCM != compare.FrontCM)
                return true;

            return false;
        }

        public bool RearDiffersFrom(RollCenter compare)
        {
            if (RearIN != compare.RearIN ||
                RearCM != compare.RearCM)
                return true;

            return false;
        }
    }
}
