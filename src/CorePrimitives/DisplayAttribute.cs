using System;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// The name shown for a property or an enum value, and its category ("*" for none). Both are keys
	/// for ResManager.GetDisplayString.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class DisplayAttribute : Attribute
	{
		#region Data

		private object category = "*";
		private string displayName = String.Empty;

		#endregion Data

		#region Creation

		public DisplayAttribute(string displayName)
			: this("*", displayName)
		{
		}

		public DisplayAttribute(object category, string displayName)
		{
			this.category = (category == null) ? "*" : category;
			this.displayName = (displayName == null) ? String.Empty : displayName;
		}

		#endregion Creation

		#region Properties

		public object Category
		{
			get { return category; }
		}

		public string DisplayName
		{
			get { return displayName; }
		}

		#endregion Properties
	}
}
