using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Deserializes XML with one XmlSerializer per type, created once and kept.
	/// </summary>
	public static class SerializerCache
	{
		#region Data

		private static Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

		#endregion Data

		#region Methods

		public static object Deserialize(Stream stream, bool closeStream, Type type)
		{
			try
			{
				return GetSerializer(type).Deserialize(stream);
			}
			finally
			{
				if (closeStream)
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// resourceSpace null: path is a file. A Type: path names a manifest resource of its assembly;
		/// any other object: a manifest resource of its own type's assembly.
		/// </summary>
		public static object Deserialize(object resourceSpace, string path, Type type)
		{
			if (resourceSpace == null)
			{
				if (!File.Exists(path))
				{
					throw new FileNotFoundException("File not found: " + path, path);
				}
				return Deserialize(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), true, type);
			}

			Assembly assembly = (resourceSpace is Type) ? ((Type)resourceSpace).Assembly : resourceSpace.GetType().Assembly;
			string name = FindResource(assembly, path);
			Stream stream = (name == null) ? null : assembly.GetManifestResourceStream(name);
			if (stream == null)
			{
				throw new FileNotFoundException("Resource not found in " + assembly.GetName().Name + ": " + path, path);
			}
			return Deserialize(stream, true, type);
		}

		private static XmlSerializer GetSerializer(Type type)
		{
			lock (serializers)
			{
				XmlSerializer serializer;
				if (!serializers.TryGetValue(type, out serializer))
				{
					serializer = new XmlSerializer(type);
					serializers.Add(type, serializer);
				}
				return serializer;
			}
		}

		// the exact resource name, else one that ends with the path written with '.' separators
		private static string FindResource(Assembly assembly, string path)
		{
			if (path == null || path == String.Empty)
			{
				return null;
			}
			string[] names = assembly.GetManifestResourceNames();
			if (Array.IndexOf(names, path) >= 0)
			{
				return path;
			}
			string dotted = path.Replace('/', '.').Replace('\\', '.');
			foreach (string name in names)
			{
				if (name == dotted || name.EndsWith("." + dotted, StringComparison.Ordinal))
				{
					return name;
				}
			}
			return null;
		}

		#endregion Methods
	}
}
