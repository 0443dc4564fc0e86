/*
 * Holds integer front and rear acceleration and deceleration settings plus a split value.
 * DiffersFrom reports true as soon as any of the five differs from the given instance, which must
 * not be null.
 */
using System;

namespace TuningEngine.Tune.Properties
{
    public class Differential
    {
        public int Accel_Front { get; set; }
        public int Decel_Front { get; set; }

        public int Accel_Rear { get; set; }
        public int Decel_Rear { get; set; }

        public int Split { get; set; }


        public bool DiffersFrom(Differential compare)
        {
            if (Accel_Front != compare.Accel_Front ||
                Decel_Front != compare.Decel_Front ||
                Accel_Rear != compare.Accel_Rear ||
                Decel_Rear != compare.Decel_Rear ||
                Split != compare.Split)
                return true;

            return false;
        }
    }
}
