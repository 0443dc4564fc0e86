/*
 * Holds front and rear anti-roll bar values; DiffersFrom is true when either value differs from
 * the given instance, which must not be null.
 */
namespace TuningEngine.Tune.Properties
{
    public class ARB
    {
        public decimal Front { get; set; }
        public decimal Rear { get; set; }


        public bool DiffersFrom(ARB compare)
        {
            if (Front != compare.Front ||
                Rear != compare.Rear)
                return true;

            return false;
        }
    }
}
