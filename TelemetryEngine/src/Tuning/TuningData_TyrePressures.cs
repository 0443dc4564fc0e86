/*
 * Records the lowest and highest tyre pressure seen at each of the four corners FL, FR, RL and RR.
 * Update widens the ranges reading by reading, while Set overwrites them. Clone copies the ranges
 * together with the initialised flag.
 */
using System;

namespace TelemetryEngine.Tuning
{
    public class TuningData_TyrePressures : ICloneable
    {
        public float FL_PressureMin { get; set; } = 0;
        public float FR_PressureMin { get; set; } = 0;
        public float RL_PressureMin { get; set; } = 0;
        public float RR_PressureMin { get; set; } = 0;
        public float FL_PressureMax { get; set; } = 0;
        public float FR_PressureMax { get; set; } = 0;
        public float RL_PressureMax { get; set; } = 0;
        public float RR_PressureMax { get; set; } = 0;

        public object Clone()
        {
            return new TuningData_TyrePressures
            {
                bInitialised = bInitialised,
                FL_PressureMax = FL_PressureMax,
                FL_PressureMin = FL_PressureMin,
                FR_PressureMax = FR_PressureMax,
                FR_PressureMin = FR_PressureMin,
                RL_PressureMax = RL_PressureMax,
                RL_PressureMin = RL_PressureMin,
                RR_PressureMax = RR_PressureMax,
                RR_PressureMin = RR_PressureMin
            };
        }

        /// <summary>
        /// While false, Update seeds both minimum and maximum from the reading instead of comparing
        /// against the 0 defaults: readings 28 then 30 give min 28 and max 30, not min 0.
        /// </summary>
        private bool bInitialised = false;

        /// <summary>
        /// Each corner's minimum and maximum are checked on their own. A lower or higher reading
        /// replaces them, and an equal one leaves them as they are.
        /// </summary>
        public void Update(float flValue, float frValue, float rlValue, float rrValue)
        {
            if (!bInitialised || flValue < FL_PressureMin) FL_PressureMin = flValue;
            if (!bInitialised || frValue < FR_PressureMin) FR_PressureMin = frValue;
            if (!bInitialised || rlValue < RL_PressureMin) RL_PressureMin = rlValue;
            if (!bInitialised || rrValue < RR_PressureMin) RR_PressureMin = rrValue;

            if (!bInitialised || flValue > FL_PressureMax) FL_PressureMax = flValue;
            if (!bInitialised || frValue > FR_PressureMax) FR_PressureMax = frValue;
            if (!bInitialised || rlValue > RL_PressureMax) RL_PressureMax = rlValue;
            if (!bInitialised || rrValue > RR_PressureMax) RR_PressureMax = rrValue;

            bInitialised = true;
        }

        /// <summary>
        /// Unlike the spring extents' Set, arguments come as all four minimums, then all four
        /// maximums. Set also marks the data initialised, so later Update calls extend these values
        /// rather than replace them.
        /// </summary>
        public void Set(float newFLMin, float newFRMin, float newRLMin, float newRRMin, float newFLMax, float newFRMax, float newRLMax, float newRRMax)
        {
            FL_PressureMin = newFLMin;
            FR_PressureMin = newFRMin;
            RL_PressureMin = newRLMin;
            RR_PressureMin = newRRMin;
            FL_PressureMax = newFLMax;
            FR_PressureMax = newFRMax;
            RL_PressureMax = newRLMax;
            RR_PressureMax = newRRMax;
            bInitialised = true;
        }
    }
}
