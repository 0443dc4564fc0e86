/*
 * Holds front and rear toe slider values in degrees, keyed in JSON by explicit names, with a copy
 * method and a text dump.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class ToeAlignmentAdjustment
    {
        [JsonProperty("Degrees_Front")]
        public decimal Degrees_Front { get; set; }


        [JsonProperty("Degrees_Rear")]
        public decimal Degrees_Rear { get; set; }


        /// <summary>
        /// Returns a separate instance, so edits to the copy leave this object unchanged.
        /// </summary>
        public ToeAlignmentAdjustment Clone()
        {
            return new ToeAlignmentAdjustment()
            {
                Degrees_Front = Degrees_Front,
                Degrees_Rear = Degrees_Rear
            };
        }

        /// <summary>
        /// Writes a heading, then front and rear degrees on CRLF-terminated lines.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "TOE ALIGNMENT SLIDER\r\n";
            rtnString += string.Format("Degrees_Front: {0}\r\n", Degrees_Front);
            rtnString += string.Format("Degrees_Rear: {0}\r\n", Degrees_Rear);

            return rtnString;
        }
    }
}
