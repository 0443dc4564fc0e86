/*
 * Defines the tyre symbol colours and converts them to RGB. ToRGB gives each channel as a fraction
 * from 0 to 1, and FromRGBPercent turns those fractions into bytes. Several compounds share
 * colours with the plain ones: Medium matches White, Soft matches Yellow, and SuperSoft matches
 * Red.
 */
namespace TelemetryEngine.Telemetry
{
	public enum TyreSymbolColors
	{
		// Tyre Symbol Colors
		White,
		Red,
		Yellow,
		F12017_UltraSoft,
		F12017_SuperSoft,
		F12017_Soft,
		F12017_Medium,
		F12017_Hard,
		F12017_Intermediate,
		F12017_Wet,
		F12017_Dry
	}

	public class TyreSymbolColor
	{
		public static (double R, double G, double B) ToRGB(TyreSymbolColors color)
		{
			switch (color)
			{
				case TyreSymbolColors.White:
				// White and any value outside the enum both fall through to white.
				default:
					return (1d, 1d, 1d);
				case TyreSymbolColors.Red:
					return (1d, 0.2, 0.2);
				case TyreSymbolColors.Yellow:
					return (0.9, 0.8, 0.25);
				case TyreSymbolColors.F12017_Dry:
					return (0.8, 0.8, 0.8);
				case TyreSymbolColors.F12017_Hard:
					return (1d, 0.6, 0.12);
				case TyreSymbolColors.F12017_Intermediate:
					return (0.3, 0.83, 0.3);
				case TyreSymbolColors.F12017_Medium:
					return (1d, 1d, 1d);
				case TyreSymbolColors.F12017_Soft:
					return (0.9, 0.8, 0.25);
				case TyreSymbolColors.F12017_SuperSoft:
					return (1d, 0.2, 0.2);
				case TyreSymbolColors.F12017_UltraSoft:
					return (0.8, 0.3, 0.7);
				case TyreSymbolColors.F12017_Wet:
					return (0d, 0.7, 1d);
			}
		}

		/// <summary>
		/// Each channel is clamped to the range 0 to 1, multiplied by 255 and truncated. For
		/// example, 0.2 becomes 51, and 0.25 becomes 63.75, which truncates to 63.
		/// </summary>
		public static (byte R, byte G, byte B) FromRGBPercent(double r, double g, double b)
		{
			if (r > 1f)
				r = 1f;
			else if (r < 0f)
				r = 0f;

			if (g > 1f)
				g = 1f;
			else if (g < 0f)
				g = 0f;

			if (b > 1f)
				b = 1f;
			else if (b < 0f)
				b = 0f;

			return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
		}
	}
}
