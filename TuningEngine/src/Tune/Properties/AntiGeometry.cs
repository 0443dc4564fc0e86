/*
 * Holds anti-dive and anti-squat percentages with a separate comparison for each, so callers can
 * detect a change in one without the other; compare must not be null in either check.
 */
namespace TuningEngine.Tune.Properties
{
    public class AntiGeometry
    {
        public decimal AntiDivePct { get; set; }


        public decimal AntiSquatPct { get; set; }



        public bool DiveDiffersFrom(AntiGeometry compare)
        {
            if (AntiDivePct != compare.AntiDivePct)
                return true;
            
            return false;
        }


        public bool SquatDiffersFrom(AntiGeometry compare)
        {
            if (AntiSquatPct != compare.AntiSquatPct)
                return true;
            
            return false;
        }

    }
}
