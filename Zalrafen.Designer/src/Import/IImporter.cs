/*
 * Defines the contract that each geometry importer fulfils, along with the ImporterType tag that
 * classifies importers.
 */
using System.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Import
{
	public enum ImporterType
	{
		None,
		Geometry
	}

	/// <summary>
	/// Extension and filter members let callers choose a format, TestStreamForFormat checks a
	/// stream's content, and Import writes into the given container and reports the result as a
	/// bool.
	/// </summary>
	public interface IImporter
	{
		string         Name          {get;}
		object         DefaultOptions{get;}
		ImporterType   ImporterType  {get;}

		bool CanManageExtension(string extension);
		string GetFilter();
		string[] GetManagedExtensions();
		bool TestStreamForFormat(Stream importStream);

		bool Import(SlimDX.Direct3D9.Device device, string path, UriManager uriManager, IVContainer container, VLinkable selected, object options);
	}
}
