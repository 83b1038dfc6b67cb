using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel
{
	/// <summary>
	/// A snapshot of the items of a value-selection object (a property group and the like):
	/// names with their values, bindings, expressions and exposings as IValueSelectionItem.Get
	/// gives them, and the object's namespace ("@" metadata). The snapshot outlives its source,
	/// so a group can be replaced by another one and its settings migrated onto the new group.
	/// </summary>
	public sealed class JsonSelection
	{
		/// <summary>The metadata key of an object's namespace.</summary>
		public const string NS_KEY = "@";
		/// <summary>The metadata key of the writing process's id.</summary>
		public const string PID_KEY = "PID";
		const string NS_PROPERTYGROUP_PREFIX = "propertygroup:";

		/// <summary>
		/// Issues met while migrating. Each issue also goes to the parent list, so a caller that
		/// hands its list down sees the issues of all nested migrations.
		/// </summary>
		public sealed class MigrationIssues : IDisposable
		{
			readonly List<string> messages = new List<string>();
			MigrationIssues parent;

			public MigrationIssues(MigrationIssues parent = null)
			{
				this.parent = parent;
			}

			public void Add(string message)
			{
				messages.Add(message);
				parent?.Add(message);
			}

			public int Count { get { return messages.Count; } }

			/// <summary>All messages, one a line.</summary>
			public string AllMessages { get { return string.Join("\n", messages); } }

			/// <summary>Ends the link to the parent; later issues stay in this list.</summary>
			public void Dispose()
			{
				parent = null;
			}
		}

		readonly string ns;
		readonly int pid;
		readonly List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();

		JsonSelection(IValueSelectionObject source, JsonSerializerContext context)
		{
			pid = Process.GetCurrentProcess().Id;
			foreach (var kv in source.GetMetaData(context) ?? Enumerable.Empty<KeyValuePair<string, object>>())
			{
				if (kv.Key == NS_KEY) ns = kv.Value as string;
				else if (kv.Key == PID_KEY && kv.Value is int p) pid = p;
			}

			foreach (var item in source.GetItems(context) ?? Enumerable.Empty<IValueSelectionItem>())
			{
				string name;
				object value;
				if (item == null || !item.Get(context, out name, out value))
					continue;
				// A nested object is taken as a snapshot of its own, so it outlives its source too.
				if (value is IValueSelectionObject nested)
					value = new JsonSelection(nested, context);
				items.Add(new KeyValuePair<string, object>(name, value));
			}
		}

		/// <summary>The namespace metadata of a property group: "@" with its type.</summary>
		public static KeyValuePair<string, object> NS_PROPERTYGROUP(object propertyGroup)
		{
			var type = propertyGroup as Type ?? propertyGroup?.GetType();
			return new KeyValuePair<string, object>(NS_KEY, NS_PROPERTYGROUP_PREFIX + type?.FullName);
		}

		/// <summary>The id of this process as metadata, when the context asks for it.</summary>
		public static bool PID(JsonSerializerContext context, out KeyValuePair<string, object> pid)
		{
			if (context != null && context.PID)
			{
				pid = new KeyValuePair<string, object>(PID_KEY, Process.GetCurrentProcess().Id);
				return true;
			}
			pid = default(KeyValuePair<string, object>);
			return false;
		}

		/// <summary>Takes the items of source that migrateData names.</summary>
		public static JsonSelection Create(IValueSelectionObject source, MigrationData migrateData)
		{
			if (source == null)
				return null;
			return new JsonSelection(source, new JsonSerializerContext(migrateData) { PID = true });
		}

		/// <summary>
		/// Migrates the items of from onto to. The returned list holds this migration's issues;
		/// each also goes to parentIssues.
		/// </summary>
		public static MigrationIssues Migrate(IValueSelectionObject from, IValueSelectionObject to, MigrationIssues parentIssues, MigrationData migrateData)
		{
			var issues = new MigrationIssues(parentIssues);
			if (from != null && to != null)
				Create(from, migrateData).Migrate(to, migrateData, issues);
			return issues;
		}

		/// <summary>
		/// Applies the snapshot onto target: plain values through IValueSelectionObjectWritable
		/// (which may refuse values of another namespace), complex values (bindings, expressions,
		/// exposings) through ComplexValue, nested objects onto the target's member of the same
		/// name.
		/// </summary>
		public void Migrate(IValueSelectionObject target, MigrationData migrateData, MigrationIssues issues)
		{
			if (target == null)
				return;
			bool fromLocalProcess = pid == Process.GetCurrentProcess().Id;
			var writable = target as IValueSelectionObjectWritable;

			foreach (var kv in items)
			{
				string name = kv.Key;
				try
				{
					if (kv.Value is ComplexValue complex)
					{
						complex.ApplyOnTarget(name, target, fromLocalProcess, migrateData, issues);
					}
					else if (kv.Value is JsonSelection nested)
					{
						IMember member;
						var nestedTarget = target.TryGetMember(name, out member) ? (member as VProperty)?.Value as IValueSelectionObject : null;
						if (nestedTarget != null)
							nested.Migrate(nestedTarget, migrateData, issues);
						else
							issues?.Add(string.Format("'{0}': no such group on the target", name));
					}
					else if ((migrateData & MigrationData.Values) != 0)
					{
						IMember member;
						if (writable == null || !writable.SetValue(name, kv.Value, ns, out member))
						{
							// A member the target does not have (or refuses for this namespace)
							// is no issue: the groups may differ.
							if (writable == null)
								issues?.Add(string.Format("'{0}': the target takes no values", name));
						}
					}
				}
				catch (Exception ex)
				{
					issues?.Add(string.Format("'{0}': {1}", name, ex.Message));
				}
			}
		}
	}
}
