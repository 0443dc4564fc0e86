/*
 * Provides unit conversions (radians and degrees, Kelvin to Celsius, kPa to psi) and maps between
 * an angle and a point on a circle around an origin. DegreesToXY and XYToDegrees are inverses for
 * a y-down screen, where angles grow counterclockwise from the positive x axis.
 */
namespace TelemetryEngine.Extensions
{
	public static class MathExtensions
	{
		public static decimal RadiansToDegrees(this decimal radians)
		{
			return radians * 57.2957795130823m;
		}

		public static float RadiansToDegrees(this float radians)
		{
			return radians * 57.29578f;
		}

		public static decimal DegreesToRadians(decimal degrees)
		{
			return degrees * 0.0174532925199433m;
		}

		public static float DegreesToRadians(float degrees)
		{
			return degrees * 0.017453292f;
		}

		public static decimal KelvinToC(this decimal kelvin)
		{
			return kelvin - 273.15m;
		}

		/// <summary>
		/// The float is widened to decimal first so the Celsius offset is subtracted in decimal,
		/// the same way as the decimal overload.
		/// </summary>
		public static decimal KelvinToC(this float kelvin)
		{
			return KelvinToC((decimal)kelvin);
		}

		public static decimal KelvinToC(this ushort kelvin)
		{
			return KelvinToC((decimal)kelvin);
		}

		public static float KPaToPSI(this float kpa)
		{
			return kpa * 0.145038f;
		}

		/// <summary>
		/// Sine is negated because screen y grows downward, so 90 degrees lands above the origin at
		/// (originX, originY - radius).
		/// </summary>
		public static (float x, float y) DegreesToXY(float degrees, float radius, float originX, float originY)
		{
			float theta = DegreesToRadians(degrees);
			float x = (float)System.Math.Cos(theta) * radius + originX;
			float y = (float)System.Math.Sin(-theta) * radius + originY;

			return (x, y);
		}

		/// <summary>
		/// Measures from the point back to the origin and flips by 180, giving 0 to under 360; e.g.
		/// a point directly above the origin has xDist 0 and yDist positive, atan2 90, result 90.
		/// </summary>
		public static float XYToDegrees(float x, float y, float originX, float originY)
		{
			float xDist = originX - x, yDist = originY - y;
			var atan2 = System.Math.Atan2(yDist, xDist);
			var degree = (atan2 * 180 / System.Math.PI);
			return (float)(180 - degree);
		}

		public static float Dist(float x1, float y1, float x2, float y2)
		{
			return (float)System.Math.Sqrt(System.Math.Pow(x2 - x1, 2) + System.Math.Pow(y2 - y1, 2));
		}
	}
}
