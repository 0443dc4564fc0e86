/*
 * Holds one driver aid's state: whether it is fitted, allowed and engaged, its mode, and its
 * remaining uses. Clone copies all five values into a new instance.
 */
using System;

namespace TelemetryEngine.Telemetry
{
    public class DriverAid:ICloneable
    {
        public bool IsEquipped { get; set; }
        public bool IsAllowed { get; set; }
        public bool IsEngaged { get; set; }
        public int Mode { get; set; }
        public int UsesRemaining { get; set; } = int.MaxValue;

        public object Clone()
        {
            return new DriverAid()
            {
                IsAllowed = this.IsAllowed,
                IsEngaged = this.IsEngaged,
                IsEquipped = this.IsEquipped,
                Mode = Mode,
                UsesRemaining = this.UsesRemaining
            };
        }
    }
}
