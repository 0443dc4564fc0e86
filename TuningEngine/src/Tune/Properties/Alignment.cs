/*
 * Holds wheel alignment angles and compares them with another instance in two groups, camber and
 * toe/caster. Callers can check either group alone or both together.
 */
namespace TuningEngine.Tune.Properties
{
    public class Alignment
    {
        public decimal Camber_Front { get; set; }
        public decimal Camber_Rear { get; set; }

        public decimal Toe_Front { get; set; }
        public decimal Toe_Rear { get; set; }

        public decimal Caster_Front { get; set; }


        public bool DiffersFrom_Camber(Alignment compare)
        {
            if (this.Camber_Front != compare.Camber_Front ||
                this.Camber_Rear != compare.Camber_Rear)
                return true;

            return false;
        }

        public bool DiffersFrom_ToeCaster(Alignment compare)
        {
            if (this.Toe_Front != compare.Toe_Front ||
                this.Toe_Rear != compare.Toe_Rear ||
                this.Caster_Front != compare.Caster_Front)
                return true;

            return false;
        }

        /// <summary>
        /// Checks camber first and stops at the first group that differs; returns false only when
        /// all five values match, and compare must not be null.
        /// </summary>
        public bool DiffersFrom(Alignment compare)
        {
            if (DiffersFrom_Camber(compare))
                return true;

            if (DiffersFrom_ToeCaster(compare))
                return true;

            return false;
        }
    }
}
