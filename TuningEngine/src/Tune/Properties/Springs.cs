/*
 * Stores front and rear spring rates in pound-force per inch and kilogram-force per millimetre,
 * and returns the pair for the current display unit with a matching label. This class does not
 * keep the two unit pairs in step. DiffersFrom looks at all four values regardless of unit.
 */
using TuningEngine.Enums;

namespace TuningEngine.Tune.Properties
{
    public class Springs
    {
        /// <summary>
        /// Set only through SetDisplayUOM; Imperial selects the lb/in values and any other value
        /// the kgf/mm ones.
        /// </summary>
        public Units DisplayUOM { get; private set; } = Units.Metric;


        public decimal FrontLB_IN { get; set; }
        public decimal RearLB_IN { get; set; }
        public decimal FrontKG_MM { get; set; }
        public decimal RearKG_MM { get; set; }


        public string UnitLabel
        {
            get
            {
                switch (this.DisplayUOM)
                {
                    case Units.Imperial:
                        return "(lb/in)";

                    default:
                        return "(kgf/mm)";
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
                        return FrontLB_IN;

                    default:
                        return FrontKG_MM;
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
                        return RearLB_IN;

                    default:
                        return RearKG_MM;
                }
            }
        }


        public void SetDisplayUOM(Units displayUOM)
        {
            this.DisplayUOM = displayUOM;
        }


        /// <summary>
        /// A change in just one unit's figure counts as a difference even when the displayed values
        /// match; compare must not be null.
        /// </summary>
        public bool DiffersFrom(Springs compare)
        {
            if (FrontLB_IN != compare.FrontLB_IN ||
                RearLB_IN != compare.RearLB_IN ||
                FrontKG_MM != compare.FrontKG_MM ||
                RearKG_MM != compare.RearKG_MM)
                return true;

            return false;
        }
    }
}
