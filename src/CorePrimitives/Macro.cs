using System;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Small numeric helpers.
	/// </summary>
	public static class Macro
	{
		#region Data

		/// <summary>
		/// The "not set" value of double properties; IsNaN is true for it.
		/// </summary>
		public const double NotSet = -9.999999999999998e+14;

		#endregion Data

		#region Methods

		public static double bound(double v, double lo, double hi)
		{
			if (v < lo)
			{
				return lo;
			}
			if (v > hi)
			{
				return hi;
			}
			return v;
		}

		/// <summary>
		/// True for double.NaN and for the NotSet sentinel.
		/// </summary>
		public static bool IsNaN(double v)
		{
			return Double.IsNaN(v) || Math.Abs(v - NotSet) < 1.0;
		}

		public static bool IsWithinEpsilon(int a, int b, int epsilon)
		{
			return Math.Abs((long)a - (long)b) <= epsilon;
		}

		#endregion Methods
	}
}
