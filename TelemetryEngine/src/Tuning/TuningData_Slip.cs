/*
 * Groups slip durations by traction zone for one lap. It holds five duration records plus the lap
 * time, a deep Clone, and a lookup that maps a TractionZone to its record.
 */
using System;

namespace TelemetryEngine.Tuning
{
    public class TuningData_Slip : ICloneable
    {
        public TuningData_SlipDuration CornerEntry { get; set; } = new TuningData_SlipDuration();
        public TuningData_SlipDuration MidCorner { get; set; } = new TuningData_SlipDuration();
        public TuningData_SlipDuration CornerExit { get; set; } = new TuningData_SlipDuration();
        public TuningData_SlipDuration Acceleration { get; set; } = new TuningData_SlipDuration();
        public TuningData_SlipDuration Braking { get; set; } = new TuningData_SlipDuration();

        private decimal _lapTime = 0;
        public decimal LapTime
        {
            get { return _lapTime; }
            set
            {
                _lapTime = value;
            }
        }

        /// <summary>
        /// Every zone record is cloned as well, so the copy shares no mutable state with this
        /// object.
        /// </summary>
        public object Clone()
        {
            return new TuningData_Slip
            {
                Acceleration =(TuningData_SlipDuration) Acceleration.Clone(),
                Braking = (TuningData_SlipDuration)Braking.Clone(),
                CornerEntry = (TuningData_SlipDuration)CornerEntry.Clone(),
                CornerExit = (TuningData_SlipDuration)CornerExit.Clone(),
                LapTime = LapTime,
                MidCorner = (TuningData_SlipDuration)MidCorner.Clone(),
            };
        }

        /// <summary>
        /// Accelerating maps to Acceleration. The result is the stored object, so callers that
        /// Update or Set it change this instance; zones not listed give null.
        /// </summary>
        public TuningData_SlipDuration DurationsForTractionZone(TractionZone tractionZone)
        {
            if (tractionZone == TractionZone.CornerEntry)
                return CornerEntry;

            if (tractionZone == TractionZone.MidCorner)
                return MidCorner;

            if (tractionZone == TractionZone.CornerExit)
                return CornerExit;

            if (tractionZone == TractionZone.Accelerating)
                return Acceleration;

            if (tractionZone == TractionZone.Braking)
                return Braking;

            return null;
        }
    }
}
