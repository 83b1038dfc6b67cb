/*
 * Holds the settings for a designer find/replace and uses them to search components and write
 * replacements back. Find first calls CreateRegex, which rebuilds the regex, the wildcard flag and
 * the replacement URI only after a setting has changed. It then walks links (matched on their
 * targets) and other components, starting after the current selection. Match sends each component
 * to the node-name, string-property, converted-value or URI matcher chosen by Items. The matcher
 * outputs the component, or an array of matching VProperty objects. Replace takes that output and
 * writes the replacement, so it needs a Find run under the current settings.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Designer
{
	/// <summary>
	/// Summary description for FindReplaceQuery.
	/// </summary>
	public class FindReplaceQuery
	{
		#region Parameters
		public string FindString
		{
			get { return findString; }
			set
			{
				// Null is stored as empty, so the matchers and CreateRegex can call string methods
				// on it without checks.
				if (value == null) value = "";
				if (findString != value)
				{
					findString	= value;
					// Pattern, replacement, type, filter and items all set changed, so the regex
					// and replacement URI are rebuilt on the next Find.
					changed		= true;
				}
			}
		}

		public string ReplaceString
		{
			get { return replaceString; }
			set
			{
				if (value == null) value = "";
				if (replaceString != value)
				{
					replaceString	= value;
					changed			= true;
				}
			}
		}

		public FindReplaceFilter Filter
		{
			get { return filter; }
			set
			{
				if (filter != value)
				{
					filter	= value;
					changed	= true;
				}
			}
		}

		public FindReplaceType Type
		{
			get { return type; }
			set
			{
				if (type != value)
				{
					type	= value;
					changed	= true;
				}
			}
		}

		public FindReplaceItems Items
		{
			get { return items; }
			set
			{
				if (items != value)
				{
					items	= value;
					changed	= true;
				}
			}
		}

		/// <summary>
		/// Limits node matches to component types whose CategoryAttribute equals this value, and
		/// null turns the check off. It doesn't set changed, because nothing that CreateRegex
		/// derives depends on it.
		/// </summary>
		public string NodeCategory
		{
			get { return nodeCategory; }
			set { nodeCategory = value; }
		}

		private string		findString;
		private string		replaceString;
		private FindReplaceFilter	filter;
		private FindReplaceType	type;
		private FindReplaceItems	items;
		private string		nodeCategory;
		/// <summary>
		/// True after construction and after any setter stores a new value. CreateRegex rebuilds
		/// its derived state only while this is set, then clears it.
		/// </summary>
		private bool		changed;

		/// <summary>
		/// Built only when Type is RegEx, and only read in the RegEx branch of _MatchText.
		/// </summary>
		private Regex		findRegex;
		#endregion

		#region Constructor
		public FindReplaceQuery()
		{
			findString		= "";
			replaceString	= "";

			filter			= FindReplaceFilter.LocalOnly;
			type			= FindReplaceType.Normal;
			items			= FindReplaceItems.Nodes;
			nodeCategory	= null;

			changed			= true;
		}
		#endregion

		#region Match
		/// <summary>
		/// Null components and sealed container content never match. Otherwise Items picks the
		/// matcher, and any Items value outside the four cases matches nothing.
		/// </summary>
		private bool Match(IVComponent c, out object matchingObject)
		{
			matchingObject	= null;

			if (c == null)
				return false;

			if (c.IsSealedContainerContent())
				return false;

			switch (items)
			{
				case FindReplaceItems.Nodes:
					return MatchNode(c, out matchingObject);

				case FindReplaceItems.Strings:
					return MatchStrings(c, out matchingObject);

				case FindReplaceItems.Values:
					return MatchValues(c, out matchingObject);

				case FindReplaceItems.Resources:
					return MatchResources(c, out matchingObject);

				default:
					return false;
			}
		}

		/// <summary>
		/// Caches the category string per component type, so TypeDescriptor is queried once per
		/// type rather than once per component.
		/// </summary>
		System.Collections.Hashtable categories = new Hashtable();

		private bool MatchNode(IVComponent c, out object matchingObject)
		{
			matchingObject	= null;

			if (c != null)
			{
				if (nodeCategory != null)
				{
					string cat = (string)categories[c.GetType()];
					if (cat == null)
					{
						cat = ((System.ComponentModel.CategoryAttribute)System.ComponentModel.TypeDescriptor.GetAttributes(c.GetType())[typeof(System.ComponentModel.CategoryAttribute)]).Category;
						categories[c.GetType()] = cat;
					}

					if (cat != nodeCategory)
						return false;
				}

				// Matches on the component's Name, and the component itself becomes the matching
				// object that Replace renames.
				if (_MatchText(c.Name, findString))
				{
					matchingObject	= c;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Collects every browsable string property whose value matches, skipping read-only bound
		/// ones. The result is an array of VProperty, and an empty result is reported as no match.
		/// </summary>
		private bool MatchStrings(IVComponent c, out object matchingObject)
		{
			matchingObject	= null;

			ArrayList	list	= null;

			foreach (System.ComponentModel.PropertyDescriptor pd in c.Properties)
			{
				if (pd is VPropertyDescriptor && pd.IsBrowsable && typeof(string) == pd.PropertyType)
				{
					if (pd.IsReadOnly && ((VPropertyDescriptor)pd).VProperty.Binding != null)
						continue;

					// Any exception from reading or matching a value is swallowed, so that
					// property is left out of the result and the loop goes on.
					try
					{
						if (_MatchText((string)pd.GetValue(c), findString))
						{
							if (list == null)
								list = new ArrayList();

							list.Add(((VPropertyDescriptor)pd).VProperty);
						}
					}
					catch
					{
					}
				}
			}

			if (list != null)
			{
				matchingObject = list.ToArray(typeof(VProperty));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Matches non-string properties by their invariant-culture text from the type converter.
		/// For example, an int of 42 is matched as "42", so the pattern "4" finds it in a Normal
		/// search. Properties without a converter are skipped.
		/// </summary>
		private bool MatchValues(IVComponent c, out object matchingObject)
		{
			matchingObject	= null;

			ArrayList	list	= null;

			foreach (System.ComponentModel.PropertyDescriptor pd in c.Properties)
			{
				if (pd is VPropertyDescriptor && pd.IsBrowsable && typeof(string) != pd.PropertyType)
				{
					if (pd.IsReadOnly && ((VPropertyDescriptor)pd).VProperty.Binding != null)
						continue;

					try
					{
						System.ComponentModel.TypeConverter tc = VTypeDescriptor.GetConverter(pd.PropertyType);
						if (tc != null && _MatchText(tc.ConvertToInvariantString(pd.GetValue(c)), findString))
						{
							if (list == null)
								list = new ArrayList();

							list.Add(((VPropertyDescriptor)pd).VProperty);
						}
					}
					catch
					{
					}
				}
			}

			if (list != null)
			{
				matchingObject = list.ToArray(typeof(VProperty));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only browsable, writable, unbound ZalrafenUri properties are considered, because Replace
		/// writes the URI back into them.
		/// </summary>
		private bool MatchResources(IVComponent c, out object matchingObject)
		{
			matchingObject	= null;

			ArrayList	list	= null;

			foreach (System.ComponentModel.PropertyDescriptor pd in c.Properties)
			{
				if (pd is VPropertyDescriptor && pd.IsBrowsable &&
					typeof(ZalrafenUri) == pd.PropertyType &&
					!pd.IsReadOnly && ((VPropertyDescriptor)pd).VProperty.Binding == null)
				{
					try
					{
						ZalrafenUri	s	= (ZalrafenUri)pd.GetValue(c);
						// A null URI is matched as empty text, so an empty Normal pattern also
						// finds unset resources.
						if (_MatchText(s != null ? s.AbsoluteUri : "", findString))
						{
							if (list == null)
								list = new ArrayList();

							list.Add(((VPropertyDescriptor)pd).VProperty);
						}
					}
					catch
					{
					}
				}
			}

			if (list != null)
			{
				matchingObject = list.ToArray(typeof(VProperty));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Case-insensitive searches compare lowered copies. MatchWholeWord means the whole text
		/// must equal the pattern, not a word inside it. For example, with text "Button1" and
		/// pattern "ton", a.IndexOf(b) returns 3 and matches, but with MatchWholeWord only
		/// "button1" would match.
		/// </summary>
		private bool _MatchText(string text, string pattern)
		{
			switch (type)
			{
				case FindReplaceType.Normal:
					{
						string	a, b;

						a	= text;
						b	= pattern;

						if ((filter & FindReplaceFilter.MatchCase) == 0)
						{
							a = a.ToLower();
							b = b.ToLower();
						}

						if ((filter & FindReplaceFilter.MatchWholeWord) != 0)
						{
							return a == b;
						}

						return b == "" || a.IndexOf(b) >= 0;
					}

				// Relies on CreateRegex having built findRegex for the current settings, which
				// Find does before it searches.
				case FindReplaceType.RegEx:
					return findRegex.IsMatch(text);

				case FindReplaceType.Wildcards:
					// Uses the Visual Basic Like operator, which must match the whole text, so
					// "Btn*" matches "Btn1" but "tn*" does not. StrLikeText ignores case and
					// StrLikeBinary doesn't.
					if (hasWildcardChars)
						if ((filter & FindReplaceFilter.MatchCase) == 0)
							return Microsoft.VisualBasic.CompilerServices.StringType.StrLikeText(text, pattern);
						else
							return Microsoft.VisualBasic.CompilerServices.StringType.StrLikeBinary(text, pattern);

					// no wildcards, so use normal search
					goto case FindReplaceType.Normal;

				default:
					return false;
			}
		}
		#endregion

		#region Replace
		/// <summary>
		/// Recomputes the state derived from the settings only when changed is set.
		/// </summary>
		private void CreateRegex()
		{
			if (changed)
			{
				if (type == FindReplaceType.RegEx)
				{
					// An invalid pattern throws here, before changed is cleared, so the next Find
					// tries to build it again.
					findRegex = new Regex(findString, (filter & FindReplaceFilter.MatchCase) == 0 ? (RegexOptions.IgnoreCase) : (RegexOptions.None));
				}

				// Decides whether a Wildcards search uses Like or falls back to a Normal substring
				// search.
				hasWildcardChars	= (findString.IndexOfAny(wildcardChars) >= 0) || (findString.IndexOf("[!") >= 0);

				if (items == FindReplaceItems.Resources)
				{
					// A blank replacement turns into a null URI, so Replace clears the matched
					// resource properties.
					if (replaceString.Trim() == "")
						replaceUri	= null;
					else
						replaceUri	= ZalrafenUri.FromString(replaceString);
				}
				else
				{
					replaceUri	= null;
				}
			}

			changed	= false;
		}

		private ZalrafenUri	replaceUri;
		private bool		hasWildcardChars;

		private static readonly char[] wildcardChars = new char[] { '*', '?', '#', '[', ']', '!' };

		/// <summary>
		/// Returns false when the matching object doesn't fit the current Items, for example a
		/// component while Items is Strings. In the property cases it returns true even if some
		/// writes failed and were only logged. Strings and Values overwrite the whole property
		/// value, not just the matched part.
		/// </summary>
		public bool Replace(object matchingObject)
		{
			if (matchingObject == null)
				return false;

			if (matchingObject is IVComponent)
			{
				if (items == FindReplaceItems.Nodes)
				{
					((IVComponent)matchingObject).Name = replaceString;
					return true;
				}
			}

			if (matchingObject is VProperty[])
			{
				if (items == FindReplaceItems.Resources)
				{
					foreach (VProperty p in (VProperty[])matchingObject)
					{
						try
						{
							// replaceUri comes from the last CreateRegex call, which is why a Find
							// under the current settings must come first.
							p.PropertyDescriptor.SetValue(p.Owner, replaceUri);
						}
						catch (Exception e)
						{
							VLog.Warning("Replace", "Couldn't replace URI", e);
						}
					}
					return true;
				}
			}

			if (matchingObject is VProperty[])
			{
				if (items == FindReplaceItems.Strings)
				{
					foreach (VProperty p in (VProperty[])matchingObject)
					{
						try
						{
							p.PropertyDescriptor.SetValue(p.Owner, replaceString);
						}
						catch (Exception e)
						{
							VLog.Warning("Replace", "Couldn't replace string", e);
						}
					}
					return true;
				}
			}

			if (matchingObject is VProperty[])
			{
				if (items == FindReplaceItems.Values)
				{
					foreach (VProperty p in (VProperty[])matchingObject)
					{
						try
						{
							System.ComponentModel.TypeConverter tc = VTypeDescriptor.GetConverter(p.PropertyDescriptor.PropertyType);
							// The replacement text is parsed with the property type's converter,
							// so "12" becomes 12 for an int property. Text that can't be parsed is
							// logged and that property keeps its value.
							p.PropertyDescriptor.SetValue(p.Owner, tc.ConvertFromInvariantString(replaceString));
						}
						catch (Exception e)
						{
							VLog.Warning("Replace", "Couldn't replace value", e);
						}
					}
					return true;
				}
			}

			return false;
		}
		#endregion

		#region Find
		/// <summary>
		/// When next is false, only the current selection is checked again. When next is true, the
		/// search runs after the selected link and then through components from the start. After a
		/// selected component it runs through the remaining components, then all links, then
		/// components from the start. With any other selection it checks links first, then
		/// components.
		/// </summary>
		public object Find(IVContainer selectedContainer, object selected, out object matchingObject, bool next)
		{
			CreateRegex();

			matchingObject	= null;

			if (selectedContainer == null)
				return null;

			// LocalOnly limits the search to the selected container's own components, and
			// otherwise the site's whole component list is searched.
			VComponentList	list	= (filter & FindReplaceFilter.LocalOnly) != 0
									  ? selectedContainer.Components
									  : selectedContainer.Site.Components;

			if (selected is VLink)
			{
				VLink l = FindNextMatchingLink(list, (VLink)selected, out matchingObject, next);
				if (l != null) return l;

				if (!next && l == null)
					return null;

				return FindNextMatchingContentComponent(list, null, out matchingObject, true);
			}
			else if (selected is IVComponent)
			{
				IVComponent c = FindNextMatchingContentComponent(list, (IVComponent)selected, out matchingObject, next);
				if (c != null) return c;

				if (!next && c == null)
					return null;
			}

			if (!next)
				return null;

			object o = FindNextMatchingLink(list, null, out matchingObject, true);
			if (o != null) return o;

			return FindNextMatchingContentComponent(list, null, out matchingObject, true);
		}

		/// <summary>
		/// VLinkable components are skipped here because their links are searched by
		/// FindNextMatchingLink. If searchComponent isn't in the list, passed never turns true and
		/// nothing is found.
		/// </summary>
		private IVComponent FindNextMatchingContentComponent(VComponentList list, IVComponent searchComponent, out object matchingObject, bool next)
		{
			matchingObject	= null;

			if (!next)
			{
				if (searchComponent != null && Match(searchComponent, out matchingObject))
				{
					return searchComponent;
				}
				return null;
			}

			// A null searchComponent means start matching from the first component.
			bool	passed	= searchComponent == null;

			foreach (IVComponent c in list)
			{
				if (c is VLinkable) continue;

				if (passed)
				{
					if (Match(c, out matchingObject))
						return c;
				}
				else if (c == searchComponent)
					passed = true;
			}

			return null;
		}

		/// <summary>
		/// Walks the links of every VLinkable in list order and matches each link's Target. It
		/// returns the link, with the target's match result in matchingObject.
		/// </summary>
		private VLink FindNextMatchingLink(VComponentList list, VLink searchLink, out object matchingObject, bool next)
		{
			matchingObject	= null;

			if (!next)
			{
				if (searchLink != null && Match(searchLink.Target, out matchingObject))
				{
					return searchLink;
				}
				return null;
			}

			bool	passed	= searchLink == null;

			foreach (IVComponent c in list)
			{
				if (c is VLinkable)
					foreach (VLink l in ((VLinkable)c).Links)
					{
						if (passed)
						{
							if (Match(l.Target, out matchingObject))
								return l;
						}
						else if (l == searchLink)
							passed = true;
					}
			}

			return null;
		}
		#endregion
	}
}
