/*
 * Holds a single integer overall ride-height offset, defaulting to 0 and stored under the JSON key
 * "Overall", with a copy method and a one-value text dump.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class RideHeightAdjustment
    {
        [JsonProperty("Overall")]
        public int Overall { get; set; } = 0;

        public RideHeightAdjustment Clone()
        {
            return new RideHeightAdjustment()
            {
                Overall = Overall
            };
        }

        public string ToDebugString()
        {
            string rtnString = "RIDE HEIGHT SLIDER\r\n";
            rtnString += string.Format("Overall: {0}\r\n", Overall);

            return rtnString;
        }
    }
}
