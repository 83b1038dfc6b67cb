using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.IO
{
	/// <summary>The asset handling of the kernel: ports' template data and the internal assets.</summary>
	public static class AssetHandler
	{
		/// <summary>Turns the assets named in the data sent to a scene port into ones the project can load.</summary>
		public interface IAssetHandler
		{
			object HandleData(UriManager uriManager, PortFlags flags, object data);
		}

		/// <summary>
		/// The asset handling of the open project: data sent to a scene port passes through the
		/// project's handler, if it set one; without one the data stays as it is.
		/// </summary>
		public static class DefaultAssetHandling
		{
			static IAssetHandler projectHandler;

			/// <summary>The scene the project's handler runs in (ProjectConfig's default asset handler scene); null for none.</summary>
			public static string ProjectHandlerScene { get; private set; }

			public static void SetProjectHandler(IAssetHandler handler, string handlerScene)
			{
				projectHandler = handler;
				ProjectHandlerScene = handlerScene;
			}

			public static object HandleData(UriManager uriManager, PortFlags flags, object data)
			{
				var handler = projectHandler;
				return handler == null || data == null ? data : handler.HandleData(uriManager, flags, data);
			}
		}

		/// <summary>
		/// Marks the assembly that holds the internal assets ("internal:" addresses) beside the
		/// kernel's own resources.
		/// </summary>
		public sealed class InternalAssetHandler
		{
			private InternalAssetHandler()
			{
			}
		}
	}
}
