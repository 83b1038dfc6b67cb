namespace Zalrafen.Kernel.CModel {

	/// <summary>
	/// A node whose externals (properties, methods and events made reachable from outside the
	/// scene) form a folder of the scene's external interface.
	/// </summary>
	public interface IExternalizable {
		/// <summary>Whether the node shows up as a folder of the external interface.</summary>
		bool Externalized { get; set; }

		/// <summary>True for the scene's own folder, the root of the external interface.</summary>
		bool ExternalIsRoot { get; }
	}
}
