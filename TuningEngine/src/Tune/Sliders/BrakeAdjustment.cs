/*
 * Holds the brake balance and pressure slider percentages. Their JSON keys are fixed by attribute,
 * so renaming a property leaves the stored key unchanged.
 */
using Newtonsoft.Json;

namespace TuningEngine.Tune.Sliders
{
    public class BrakeAdjustment
    {
        [JsonProperty("Percent_BalanceFront")]
        public decimal Percent_BalanceFront { get; set; }


        [JsonProperty("Percent_Pressure")]
        public decimal Percent_Pressure { get; set; }


        /// <summary>
        /// Returns a separate instance carrying both percentages, so the copy can be edited
        /// independently.
        /// </summary>
        public BrakeAdjustment Clone()
        {
            return new BrakeAdjustment()
            {
                Percent_BalanceFront = Percent_BalanceFront,
                Percent_Pressure = Percent_Pressure
            };
        }

        /// <summary>
        /// Writes a heading, then balance and pressure on their own CRLF-terminated lines.
        /// </summary>
        public string ToDebugString()
        {
            string rtnString = "BRAKE ADJUSTMENT SLIDER\r\n";
            rtnString += string.Format("Percent_BalanceFront: {0}\r\n", this.Percent_BalanceFront);
            rtnString += string.Format("Percent_Pressure: {0}\r\n", this.Percent_Pressure);

            return rtnString;
        }
    }
}
