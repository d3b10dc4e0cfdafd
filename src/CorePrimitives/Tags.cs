using System;
using System.Collections.Generic;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// A case-sensitive set of tags, written as one '.'-separated string ("hover.bar_hover.x").
	/// </summary>
	public class Tags
	{
		#region Data

		private List<string> tags = new List<string>();

		#endregion Data

		#region Creation

		public Tags()
		{
		}

		public Tags(string tagString)
		{
			AddTags(tagString);
		}

		#endregion Creation

		#region Properties

		/// <summary>
		/// The tags joined with '.' in the order they were added; setting replaces the whole set.
		/// </summary>
		public string TagString
		{
			get { return String.Join(".", tags.ToArray()); }
			set
			{
				tags.Clear();
				AddTags(value);
			}
		}

		#endregion Properties

		#region Methods

		public void AddTags(string tagString)
		{
			foreach (string tag in Split(tagString))
			{
				if (!tags.Contains(tag))
				{
					tags.Add(tag);
				}
			}
		}

		public void RemoveTags(string tagString)
		{
			foreach (string tag in Split(tagString))
			{
				tags.Remove(tag);
			}
		}

		/// <summary>
		/// True when every tag of tagString is in the set; false when tagString holds no tag.
		/// </summary>
		public bool Contains(string tagString)
		{
			List<string> parts = Split(tagString);
			return parts.Count > 0 && CountMatchingTags(tagString) == parts.Count;
		}

		public int CountMatchingTags(string tagString)
		{
			int count = 0;
			foreach (string tag in Split(tagString))
			{
				if (tags.Contains(tag))
				{
					count++;
				}
			}
			return count;
		}

		public override string ToString()
		{
			return TagString;
		}

		// distinct, non-empty parts of a '.'-separated string
		private static List<string> Split(string tagString)
		{
			List<string> parts = new List<string>();
			if (tagString != null)
			{
				foreach (string part in tagString.Split('.'))
				{
					if (part != String.Empty && !parts.Contains(part))
					{
						parts.Add(part);
					}
				}
			}
			return parts;
		}

		#endregion Methods
	}
}
