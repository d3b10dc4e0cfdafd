using System;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// The range of a numeric property: hard limits, a default value, and the soft limits an editor
	/// offers by default.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class NumberAttribute : Attribute
	{
		#region Data

		private double minimum;
		private double maximum;
		private double defaultValue;
		private double softMinimum;
		private double softMaximum;

		#endregion Data

		#region Creation

		public NumberAttribute(double minimum, double maximum, double defaultValue, double softMinimum, double softMaximum)
		{
			this.minimum = minimum;
			this.maximum = maximum;
			this.defaultValue = defaultValue;
			this.softMinimum = softMinimum;
			this.softMaximum = softMaximum;
		}

		#endregion Creation

		#region Properties

		public double Minimum
		{
			get { return minimum; }
		}

		public double Maximum
		{
			get { return maximum; }
		}

		public double DefaultValue
		{
			get { return defaultValue; }
		}

		public double SoftMinimum
		{
			get { return softMinimum; }
		}

		public double SoftMaximum
		{
			get { return softMaximum; }
		}

		#endregion Properties
	}
}
