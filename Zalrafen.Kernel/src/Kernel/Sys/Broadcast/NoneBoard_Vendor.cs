/*
 * Reports a single board named "None" that offers fullscreen output in the SD, 720p, 1080i and
 * 1080p formats with no inputs, along with fixed capability answers. InitializeBoard accepts only
 * a NoneBoard_Configuration and creates a None_Board whose inputs are initialized before it is
 * returned.
 */
namespace Zalrafen.Kernel.Sys.Broadcast
{
	using System;
	using System.Collections.Generic;
	using Zalrafen.Kernel.Sys;

	class NoneBoard_Vendor : IBoardVendor
	{
		List<BoardDescriptor> boards = new List<BoardDescriptor>();

		public NoneBoard_Vendor()
		{
			boards = new List<BoardDescriptor>();
			List<VideoFormat> vfs = new List<VideoFormat>();
			vfs.AddRange(VideoFormat.SD);
			vfs.AddRange(VideoFormat.HD720p);
			vfs.AddRange(VideoFormat.HD1080i);
			vfs.AddRange(VideoFormat.HD1080p);

			BoardOperationModes ops = BoardOperationModes.Fullscreen;
			List<BoardInputDescriptor> inputConfig = new List<BoardInputDescriptor>();

			// The descriptor gets an empty input array and null for its final argument.
			boards.Add(new BoardDescriptor(this, "None", ops, vfs.ToArray(), "NONE", inputConfig.ToArray(), null));

		}

		#region IBoardVendor Members

		public bool ApiAvailable
		{
			get { return true; }
		}

		public Version ApiVersion
		{
			get { return new Version(1, 0); }
		}

		public string Name
		{
			get { return "None"; }
		}

		public BoardDescriptor[] Boards
		{
			// Each call copies the list into a new array.
			get { return boards.ToArray(); }
		}

		public Type ConfigurationClass
		{
			get { return typeof(NoneBoard_Configuration); }
		}

		public BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag)
		{
			// Any other configuration type, and null, fail this check and lead to the exception.
			if (config is NoneBoard_Configuration)
			{
				None_Board b = new None_Board(bd, (NoneBoard_Configuration)config);
				b.InitializeInputs();
				return b;
			}
			else
			{
				throw new System.ArgumentException("invalid parameters for initialisation");
			}
		}

		public GenlockSource[] GenlockSources
		{
			get { return new GenlockSource[] { GenlockSource.NONE }; }
		}

		public bool IsDVI
		{
			get { return true; }
		}

		public bool CanPreview
		{
			get { return false; }
		}

		public bool CanThreadedDMA
		{
			get { return false; }
		}

		public bool CanChangeBufferSize
		{
			get { return false; }
		}

		/// <summary>
		/// The configuration is ignored and the descriptor's own inputs are returned, which for the
		/// board built here is an empty array.
		/// </summary>
		public BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config)
		{
			return bd.Inputs;
		}

		public bool ShouldExcludeDirectShowDevice(string displayName)
		{
			return false;
		}

		#endregion
	}
}
