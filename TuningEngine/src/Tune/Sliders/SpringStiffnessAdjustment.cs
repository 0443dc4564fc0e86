/*
 * Holds the spring slider state: an integer class offset plus front and rear percentages, each
 * written to JSON under a fixed key.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class SpringStiffnessAdjustment
    {
        [JsonProperty("Class_Offset")]
        public int Class_Offset { get; set; }


        [JsonProperty("Percent_Front")]
        public decimal Percent_Front { get; set; }


        [JsonProperty("Percent_Rear")]
        public decimal Percent_Rear { get; set; }


        /// <summary>
        /// Copies all three values into a new instance, so the copy can be adjusted without
        /// touching this one.
        /// </summary>
        public SpringStiffnessAdjustment Clone()
        {
            return new SpringStiffnessAdjustment()
            {
                Class_Offset = Class_Offset,
                Percent_Front = Percent_Front,
                Percent_Rear = Percent_Rear
            };
        }

        /// <summary>
        /// Lists the class offset first, then the front and rear percentages, each on its own
        /// CRLF-terminated line under a heading.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "SPRING STIFFNESS SLIDER\r\n";
            rtnString += string.Format("Class_Offset: {0}\r\n", Class_Offset);
            rtnString += string.Format("Percent_Front: {0}\r\n", Percent_Front);
            rtnString += string.Format("Percent_Rear: {0}\r\n", Percent_Rear);

            return rtnString;
        }
    }
}
