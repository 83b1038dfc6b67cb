using System;
using System.Collections.Generic;

namespace Zalrafen.Remoting4.Templates
{
	/// <summary>A template asked for by uri that no host holds yet; a handler may load it and set Template.</summary>
	public class ResolveUriEventArgs : EventArgs
	{
		public ResolveUriEventArgs(Uri absoluteUri, bool deep) { AbsoluteUri = absoluteUri; Deep = deep; }
		public Uri AbsoluteUri { get; }
		public bool Deep { get; }
		public Template Template { get; set; }
	}

	/// <summary>The sub-hosts of a template host, found by their uri.</summary>
	public class HostCollection : List<TemplateHost>
	{
		/// <summary>The host at <paramref name="absoluteUri"/>, with <paramref name="deep"/> also below the sub-hosts; null if none.</summary>
		public TemplateHost this[Uri absoluteUri, bool deep]
		{
			get
			{
				if (absoluteUri == null) return null;
				foreach (TemplateHost h in this)
					if (h.AbsoluteUri == absoluteUri) return h;
				if (deep)
					foreach (TemplateHost h in this)
					{
						TemplateHost r = h.Hosts[absoluteUri, true];
						if (r != null) return r;
					}
				return null;
			}
		}
	}

	/// <summary>The templates of a template host, found by their uri.</summary>
	public class TemplateCollection : List<Template>
	{
		/// <summary>Raised when a template asked for is not found; a handler may load it.</summary>
		public event EventHandler<ResolveUriEventArgs> ResolveTemplate;

		public Template this[Uri absoluteUri, bool deep]
		{
			get { Template t; return TryGetValue(absoluteUri, deep, out t) ? t : null; }
		}

		/// <summary>Finds the template; one not held is asked for through ResolveTemplate.</summary>
		public bool TryGetValue(Uri absoluteUri, bool deep, out Template template)
		{
			return TryGetValue(absoluteUri, deep, false, out template);
		}

		/// <summary>As TryGetValue(Uri, bool, out Template), with the namespace named in template data.</summary>
		public bool TryGetValue(string ns, bool deep, out Template template)
		{
			Uri uri;
			template = null;
			return Uri.TryCreate(ns, UriKind.Absolute, out uri) && TryGetValue(uri, deep, false, out template);
		}

		/// <summary>
		/// Finds the template among these (with <paramref name="deep"/> also in the sub-hosts of
		/// their hosts); unless <paramref name="localOnly"/>, one not found is asked for through ResolveTemplate.
		/// </summary>
		public bool TryGetValue(Uri absoluteUri, bool deep, bool localOnly, out Template template)
		{
			template = Find(absoluteUri, deep, new HashSet<TemplateHost>());
			if (template == null && !localOnly && absoluteUri != null && ResolveTemplate != null)
			{
				var e = new ResolveUriEventArgs(absoluteUri, deep);
				ResolveTemplate(this, e);
				template = e.Template;
			}
			return template != null;
		}

		internal Template Find(Uri absoluteUri, bool deep, HashSet<TemplateHost> seen)
		{
			if (absoluteUri == null) return null;
			foreach (Template t in this)
				if (t.AbsoluteUri == absoluteUri) return t;
			if (Owner != null && deep && seen.Add(Owner))
				foreach (TemplateHost h in Owner.Hosts)
				{
					Template r = h.Templates.Find(absoluteUri, true, seen);
					if (r != null) return r;
				}
			return null;
		}

		/// <summary>The host these templates belong to (set by TemplateHost).</summary>
		internal TemplateHost Owner { get; set; }
	}
}
