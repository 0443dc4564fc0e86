/*
 * Holds front and rear tyre pressures as separate psi and bar values that callers set
 * independently, with no conversion between them. A display unit, metric by default and changed
 * through SetDisplayUOM, picks which pair Pressure_Front, Pressure_Rear and UnitLabel report: bar
 * for metric, psi otherwise.
 */
using System;
using TuningEngine.Enums;

namespace TuningEngine.Tune.Properties {
	public class Tyres {
		#region Private

		public Enums.Units DisplayUOM { get; private set; } = Enums.Units.Metric;

		#endregion Private

		#region Public getter / setter

		public decimal Pressure_FrontPSI { get; set; }
		public decimal Pressure_RearPSI { get; set; }
		public decimal Pressure_FrontBAR { get; set; }
		public decimal Pressure_RearBAR { get; set; }

		public string UnitLabel
		{
			get
			{
				return DisplayUOM == Enums.Units.Metric ? "(bar)" : "(psi)";
			}
		}

		public decimal Pressure_Front
		{
			get
			{
				return DisplayUOM == Enums.Units.Metric ? Pressure_FrontBAR : Pressure_FrontPSI;
			}
		}

		public decimal Pressure_Rear
		{
			get
			{
				return DisplayUOM == Enums.Units.Metric ? Pressure_RearBAR : Pressure_RearPSI;
			}
		}

		#endregion Public getter / setter

		#region Public method

		public void SetDisplayUOM(Enums.Units displayUOM)
		{
			DisplayUOM = displayUOM;
		}

		/// <summary>
		/// Compares all four stored values whatever the display unit. compare must be non-null
		/// because its properties are read directly.
		/// </summary>
		public Boolean DiffersFrom(Tyres compare)
		{
			if (Pressure_FrontPSI != compare.Pressure_FrontPSI) return true;
			if (Pressure_RearPSI != compare.Pressure_RearPSI) return true;
			if (Pressure_FrontBAR != compare.Pressure_FrontBAR) return true;
			if (Pressure_RearBAR != compare.Pressure_RearBAR) return true;

			return false;
		}

		#endregion Public method
	}
}
