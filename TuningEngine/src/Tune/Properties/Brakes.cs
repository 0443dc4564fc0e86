/*
 * Holds brake balance and pressure as integers; DiffersFrom is true when either differs from the
 * given instance, which must not be null.
 */
namespace TuningEngine.Tune.Properties
{
    public class Brakes
    {
        public int Balance { get; set; }
        public int Pressure { get; set; }


        public bool DiffersFrom(Brakes compare)
        {
            if (Balance != compare.Balance ||
                Pressure != compare.Pressure)
                return true;

            return false;
        }
    }
}
