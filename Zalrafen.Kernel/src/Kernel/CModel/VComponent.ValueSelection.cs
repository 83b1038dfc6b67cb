using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// A node as a value-selection object: its bindable properties are its items, written by name
	/// (bindings and references to nodes resolve through it, migration writes into it).
	/// </summary>
	public abstract partial class VComponent : IValueSelectionObject, IValueSelectionObjectWritable
	{
		VSite IValueSelectionObject.Site { get { return Site; } }

		bool IValueSelectionObject.TryGetMember(string name, out IMember member)
		{
			return TryGetMember(name, out member);
		}

		IEnumerable<IValueSelectionItem> IValueSelectionObject.GetItems(JsonSerializerContext context)
		{
			foreach (PropertyDescriptor pd in Properties)
			{
				var vp = (pd as VPropertyDescriptor)?.VProperty;
				if (vp != null)
					yield return vp;
			}
		}

		IEnumerable<KeyValuePair<string, object>> IValueSelectionObject.GetMetaData(JsonSerializerContext context)
		{
			yield return new KeyValuePair<string, object>(JsonSelection.NS_KEY, "node:" + GetType().FullName);
			KeyValuePair<string, object> pid;
			if (JsonSelection.PID(context, out pid))
				yield return pid;
		}

		bool IValueSelectionObjectWritable.SetValue(string name, object value, string srcNS, out IMember member)
		{
			if (!TryGetMember(name, out member))
				return false;
			var vpd = (member as VProperty)?.PropertyDescriptor;
			if (vpd == null || vpd.IsReadOnly)
				return false;
			try
			{
				vpd.SetValue(this, VConvert.ChangeType(value, vpd.PropertyType, CultureInfo.InvariantCulture));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Takes over the settings of <paramref name="from"/> (for example the property group that
		/// was extracted into this node): values, bindings, expressions and exposings of the
		/// members of the same names.
		/// </summary>
		public JsonSelection.MigrationIssues MigrateFrom(IValueSelectionObject from, MigrationData migrateData)
		{
			return JsonSelection.Migrate(from, this, null, migrateData);
		}

		/// <summary>
		/// Drops the lookups that the collection's Find keeps, so names added or removed since are
		/// found (or not) again. Collections without such a cache are left as they are.
		/// </summary>
		public static void ClearCachedFoundProperties(PropertyDescriptorCollection properties)
		{
			if (properties == null)
				return;
			var field = typeof(PropertyDescriptorCollection).GetField("cachedFoundProperties", BindingFlags.Instance | BindingFlags.NonPublic);
			if (field != null)
				field.SetValue(properties, null);
		}

		/// <summary>The engine nodes of a linkable node; null for other nodes.</summary>
		public Sys.AbsNodeList AbsNodes
		{
			get { return (this as VLinkable)?.AbsNodes; }
		}
	}
}
