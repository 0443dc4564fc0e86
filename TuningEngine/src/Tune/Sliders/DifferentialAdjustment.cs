/*
 * Holds the differential slider settings: front and rear acceleration and deceleration, plus a
 * split percentage. All five are decimals, and each is written to JSON under a fixed key.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class DifferentialAdjustment
    {
        [JsonProperty("Accel_Front")]
        public decimal Accel_Front { get; set; }

        [JsonProperty("Decel_Front")]
        public decimal Decel_Front { get; set; }


        [JsonProperty("Accel_Rear")]
        public decimal Accel_Rear { get; set; }

        [JsonProperty("Decel_Rear")]
        public decimal Decel_Rear { get; set; }

        [JsonProperty("Percent_Split")]
        public decimal Percent_Split { get; set; }

        /// <summary>
        /// Copies all five values into a new instance; the order of the initialiser has no effect
        /// on the result.
        /// </summary>
        public DifferentialAdjustment Clone()
        {
            return new DifferentialAdjustment()
            {
                Accel_Front = Accel_Front,
                Accel_Rear = Accel_Rear,
                Decel_Front = Decel_Front,
                Decel_Rear = Decel_Rear,
                Percent_Split = Percent_Split
            };
        }


        /// <summary>
        /// Emits front accel, front decel, rear accel, rear decel, then split, each on a
        /// CRLF-terminated line under a heading.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "DIFF ADJUSTMENT SLIDER\r\n";
            rtnString += string.Format("Accel_Front: {0}\r\n", Accel_Front);
            rtnString += string.Format("Decel_Front: {0}\r\n", Decel_Front);
            rtnString += string.Format("Accel_Rear: {0}\r\n", Accel_Rear);
            rtnString += string.Format("Decel_Rear: {0}\r\n", Decel_Rear);
            rtnString += string.Format("Percent_Split: {0}\r\n", Percent_Split);

            return rtnString;
        }
    }
}
