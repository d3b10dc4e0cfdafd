using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Sony.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// Reads and writes values through property paths. Segments are separated by '.'; a segment is
	/// a property name, a list index [3] or a dictionary key ["Opacity"], and a bracket segment may
	/// follow a name directly ("Items[3]") or stand alone after a dot ("Effects.["Opacity"].Value").
	/// A null or empty path is the object itself.
	/// </summary>
	public static class DataBinding
	{
		#region Methods

		public static object GetProperty(object obj, string path)
		{
			if (obj == null || IsEmptyPath(path))
			{
				return obj;
			}
			PropertyChain chain = new PropertyChain(obj, path);
			return chain.ValueAt(chain.Chain.Count - 1);
		}

		/// <summary>
		/// The value at path, converted to type when type is not null.
		/// </summary>
		public static object GetProperty(object obj, string path, Type type)
		{
			object value = GetProperty(obj, path);
			if (type == null || value == null)
			{
				return value;
			}
			object converted;
			if (!TryConvert(value, type, out converted))
			{
				throw new InvalidCastException("Cannot convert " + value.GetType() + " to " + type);
			}
			return converted;
		}

		/// <summary>
		/// Sets the last level of path to value converted to its type. When the value cannot be
		/// converted nothing is set and convExceptionThrown is true. Structs met on the way are
		/// written back into their parents.
		/// </summary>
		public static void SetProperty(object obj, string path, object value, out bool convExceptionThrown)
		{
			convExceptionThrown = false;
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}
			if (IsEmptyPath(path))
			{
				throw new ArgumentException("An empty path cannot be set", "path");
			}

			PropertyChain chain = new PropertyChain(obj, path);
			int last = chain.Chain.Count - 1;
			PropertyChain.PropertyLevel level = chain.Chain[last];
			object container = chain.ValueAt(last - 1);
			if (container == null)
			{
				throw new InvalidOperationException("Cannot set " + path + ": its container is null");
			}

			object converted;
			if (!TryConvert(value, level.ValueType, out converted))
			{
				convExceptionThrown = true;
				return;
			}
			level.SetProperty(container, converted);

			// a struct was changed in its box: store the box back into its parent
			for (int i = last - 1; i >= 0 && container.GetType().IsValueType; i--)
			{
				PropertyChain.PropertyLevel parentLevel = chain.Chain[i];
				if (parentLevel.ItemClass == PropertyChain.PropertyLevel.PropertyClass.Property && !parentLevel.Info.CanWrite)
				{
					break;
				}
				object parent = chain.ValueAt(i - 1);
				parentLevel.SetProperty(parent, container);
				container = parent;
			}
		}

		/// <summary>
		/// The text shown for a list item's name.
		/// </summary>
		public static string IndexPropertyString(Type type, int index)
		{
			return "[" + index + "]";
		}

		private static bool IsEmptyPath(string path)
		{
			return path == null || path.Trim() == String.Empty;
		}

		/// <summary>
		/// Converts value to type: as is when assignable; enums from names or numbers; IConvertible
		/// through Convert.ChangeType; else a TypeConverter. False when none of these works.
		/// </summary>
		private static bool TryConvert(object value, Type type, out object result)
		{
			result = value;
			if (value == null)
			{
				return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
			}
			if (type.IsInstanceOfType(value))
			{
				return true;
			}

			Type target = Nullable.GetUnderlyingType(type);
			if (target == null)
			{
				target = type;
			}
			try
			{
				if (target.IsEnum)
				{
					if (value is string)
					{
						result = Enum.Parse(target, ((string)value).Trim(), true);
					}
					else
					{
						result = Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
					}
					return true;
				}
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
				{
					result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (Exception)
			{
			}

			try
			{
				TypeConverter converter = TypeDescriptor.GetConverter(target);
				if (converter.CanConvertFrom(value.GetType()))
				{
					result = converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
					return result != null || !target.IsValueType;
				}
				converter = TypeDescriptor.GetConverter(value);
				if (converter.CanConvertTo(target))
				{
					result = converter.ConvertTo(null, CultureInfo.InvariantCulture, value, target);
					return result != null || !target.IsValueType;
				}
			}
			catch (Exception)
			{
			}
			result = null;
			return false;
		}

		// the single-parameter indexer of type taking an int (intIndex) or another key
		private static PropertyInfo FindIndexer(Type type, bool intIndex)
		{
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				ParameterInfo[] parameters = property.GetIndexParameters();
				if (parameters.Length == 1 && (parameters[0].ParameterType == typeof(int)) == intIndex)
				{
					return property;
				}
			}
			return null;
		}

		#endregion Methods

		/// <summary>
		/// The levels of a property path, resolved against an object; each level's value is read
		/// once when the chain is built.
		/// </summary>
		public class PropertyChain
		{
			#region Data

			private List<PropertyLevel> chain;
			private List<object> values = new List<object>();
			private object root;

			#endregion Data

			#region Creation

			public PropertyChain(object obj, string path)
			{
				root = obj;
				chain = Parse(path);

				// a level is looked up on the runtime type of its container, or on the declared
				// type when the container is null
				object current = obj;
				Type declared = (obj == null) ? typeof(object) : obj.GetType();
				foreach (PropertyLevel level in chain)
				{
					level.Resolve((current == null) ? declared : current.GetType(), declared, current != null);
					current = (current == null) ? null : level.GetProperty(current);
					declared = level.ValueType;
					values.Add(current);
				}
			}

			#endregion Creation

			#region Properties

			public List<PropertyLevel> Chain
			{
				get { return chain; }
			}

			public PropertyLevel LastItem
			{
				get { return (chain.Count == 0) ? null : chain[chain.Count - 1]; }
			}

			/// <summary>
			/// For a property level, its PropertyType; for an item level, the declared type of the
			/// collection that holds it.
			/// </summary>
			public Type LastPropertyType
			{
				get
				{
					PropertyLevel last = LastItem;
					if (last == null)
					{
						return (root == null) ? null : root.GetType();
					}
					return (last.ItemClass == PropertyLevel.PropertyClass.Property) ? last.ValueType : last.ContainerType;
				}
			}

			#endregion Properties

			#region Methods

			// the value of level index; -1 is the object the chain starts from
			internal object ValueAt(int index)
			{
				return (index < 0) ? root : values[index];
			}

			private static List<PropertyLevel> Parse(string path)
			{
				List<PropertyLevel> levels = new List<PropertyLevel>();
				if (path == null)
				{
					return levels;
				}

				StringBuilder name = new StringBuilder();
				int i = 0;
				while (i <= path.Length)
				{
					char c = (i < path.Length) ? path[i] : '.';
					if (c != '.' && c != '[')
					{
						name.Append(c);
						i++;
						continue;
					}

					string propertyName = name.ToString().Trim();
					if (propertyName != String.Empty)
					{
						levels.Add(new PropertyLevel(propertyName));
					}
					name.Length = 0;
					if (c == '.')
					{
						i++;
						continue;
					}

					// a bracket segment: ["key"] or [index]
					int close;
					string content;
					bool quoted = false;
					int start = i + 1;
					while (start < path.Length && path[start] == ' ')
					{
						start++;
					}
					if (start < path.Length && path[start] == '"')
					{
						int endQuote = path.IndexOf('"', start + 1);
						if (endQuote < 0)
						{
							throw new ArgumentException("Unterminated key in path: " + path, "path");
						}
						content = path.Substring(start + 1, endQuote - start - 1);
						close = path.IndexOf(']', endQuote);
						quoted = true;
					}
					else
					{
						close = path.IndexOf(']', start);
						content = (close < 0) ? String.Empty : path.Substring(start, close - start).Trim();
					}
					if (close < 0)
					{
						throw new ArgumentException("Missing ']' in path: " + path, "path");
					}

					int index;
					if (!quoted && Int32.TryParse(content, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
					{
						levels.Add(new PropertyLevel(index));
					}
					else
					{
						levels.Add(new PropertyLevel((object)content));
					}
					i = close + 1;
				}
				return levels;
			}

			#endregion Methods

			/// <summary>
			/// One level of a path: a property, a list item or a dictionary item.
			/// </summary>
			public class PropertyLevel
			{
				public enum PropertyClass
				{
					Property,
					ListItem,
					DictionaryItem,
				}

				#region Data

				private PropertyClass itemClass;
				private string name = String.Empty;
				private PropertyInfo info;
				private int listIndex = -1;
				private object key;
				private Type containerType = typeof(object);
				private Type valueType = typeof(object);

				#endregion Data

				#region Creation

				internal PropertyLevel(string name)
				{
					this.itemClass = PropertyClass.Property;
					this.name = name;
				}

				internal PropertyLevel(int listIndex)
				{
					this.itemClass = PropertyClass.ListItem;
					this.listIndex = listIndex;
					this.key = listIndex;
				}

				internal PropertyLevel(object key)
				{
					this.itemClass = PropertyClass.DictionaryItem;
					this.key = key;
				}

				#endregion Creation

				#region Properties

				public PropertyClass ItemClass
				{
					get { return itemClass; }
				}

				public PropertyInfo Info
				{
					get { return info; }
				}

				public int ListIndex
				{
					get { return listIndex; }
				}

				// the declared type of the container and of the value
				internal Type ContainerType
				{
					get { return containerType; }
				}

				internal Type ValueType
				{
					get { return valueType; }
				}

				#endregion Properties

				#region Methods

				/// <summary>
				/// The value of this level in container. With a null container: the index of a list
				/// item, the key of a dictionary item, null for a property.
				/// </summary>
				public object GetProperty(object container)
				{
					if (container == null)
					{
						return (itemClass == PropertyClass.Property) ? null : key;
					}
					if (itemClass == PropertyClass.Property)
					{
						return info.GetValue(container, null);
					}

					IDictionary dictionary = container as IDictionary;
					if (dictionary != null)
					{
						return dictionary[key];
					}
					IList list = container as IList;
					if (list != null && itemClass == PropertyClass.ListItem)
					{
						return list[listIndex];
					}
					PropertyInfo indexer = FindIndexer(container.GetType(), itemClass == PropertyClass.ListItem);
					if (indexer != null)
					{
						return indexer.GetValue(container, new object[] { key });
					}
					if (itemClass == PropertyClass.ListItem && container is IEnumerable)
					{
						int i = 0;
						foreach (object item in (IEnumerable)container)
						{
							if (i++ == listIndex)
							{
								return item;
							}
						}
						throw new ArgumentOutOfRangeException("index", listIndex, "No such item");
					}
					throw new ArgumentException(container.GetType() + " has no item " + key);
				}

				internal void SetProperty(object container, object value)
				{
					if (itemClass == PropertyClass.Property)
					{
						if (!info.CanWrite)
						{
							throw new InvalidOperationException("Property " + name + " is read-only");
						}
						info.SetValue(container, value, null);
						return;
					}

					IDictionary dictionary = container as IDictionary;
					IList list = container as IList;
					PropertyInfo indexer = FindIndexer(container.GetType(), itemClass == PropertyClass.ListItem);
					if (dictionary != null)
					{
						dictionary[key] = value;
					}
					else if (list != null && itemClass == PropertyClass.ListItem)
					{
						list[listIndex] = value;
					}
					else if (indexer != null && indexer.CanWrite)
					{
						indexer.SetValue(container, value, new object[] { key });
					}
					else
					{
						throw new InvalidOperationException(container.GetType() + " has no settable item " + key);
					}
				}

				/// <summary>
				/// Finds the property or the item types on lookupType (the container's runtime type,
				/// or its declared type when strict is false, in which case a missing property is
				/// left unresolved).
				/// </summary>
				internal void Resolve(Type lookupType, Type declaredType, bool strict)
				{
					containerType = declaredType;
					if (itemClass == PropertyClass.Property)
					{
						info = FindProperty(lookupType, name);
						if (info == null && strict)
						{
							throw new ArgumentException("Property " + name + " not found on " + lookupType);
						}
						valueType = (info == null) ? typeof(object) : info.PropertyType;
						return;
					}

					bool isDictionary = itemClass == PropertyClass.DictionaryItem || typeof(IDictionary).IsAssignableFrom(lookupType);
					Type keyType;
					GetItemTypes(lookupType, isDictionary, out keyType, out valueType);
					object converted;
					if (TryConvert(key, keyType, out converted) && converted != null)
					{
						key = converted;
					}
				}

				// public instance property by name; the most derived one wins over hidden ones
				private static PropertyInfo FindProperty(Type type, string name)
				{
					for (Type t = type; t != null; t = t.BaseType)
					{
						PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
						if (property != null && property.GetIndexParameters().Length == 0)
						{
							return property;
						}
					}
					if (type.IsInterface)
					{
						foreach (Type t in type.GetInterfaces())
						{
							PropertyInfo property = t.GetProperty(name);
							if (property != null)
							{
								return property;
							}
						}
					}
					return null;
				}

				// key and value types of a collection type: IDictionary<K,V> or IList<T>, else its indexer
				private static void GetItemTypes(Type type, bool isDictionary, out Type keyType, out Type itemType)
				{
					keyType = isDictionary ? typeof(object) : typeof(int);
					itemType = typeof(object);

					List<Type> types = new List<Type>(type.GetInterfaces());
					types.Insert(0, type);
					foreach (Type t in types)
					{
						if (!t.IsGenericType)
						{
							continue;
						}
						Type definition = t.GetGenericTypeDefinition();
						Type[] arguments = t.GetGenericArguments();
						if (isDictionary && definition == typeof(IDictionary<,>))
						{
							keyType = arguments[0];
							itemType = arguments[1];
							return;
						}
						if (!isDictionary && definition == typeof(IList<>))
						{
							itemType = arguments[0];
							return;
						}
					}

					PropertyInfo indexer = FindIndexer(type, !isDictionary);
					if (indexer != null)
					{
						keyType = indexer.GetIndexParameters()[0].ParameterType;
						itemType = indexer.PropertyType;
					}
				}

				#endregion Methods
			}
		}
	}
}
