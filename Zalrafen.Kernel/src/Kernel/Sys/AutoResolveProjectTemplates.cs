/*
 * Loads scenes on demand when a template lookup misses. For an absolute URI under the template
 * base, the handler hooked up in the constructor takes the scene name from the second path segment
 * and loads that scene's model. It then registers the scene and repeats the lookup, so the request
 * receives the template.
 */
using System;

using Zalrafen.Remoting4.Templates;
using Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Kernel.Sys
{
	internal class AutoResolveProjectTemplates : ProjectTemplates
	{
		public AutoResolveProjectTemplates()
		{
			Templates.ResolveTemplate += new EventHandler<ResolveUriEventArgs>(Templates_ResolveTemplate);
		}

		public void RemoveAllScenes()
		{
			var hts = Hosts.ToArray();
			foreach (SceneTemplates h in hts)
				RemoveScene(h);
		}

		void Templates_ResolveTemplate(object sender, ResolveUriEventArgs e)
		{
			if (e.AbsoluteUri == null || !e.AbsoluteUri.IsAbsoluteUri)
				return;

			// Only uris below the template base name a scene; others are not resolved.
			if (!Template.TEMPLATE_BASE.IsBaseOf(e.AbsoluteUri))
				return;

			try
			{
				if (e.AbsoluteUri.Segments.Length < 2)
					return;

				string scene = System.Uri.UnescapeDataString(e.AbsoluteUri.Segments[1]);

				// Example: a segment "Main%7CSub/" unescapes to "Main|Sub/" and becomes
				// "Main/Sub", so '|' stands for a path separator inside one segment.
				scene = scene.Trim('/').Replace('|', '/');

				Remoting4.SceneModel.SceneModel sm = null;
				try
				{
					sm = SceneUserBase.LoadSceneModel(scene);
				}
				catch (Exception ex)
				{
					VLog.Error("TemplateEngine", string.Format("Unable to read Scene Model from scene {0}", scene), ex, VPopup.Never);

					// A failed load still registers a placeholder model named after the scene, so
					// the lookup below can run.
					sm = new Remoting4.SceneModel.SceneModel();
					sm.Identity = scene;
					sm.Description = scene;
					sm.DataModel = new DataModel();
					sm.DataModelScene = new DataModel();
				}


				if (sm != null)
				{
					AddScene(new SceneTemplates(sm));

					Template tpl;
					if (Templates.TryGetValue(e.AbsoluteUri, e.Deep, true, out tpl))
						e.Template = tpl;
				}
			}
			catch { /* Ignore */ }
		}
	}
}
