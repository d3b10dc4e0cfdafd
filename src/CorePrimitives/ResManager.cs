using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Looks display strings up in a "Strings" resource of a type's assembly; a key with no entry
	/// is shown as written.
	/// </summary>
	public static class ResManager
	{
		#region Data

		// base name + assembly -> its ResourceManager, or null when the assembly has none
		private static Dictionary<string, ResourceManager> managers = new Dictionary<string, ResourceManager>();

		#endregion Data

		#region Methods

		public static string GetDisplayString(Type type, string key)
		{
			if (type == null || key == null || key == String.Empty)
			{
				return (key == null) ? String.Empty : key;
			}
			string[] baseNames = { type.Assembly.GetName().Name + ".Strings", type.Namespace + ".Strings" };
			foreach (string baseName in baseNames)
			{
				ResourceManager manager = GetManager(type.Assembly, baseName);
				if (manager == null)
				{
					continue;
				}
				try
				{
					string value = manager.GetString(key);
					if (value != null)
					{
						return value;
					}
				}
				catch (MissingManifestResourceException)
				{
				}
			}
			return key;
		}

		private static ResourceManager GetManager(Assembly assembly, string baseName)
		{
			lock (managers)
			{
				string cacheKey = baseName + ", " + assembly.FullName;
				ResourceManager manager;
				if (!managers.TryGetValue(cacheKey, out manager))
				{
					bool found = Array.IndexOf(assembly.GetManifestResourceNames(), baseName + ".resources") >= 0;
					manager = found ? new ResourceManager(baseName, assembly) : null;
					managers.Add(cacheKey, manager);
				}
				return manager;
			}
		}

		#endregion Methods
	}
}
