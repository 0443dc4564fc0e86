/*
 * JSON-mapped result of a tune calculation: the user's balance, differential and weather
 * adjustments and drive type, then gearing, aero, alignment, anti-roll bars, brakes, damping,
 * differential, ride height, springs and tyre pressures. Each JsonProperty repeats the property
 * name, so renaming a C# property leaves the JSON key unchanged. Many values come in two units (LB
 * and KG, IN and CM, LB_IN and KG_MM, PSI and BAR, KPH and MPH), and no conversion happens here:
 * each unit is its own property, filled independently by whatever produces the JSON.
 */
using Newtonsoft.Json;
using RSCloudPublic.Enums;

namespace RSCloudPublic.ViewModels
{
    public class TIY_CalculatedTuneResultViewModel
    {
        /// <summary>
        /// The explicit name pins the wire key to this spelling whatever the serializer's naming
        /// settings.
        /// </summary>
        [JsonProperty("User_BalanceAdjustment")]
        public int User_BalanceAdjustment { get; set; }

        [JsonProperty("AdjustableAeroInstalled")]
        public bool AdjustableAeroInstalled { get; set; }

        [JsonProperty("User_DifferentialAdjustment")]
        public int User_DifferentialAdjustment { get; set; }

        [JsonProperty("User_WeatherAdjustment")]
        public int User_WeatherAdjustment { get; set; }

        /// <summary>
        /// Newtonsoft writes an enum as its number unless a string converter is configured in the
        /// serializer settings.
        /// </summary>
        [JsonProperty("User_DriveType")]
        public TIY_DriveType User_DriveType { get; set; }

        /// <summary>
        /// Decimal keeps ratios exact through a JSON round trip rather than rounding them as binary
        /// floating point would.
        /// </summary>
        [JsonProperty("Gear_FinalDrive")]
        public decimal Gear_FinalDrive { get; set; }

        /// <summary>
        /// Ten fixed gear slots follow; nothing in this type marks how many are in use.
        /// </summary>
        [JsonProperty("Gear_1st")]
        public decimal Gear_1st { get; set; }

        [JsonProperty("Gear_2nd")]
        public decimal Gear_2nd { get; set; }

        [JsonProperty("Gear_3rd")]
        public decimal Gear_3rd { get; set; }

        [JsonProperty("Gear_4th")]
        public decimal Gear_4th { get; set; }

        [JsonProperty("Gear_5th")]
        public decimal Gear_5th { get; set; }

        [JsonProperty("Gear_6th")]
        public decimal Gear_6th { get; set; }

        [JsonProperty("Gear_7th")]
        public decimal Gear_7th { get; set; }

        [JsonProperty("Gear_8th")]
        public decimal Gear_8th { get; set; }

        [JsonProperty("Gear_9th")]
        public decimal Gear_9th { get; set; }

        [JsonProperty("Gear_10th")]
        public decimal Gear_10th { get; set; }

        /// <summary>
        /// Kilometres and miles per hour are separate fields, so one does not update when the other
        /// is set.
        /// </summary>
        [JsonProperty("Gear_TopSpeedKPH")]
        public decimal Gear_TopSpeedKPH { get; set; }

        [JsonProperty("Gear_TopSpeedMPH")]
        public decimal Gear_TopSpeedMPH { get; set; }

        [JsonProperty("Gear_TopSpeedRPM")]
        public int Gear_TopSpeedRPM { get; set; }

        /// <summary>
        /// Stored as a byte, so only values 0 to 255 fit.
        /// </summary>
        [JsonProperty("Gear_OptimiseForNumGears")]
        public byte Gear_OptimiseForNumGears { get; set; }

        /// <summary>
        /// Downforce is given in both pounds and kilograms for front and rear.
        /// </summary>
        [JsonProperty("Aero_FrontLB")]
        public decimal Aero_FrontLB { get; set; }

        [JsonProperty("Aero_RearLB")]
        public decimal Aero_RearLB { get; set; }

        [JsonProperty("Aero_FrontKG")]
        public decimal Aero_FrontKG { get; set; }

        [JsonProperty("Aero_RearKG")]
        public decimal Aero_RearKG { get; set; }

        /// <summary>
        /// Camber and toe have front and rear values, while caster has a front value only.
        /// </summary>
        [JsonProperty("Alignment_Camber_Front")]
        public decimal Alignment_Camber_Front { get; set; }

        [JsonProperty("Alignment_Camber_Rear")]
        public decimal Alignment_Camber_Rear { get; set; }

        [JsonProperty("Alignment_Toe_Front")]
        public decimal Alignment_Toe_Front { get; set; }

        [JsonProperty("Alignment_Toe_Rear")]
        public decimal Alignment_Toe_Rear { get; set; }

        [JsonProperty("Alignment_Caster_Front")]
        public decimal Alignment_Caster_Front { get; set; }

        [JsonProperty("ARB_Front")]
        public decimal ARB_Front { get; set; }

        [JsonProperty("ARB_Rear")]
        public decimal ARB_Rear { get; set; }

        /// <summary>
        /// Brake values are whole numbers, unlike most settings here.
        /// </summary>
        [JsonProperty("Brakes_Balance")]
        public int Brakes_Balance { get; set; }

        [JsonProperty("Brakes_Pressure")]
        public int Brakes_Pressure { get; set; }

        [JsonProperty("Damping_Rebound_Front")]
        public decimal Damping_Rebound_Front { get; set; }

        [JsonProperty("Damping_Rebound_Rear")]
        public decimal Damping_Rebound_Rear { get; set; }

        [JsonProperty("Damping_Bump_Front")]
        public decimal Damping_Bump_Front { get; set; }

        [JsonProperty("Damping_Bump_Rear")]
        public decimal Damping_Bump_Rear { get; set; }

        /// <summary>
        /// Differential settings are whole numbers; acceleration and deceleration have front and
        /// rear values, plus a single split.
        /// </summary>
        [JsonProperty("Diff_Accel_Front")]
        public int Diff_Accel_Front { get; set; }

        [JsonProperty("Diff_Decel_Front")]
        public int Diff_Decel_Front { get; set; }

        [JsonProperty("Diff_Accel_Rear")]
        public int Diff_Accel_Rear { get; set; }

        [JsonProperty("Diff_Decel_Rear")]
        public int Diff_Decel_Rear { get; set; }

        [JsonProperty("Diff_Split")]
        public int Diff_Split { get; set; }

        /// <summary>
        /// Ride height is given in both inches and centimetres.
        /// </summary>
        [JsonProperty("RideHeight_FrontIN")]
        public decimal RideHeight_FrontIN { get; set; }

        [JsonProperty("RideHeight_RearIN")]
        public decimal RideHeight_RearIN { get; set; }

        [JsonProperty("RideHeight_FrontCM")]
        public decimal RideHeight_FrontCM { get; set; }

        [JsonProperty("RideHeight_RearCM")]
        public decimal RideHeight_RearCM { get; set; }

        /// <summary>
        /// Spring rates come in pounds per inch and kilograms per millimetre.
        /// </summary>
        [JsonProperty("Springs_FrontLB_IN")]
        public decimal Springs_FrontLB_IN { get; set; }

        [JsonProperty("Springs_RearLB_IN")]
        public decimal Springs_RearLB_IN { get; set; }

        [JsonProperty("Springs_FrontKG_MM")]
        public decimal Springs_FrontKG_MM { get; set; }

        [JsonProperty("Springs_RearKG_MM")]
        public decimal Springs_RearKG_MM { get; set; }

        /// <summary>
        /// Tyre pressures come in both PSI and bar for front and rear.
        /// </summary>
        [JsonProperty("Tyres_Pressure_FrontPSI")]
        public decimal Tyres_Pressure_FrontPSI { get; set; }

        [JsonProperty("Tyres_Pressure_RearPSI")]
        public decimal Tyres_Pressure_RearPSI { get; set; }

        [JsonProperty("Tyres_Pressure_FrontBAR")]
        public decimal Tyres_Pressure_FrontBAR { get; set; }

        [JsonProperty("Tyres_Pressure_RearBAR")]
        public decimal Tyres_Pressure_RearBAR { get; set; }
    }
}
