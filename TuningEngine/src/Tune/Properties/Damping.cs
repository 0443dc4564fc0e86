/*
 * Holds front and rear rebound and bump damping values; DiffersFrom is true if any of the four
 * differs from the given instance and false only when all match.
 */
namespace TuningEngine.Tune.Properties
{
    public class Damping
    {
        public decimal Rebound_Front { get; set; }
        public decimal Rebound_Rear { get; set; }

        public decimal Bump_Front { get; set; }
        public decimal Bump_Rear { get; set; }



        public bool DiffersFrom(Damping compare)
        {
            if (Rebound_Front != compare.Rebound_Front ||
                Rebound_Rear != compare.Rebound_Rear ||
                Bump_Front != compare.Bump_Front ||
                Bump_Rear != compare.Bump_Rear)
                return true;

            return false;
        }
    }
}
