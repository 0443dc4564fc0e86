/*
 * Holds front and rear aero strength slider percentages, keyed in JSON by explicit names that
 * match the properties, with a copy method and a text dump.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class AeroStrengthAdjustment
    {
        [JsonProperty("Percent_Front")]
        public decimal Percent_Front { get; set; }


        [JsonProperty("Percent_Rear")]
        public decimal Percent_Rear { get; set; }


        /// <summary>
        /// Returns a separate instance, so edits to either object leave the other unchanged.
        /// </summary>
        public AeroStrengthAdjustment Clone()
        {
            return new AeroStrengthAdjustment()
            {
                Percent_Front = Percent_Front,
                Percent_Rear = Percent_Rear
            };
        }

        /// <summary>
        /// Writes a heading, then front and rear percentages on CRLF-terminated lines.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "AERO STRENGTH SLIDER\r\n";
            rtnString += string.Format("Percent_Front: {0}\r\n", Percent_Front);
            rtnString += string.Format("Percent_Rear: {0}\r\n", Percent_Rear);

            return rtnString;
        }
    }
}
