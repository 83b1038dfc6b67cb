using System;
using System.Collections.Generic;

namespace Zalrafen.Remoting4
{
	/// <summary>
	/// What a published project tells remote clients about itself: its ID, title, description,
	/// author and thumbnail, and the template scenes it offers.
	/// </summary>
	public class PublishContext
	{
		public Guid ProjectID { get; set; }
		/// <summary>The published project's ID.</summary>
		public Guid ID => ProjectID;
		public string Title { get; set; }
		public string Description { get; set; }
		public string Author { get; set; }
		/// <summary>Thumbnail image, base64 encoded.</summary>
		public string Thumbnail { get; set; }
		/// <summary>The scene models of the project's template scenes.</summary>
		public List<SceneModel.SceneModel> TemplateScenes { get; } = new List<SceneModel.SceneModel>();
	}
}
