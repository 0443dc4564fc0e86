/*
 * Gathers all the tuning sliders into one object that serialises to JSON, with each slider under
 * an explicit key. Every slider starts as a new instance, so none is null after construction.
 * DampingRatio starts at 67 front and rear, while the others start at zero. Clone copies through
 * each slider's own Clone, and ToDebugString joins slider dumps for logging.
 */
using Newtonsoft.Json;
using TuningEngine.Tune.Sliders;

namespace TuningEngine.Tune
{
    public class TuneAdjustment
    {
        /// <summary>
        /// Keys match the property names, so renaming a property without changing its attribute
        /// keeps existing JSON readable.
        /// </summary>
        [JsonProperty("TyrePressure")]
        public TyrePressureAdjustment TyrePressure { get; set; } = new TyrePressureAdjustment();

        [JsonProperty("ToeAlignment")]
        public ToeAlignmentAdjustment ToeAlignment { get; set; } = new ToeAlignmentAdjustment();

        [JsonProperty("ARBStiffness")]
        public ARBStiffnessAdjustment ARBStiffness { get; set; } = new ARBStiffnessAdjustment();

        [JsonProperty("SpringStiffness")]
        public SpringStiffnessAdjustment SpringStiffness { get; set; } = new SpringStiffnessAdjustment();

        [JsonProperty("RideHeight")]
        public RideHeightAdjustment RideHeight { get; set; } = new RideHeightAdjustment();

        [JsonProperty("DampingStiffness")]
        public DampingStiffnessAdjustment DampingStiffness { get; set; } = new DampingStiffnessAdjustment();

        /// <summary>
        /// 67 is the starting percentage for both ends; Clone carries the current values forward
        /// rather than resetting them to 67.
        /// </summary>
        [JsonProperty("DampingRatio")]
        public DampingRatioAdjustment DampingRatio { get; set; } = new DampingRatioAdjustment() { Percent_Front = 67, Percent_Rear = 67 };

        [JsonProperty("BumpStiffness")]
        public BumpStiffnessAdjustment BumpStiffness { get; set; } = new BumpStiffnessAdjustment();

        [JsonProperty("ReboundStiffness")]
        public ReboundStiffnessAdjustment ReboundStiffness { get; set; } = new ReboundStiffnessAdjustment();

        [JsonProperty("AeroStrength")]
        public AeroStrengthAdjustment AeroStrength { get; set; } = new AeroStrengthAdjustment();

        [JsonProperty("Brake")]
        public BrakeAdjustment Brake { get; set; } = new BrakeAdjustment();

        [JsonProperty("Differential")]
        public DifferentialAdjustment Differential { get; set; } = new DifferentialAdjustment();
        
        [JsonProperty("TrackSmoothness")]
        public TrackSmoothnessAdjustment TrackSmoothness { get; set; } = new TrackSmoothnessAdjustment();

        /// <summary>
        /// Reassigns every slider from its own Clone, so the copy shares no slider objects with
        /// this instance. A slider property added to this class must be listed here too, or the
        /// copy gets a new default instead.
        /// </summary>
        public TuneAdjustment Clone()
        {
            return new TuneAdjustment()
            {
                AeroStrength = AeroStrength.Clone(),
                ARBStiffness = ARBStiffness.Clone(),
                Brake = Brake.Clone(),
                BumpStiffness = BumpStiffness.Clone(),
                DampingRatio = DampingRatio.Clone(),
                DampingStiffness = DampingStiffness.Clone(),
                Differential = Differential.Clone(),
                ReboundStiffness = ReboundStiffness.Clone(),
                RideHeight = RideHeight.Clone(),
                SpringStiffness = SpringStiffness.Clone(),
                ToeAlignment = ToeAlignment.Clone(),
                TrackSmoothness = TrackSmoothness.Clone(),
                TyrePressure = TyrePressure.Clone(),

            };
        }

        /// <summary>
        /// Concatenates slider dumps in a fixed order and puts a dashed, CRLF-terminated separator
        /// after each block except the final track smoothness one. The output therefore ends with
        /// that block's last line break.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "";
            rtnString += this.TyrePressure.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.ToeAlignment.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.ARBStiffness.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.SpringStiffness.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.RideHeight.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.DampingStiffness.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.BumpStiffness.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.ReboundStiffness.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.AeroStrength.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.Brake.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.Differential.ToDebugString() + "---------------------------------------------------\r\n";
            rtnString += this.TrackSmoothness.ToDebugString();

            return rtnString;
        }
    }
}
