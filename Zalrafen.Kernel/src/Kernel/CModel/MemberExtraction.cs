using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Zalrafen.Kernel;
using static Zalrafen.Kernel.JsonSelection;

namespace Zalrafen.Kernel.CModel
{
	internal static class ConvertExpressions
	{
		/// <summary>
		/// Caches one compiled 'as' conversion per target type, so the expression is built only
		/// once.
		/// </summary>
		static System.Collections.Concurrent.ConcurrentDictionary<Type, Func<Object,Object>> dictTypeAs = 
		new System.Collections.Concurrent.ConcurrentDictionary<Type, Func<Object, Object>>();

		public static Func<Object, Object> TypeAs(Type targetType)
		{
			return dictTypeAs.GetOrAdd(targetType, t =>
				{
					var pinput = Expression.Parameter(typeof(Object));
					// Expression.TypeAs yields null instead of throwing when the input does not
					// fit.
					return Expression.Lambda<Func<Object, Object>>(Expression.TypeAs(pinput, t), pinput).Compile();
				});
		}

		public static T TypeAs<T>(object value)
		{
			return (T)TypeAs(typeof(T))(value);
		}
	}

	/// <summary>
	/// Represents an action that may extract several properties into a 
	/// new Node of a given type.
	/// </summary>
	public abstract class MemberExtraction
	{
		private Func<PropertyGroup, string> srcNodeName;

		/// <summary>
		/// Executes the action to migrates the members except of those members which were
		/// processed.
		/// </summary>
		/// <param name="members"></param>
		/// <returns>True if members were processed, otherwise return False.</returns>
		public abstract bool Extract(List<IMember> members);

		protected MemberExtraction(Func<PropertyGroup, string> srcNodeName)
		{
			this.srcNodeName = srcNodeName;
		}

		public bool Extract(IMember member)
		{
			return Extract(new List<IMember>(new IMember[] { member }));
		}

		public bool Extract(IMember[] members)
		{
			if (members == null || members.Length == 0)
				return false;

			return Extract(new List<IMember>(members));
		}

		/// <summary>
		/// Helper Function that filters out all PropertyGroups from Property-Values in members
		/// </summary>
		/// <param name="members"></param>
		/// <returns></returns>
		protected PropertyGroup[] GetPropertyGroups(List<IMember> members)
		{
			if (members == null)
				return null;

			// Keeps only members whose value is a PropertyGroup, in their list order.
			var multi = (from p in members.OfType<VProperty>()
						 let p1 = p.Value
						 where p1 is PropertyGroup
						 select (PropertyGroup)p1).ToArray();

			// Empty results become null, so callers test only for null.
			if (multi.Length == 0)
				return null;

			return multi;
		}

		/// <summary>
		/// Helper Function that filters out all IGroupPropertyLists from Property-Values in a members dictionary
		/// </summary>
		/// <param name="members"></param>
		/// <returns></returns>
		protected (IMember Member, IGroupPropertyList Grouplist)[] GetGroupPropertyLists(List<IMember> members)
		{
			if (members == null)
				return null;

			var multi = (from p in members.OfType<VProperty>()
						 where p.Value is IGroupPropertyList
						 select (p as IMember, (IGroupPropertyList)p.Value)
						 ).ToArray();

			if (multi.Length == 0)
				return null;

			return multi;
		}

		protected void RenameNode(VComponent c, PropertyGroup srcPG)
		{
			if (c == null || c.Parent == null)
				return;

			// the name that should be used. can contain placeholders
			var name = srcNodeName?.Invoke(srcPG) ?? "[PG]*";

			MetaData.MetaDataItem tmp = null;
			MetaData.MetaDataManager.TryGetMetaData(srcPG, out tmp);
			// A missing display name leaves only the number, for example "1" from "[PG]*".
			name = name.Replace("[PG]", tmp?.DisplayName ?? "");
			name = name.Trim();

			if (name.Contains("*"))
			{
				// there are placeholders. find a free digit

				string format = name.Replace("*", "{0}");

				// Counts up from 1 until an unused name is found; always ends, since the sibling
				// count is finite.
				for (int i = 1; true; i++)
				{
					string testname = string.Format(format, i);
					if (c.Parent.Components[testname] == null)
					{
						name = testname;
						break;
					}
				}

			}
			c.Name = name;
		}
	}


	/// <summary>
	/// An extraction that takes one property group and creates a new Node with a new PG.
	/// All other PGs of the property are moved into the new node.
	/// </summary>
	public class PgToNodeExtraction : MemberExtraction
	{
		Type propertyPgType;
		string dstPropName;
		Type srcNodeType;
		string srcPropName;

		/// <summary>
		/// Creates a new  to extract properties of the given Member Type into a new Node.
		/// </summary>
		/// <param name="propertyPgType">The member's pg type that identifies relevant members</param>
		/// <param name="dstPropName">The name of property to link with new node. (target property)</param>
		/// <param name="srcNodeType">The node's type to create</param>
		/// <param name="srcNodeName">A format string of the node's new name, for example "new node*". First free digit will be used</param>
		/// <param name="srcPropName">The name of property of the new node to link the old. (source property)</param>
		public PgToNodeExtraction(Type propertyPgType, [Localizable(false)] string dstPropName, Type srcNodeType, Func<PropertyGroup, string> srcNodeName, [Localizable(false)] string srcPropName)
			: base (srcNodeName)
		{
			this.propertyPgType = propertyPgType;
			this.dstPropName = dstPropName;
			this.srcNodeType = srcNodeType;
			this.srcPropName = srcPropName;
		}

		public override bool Extract(List<IMember> members)
		{
			return Extract( GetPropertyGroups(members), members	);
		}


		bool Extract(PropertyGroup[] multi, List<IMember> members)
		{
			if (multi == null)
				return false;

			// The new node goes beside the first group's component; all other groups in multi get
			// bound to that one node.
			var pg = multi[0];
			var c = pg.Component.Parent;

			c.Site.BeginUpdate();
			c.Components.BeginUpdate();
			try
			{
				VComponent n = (VComponent)Activator.CreateInstance(srcNodeType, c.Site, "");
				// Added before RenameNode, which needs Parent to test sibling names.
				c.Components.Add(n);

				RenameNode(n, pg);
				n.MigrateFrom(pg, MigrationData.All);

				foreach (var m in multi)
				{
					var p = m.GroupProperty.SelectPreset(propertyPgType, null, MigrationData.None);

					var src = n.Properties[srcPropName] as VPropertyDescriptor;
					var dst = p.FindPropertyByName(dstPropName);

					dst.VProperty.BindTo(src.VProperty);

					// Handled members leave the caller's list so later extractions skip them.
					members.Remove(m.GroupProperty);
				}

				return true;
			}
			finally
			{
				c.Components.EndUpdate();
				c.Site.EndUpdate();
			}
		}
	}


	/// <summary>
	/// The pgToPgHostNodeExtraction class creates a new Node with a new PG.
	/// This PG gets migrated from another PG all members are bound if they are part of the intention
	/// List which keeps the instructions telling which members can be bound.
	/// </summary>
	[Localizable(false)]
	public class PgToPgHostNodeExtraction : MemberExtraction
	{

		Type propertyPgType;
		string dstPropName;
		Type srcNodeType;
		string srcPgName;
		string srcPropName;


		/// <summary>
		/// creates a extraction instruction list to migrate a PG to the newly created node, which must 
		/// have a PG with a member named srcPgName. All other members of the Property get bound from the 
		/// resulting instructions.
		/// </summary>
		/// <param name="propertyPgType">type of the subset of PG members </param>
		/// <param name="dstPropName">the name of a migration target PG's (retrieved via propertyPGtype) FindPropertyByName())</param>
		/// <param name="srcNodeType">type of the Node which gets created</param>
		/// <param name="srcNodeName">Name format for the new created Node</param>
		/// <param name="srcPgName">name of the PG to migrate to</param>
		/// <param name="srcPropName">name of the PG's target member</param>
		public PgToPgHostNodeExtraction(Type propertyPgType, string dstPropName, Type srcNodeType, Func<PropertyGroup, string> srcNodeName,
			string srcPgName, string srcPropName)
			: base (srcNodeName)
		{
			this.propertyPgType = propertyPgType;
			this.dstPropName = dstPropName;
			this.srcNodeType = srcNodeType;
			this.srcPgName = srcPgName;
			this.srcPropName = srcPropName;
		}

		public override bool Extract(List<IMember> members)
		{
			return Extract(GetPropertyGroups(members), members);
		}

		bool Extract(PropertyGroup[] multi, List<IMember> members)
		{
			if (multi == null)
				return false;

			var pg = multi[0];
			var c = pg.Component.Parent;

			c.Site.BeginUpdate();
			c.Components.BeginUpdate();
			try
			{
				VComponent n = (VComponent)Activator.CreateInstance(srcNodeType, c.Site, "");
				c.Components.Add(n);

				RenameNode(n, pg);
				var rootPG = ((n.Properties[srcPgName] as VPropertyDescriptor)?.VProperty as IGroupProperty);
				// Selects a preset of the source group's own type in the new node, so MigrateFrom
				// copies like into like.
				var presetPg = rootPG.SelectPreset(pg.GetType(), null, MigrationData.None);

				using (var iss = new MigrationIssues(null))
				{
					presetPg.MigrateFrom(pg, iss, MigrationData.All);
					// Migration issues are logged, not thrown, and extraction goes on.
					if (iss.Count > 0)
						VLog.Error(pg.Component, String.Format(SR.E21601, iss.Count, iss.AllMessages), VPopup.Never);
				}

				foreach (var m in multi)
				{
					var p = m.GroupProperty.SelectPreset(propertyPgType, null, MigrationData.None);

					var src = n.Properties[srcPropName] as VPropertyDescriptor;
					var dst = p.FindPropertyByName(dstPropName);

					dst.VProperty.BindTo(src.VProperty);

					members.Remove(m.GroupProperty);
				}

				return true;
			}
			finally
			{
				c.Components.EndUpdate();
				c.Site.EndUpdate();
			}
		}
	}
}
