/*
 * Creates a DirectShow file source filter, loads a file into it and then rescans its pins.
 */
using System;

namespace Zalrafen.Video
{
	public sealed class FileSource : BaseFilter
	{
		DShowInternal.IFileSourceFilter fileSource = null;

		public FileSource()
		{
			Init(Activator.CreateInstance(DShowInternal.TYPE_FileSource) as DShowInternal.IBaseFilter);
			this.fileSource = base.IBaseFilter as DShowInternal.IFileSourceFilter;
		}

		public void Load( string filename ){
			try 
			{
				this.fileSource.Load(filename, null);
			}
			finally
			{
				// Runs even if Load throws, so the pins stay current.
				RescanPins();
			}
		}
	}
}
