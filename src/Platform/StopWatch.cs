using System;
using System.Diagnostics;

namespace Sony.RaldaVo.TextGen.Platform
{
	/// <summary>
	/// A monotonic clock that starts when it is created.
	/// </summary>
	public class StopWatch
	{
		#region Data

		private Stopwatch stopwatch = Stopwatch.StartNew();

		#endregion Data

		#region Creation

		public StopWatch()
		{
		}

		#endregion Creation

		#region Methods

		/// <summary>
		/// Seconds since construction. The clock is never reset; highResolution is accepted for
		/// callers and the high-resolution counter is always used.
		/// </summary>
		public double QueryTime(bool highResolution)
		{
			return (double)stopwatch.ElapsedTicks / Stopwatch.Frequency;
		}

		#endregion Methods
	}
}
