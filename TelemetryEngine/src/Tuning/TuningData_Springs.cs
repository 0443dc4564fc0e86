/*
 * Tracks suspension spring travel for one lap. TuningData_SpringExtents keeps running minimum and
 * maximum readings for four corners (OF, IF, IR, OR) and derives front, rear and combined maxima.
 * TuningData_Springs holds one extents record per traction zone plus hard acceleration and hard
 * braking, along with tyre pressures, per-corner travel-limit counts and the lap time. Readings
 * enter through Update on a zone's extents, which SpringsForTractionZone can look up, and the
 * aggregate properties read across zones afterwards.
 */
using System;

namespace TelemetryEngine.Tuning
{
    public class TuningData_SpringExtents : ICloneable
    {
        public float OF_SpringMin { get; set; } = 0;
        public float IF_SpringMin { get; set; } = 0;
        public float IR_SpringMin { get; set; } = 0;
        public float OR_SpringMin { get; set; } = 0;
        public float OF_SpringMax { get; set; } = 0;
        public float IF_SpringMax { get; set; } = 0;
        public float IR_SpringMax { get; set; } = 0;
        public float OR_SpringMax { get; set; } = 0;

        /// <summary>
        /// Largest of the two front or rear maxima. On a fresh instance these read 0, since the
        /// stored maxima start at 0.
        /// </summary>
        public float Front_SpringMax { get { return Math.Max(IF_SpringMax, OF_SpringMax); } }
        public float Rear_SpringMax { get { return Math.Max(IR_SpringMax, OR_SpringMax); } }
        public float Combined_SpringMax { get { return Math.Max(Front_SpringMax, Rear_SpringMax); } }

        /// <summary>
        /// Copies bInitialised too, so later Update calls on the clone keep extending the copied
        /// range instead of restarting it.
        /// </summary>
        public object Clone()
        {
            return new TuningData_SpringExtents
            {
                bInitialised = bInitialised,
                IF_SpringMax = IF_SpringMax,
                IF_SpringMin = IF_SpringMin,
                IR_SpringMax = IR_SpringMax,
                IR_SpringMin = IR_SpringMin,
                OF_SpringMax = OF_SpringMax,
                OF_SpringMin = OF_SpringMin,
                OR_SpringMax = OR_SpringMax,
                OR_SpringMin = OR_SpringMin
            };          
        }

        /// <summary>
        /// False until the first Update or Set. While it is false, Update takes the reading as both
        /// minimum and maximum, so the 0 defaults never enter the range: readings 5 then 3 give min
        /// 3 and max 5, not min 0.
        /// </summary>
        private bool bInitialised = false;
        
        /// <summary>
        /// Each corner's minimum and maximum are checked separately, so one reading moves both of
        /// them only on the first call.
        /// </summary>
        public void Update(float ofValue, float ifValue, float irValue, float orValue)
        {       
            if (!bInitialised || ofValue < OF_SpringMin) OF_SpringMin = ofValue;
            if (!bInitialised || ifValue < IF_SpringMin) IF_SpringMin = ifValue;
            if (!bInitialised || irValue < IR_SpringMin) IR_SpringMin = irValue;
            if (!bInitialised || orValue < OR_SpringMin) OR_SpringMin = orValue;

            if (!bInitialised || ofValue > OF_SpringMax) OF_SpringMax = ofValue;
            if (!bInitialised || ifValue > IF_SpringMax) IF_SpringMax = ifValue;
            if (!bInitialised || irValue > IR_SpringMax) IR_SpringMax = irValue;
            if (!bInitialised || orValue > OR_SpringMax) OR_SpringMax = orValue;

            bInitialised = true;
        }

        /// <summary>
        /// Arguments come per corner as min then max, in IF, IR, OF, OR order, unlike the property
        /// order. Marking the data initialised means later Update calls widen this range rather
        /// than replace it.
        /// </summary>
        public void Set(float newIFMin, float newIFMax, float newIRMin, float newIRMax, float newOFMin, float newOFMax, float newORMin, float newORMax)
        {
            OF_SpringMin = newOFMin;
            IF_SpringMin = newIFMin;
            IR_SpringMin = newIRMin;
            OR_SpringMin = newORMin;
            OF_SpringMax = newOFMax;
            IF_SpringMax = newIFMax;
            IR_SpringMax = newIRMax;
            OR_SpringMax = newORMax;
            bInitialised = true;
        }
    }

    public class TuningData_Springs : ICloneable
    {
        public TuningData_SpringExtents CornerEntry { get; set; } = new TuningData_SpringExtents();
        public TuningData_SpringExtents MidCorner { get; set; } = new TuningData_SpringExtents();
        public TuningData_SpringExtents CornerExit { get; set; } = new TuningData_SpringExtents();
        public TuningData_SpringExtents Acceleration { get; set; } = new TuningData_SpringExtents();
        public TuningData_SpringExtents Braking { get; set; } = new TuningData_SpringExtents();
        public TuningData_TyrePressures Pressures { get; set; } = new TuningData_TyrePressures();
        public TuningData_SpringExtents HardAcceleration { get; set; } = new TuningData_SpringExtents();
        public TuningData_SpringExtents HardBraking { get; set; } = new TuningData_SpringExtents();
        public int OF_TravelLimitReached { get; set; } = 0;
        public int IF_TravelLimitReached { get; set; } = 0;
        public int IR_TravelLimitReached { get; set; } = 0;
        public int OR_TravelLimitReached { get; set; } = 0;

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
        /// Takes the maximum over only CornerEntry, MidCorner, CornerExit, Acceleration and
        /// Braking. HardAcceleration and HardBraking are not included, here or in the rear and
        /// combined versions below.
        /// </summary>
        public float Front_SpringMax
        {
            get
            {
                return Math.Max(CornerEntry.Front_SpringMax,
                                Math.Max(MidCorner.Front_SpringMax, 
                                         Math.Max(CornerExit.Front_SpringMax, 
                                                  Math.Max(Acceleration.Front_SpringMax, Braking.Front_SpringMax))));
            }
        }

        public float Rear_SpringMax
        {
            get
            {
                return Math.Max(CornerEntry.Rear_SpringMax,
                                Math.Max(MidCorner.Rear_SpringMax,
                                         Math.Max(CornerExit.Rear_SpringMax,
                                                  Math.Max(Acceleration.Rear_SpringMax, Braking.Rear_SpringMax))));
            }
        }

        public float Combined_SpringMax
        {
            get
            {
                return Math.Max(CornerEntry.Combined_SpringMax,
                                Math.Max(MidCorner.Combined_SpringMax,
                                         Math.Max(CornerExit.Combined_SpringMax,
                                                  Math.Max(Acceleration.Combined_SpringMax, Braking.Combined_SpringMax))));
            }
        }

        /// <summary>
        /// The larger of the two corner counts, not their sum: OF 3 and IF 5 give 5.
        /// </summary>
        public int Front_LimitsHit { get { return Math.Max(OF_TravelLimitReached, IF_TravelLimitReached); } }
        public int Rear_LimitsHit { get { return Math.Max(IR_TravelLimitReached, OR_TravelLimitReached); } }

        public int Combined_LimitsHit { get { return Math.Max(Front_LimitsHit, Rear_LimitsHit); } }

        /// <summary>
        /// Deep copy: all seven extents records and the pressures are cloned, so changing the copy
        /// leaves this object unchanged.
        /// </summary>
        public object Clone()
        {
            return new TuningData_Springs
            {
                Acceleration = (TuningData_SpringExtents)Acceleration.Clone(),
                HardAcceleration = (TuningData_SpringExtents)HardAcceleration.Clone(),
                Braking = (TuningData_SpringExtents)Braking.Clone(),
                HardBraking = (TuningData_SpringExtents)HardBraking.Clone(),
                CornerEntry = (TuningData_SpringExtents)CornerEntry.Clone(),
                CornerExit = (TuningData_SpringExtents)CornerExit.Clone(),
                OF_TravelLimitReached = OF_TravelLimitReached,
                IF_TravelLimitReached = IF_TravelLimitReached,
                LapTime = LapTime,
                MidCorner = (TuningData_SpringExtents)MidCorner.Clone(),
                Pressures = (TuningData_TyrePressures)Pressures.Clone(),
                IR_TravelLimitReached = IR_TravelLimitReached,
                OR_TravelLimitReached = OR_TravelLimitReached
            };
        }

        /// <summary>
        /// Returns the stored record itself, so Update on it changes this object. Accelerating maps
        /// to Acceleration, HardAcceleration and HardBraking cannot be reached here, and unmatched
        /// zones give null.
        /// </summary>
        public TuningData_SpringExtents SpringsForTractionZone(TractionZone tractionZone)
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
