/*
 * Stores front and rear aero values in both pounds and kilograms and exposes whichever pair
 * matches the chosen display unit. Callers set the two pairs separately and nothing here converts
 * between them. DiffersFrom compares all four stored values whatever the display unit.
 */
using TuningEngine.Enums;

namespace TuningEngine.Tune.Properties
{
    public class Aero
    {
        /// <summary>
        /// Changed only through SetDisplayUOM; the getters below treat any value other than
        /// Imperial as metric.
        /// </summary>
        public Units DisplayUOM { get; private set; } = Units.Metric;


        public decimal FrontLB { get; set; }
        public decimal RearLB { get; set; }
        public decimal FrontKG { get; set; }
        public decimal RearKG { get; set; }

        public string UnitLabel
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return "(lb)";

                    default:
                        return "(kg)";
                }
            }
        }

        /// <summary>
        /// Front and Rear pick the stored figure by DisplayUOM: Imperial returns FrontLB, Metric
        /// returns FrontKG.
        /// </summary>
        public decimal Front
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return FrontLB;

                    default:
                        return FrontKG;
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
                        return RearLB;

                    default:
                        return RearKG;
                }
            }
        }


        public void SetDisplayUOM(Units displayUOM)
        {
            this.DisplayUOM = displayUOM;
        }

        /// <summary>
        /// compare must not be null; a change in only the unit not on display still counts as a
        /// difference.
        /// </summary>
        public bool DiffersFrom(Aero compare)
        {
            if (FrontLB != compare.FrontLB ||
                RearLB != compare.RearLB ||
                FrontKG != compare.FrontKG ||
                RearKG != compare.RearKG)
                return true;

            return false;
        }
    }
}
