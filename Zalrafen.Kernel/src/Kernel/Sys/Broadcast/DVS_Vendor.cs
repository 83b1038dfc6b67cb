using System;
using System.Collections.Generic;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Sys.Broadcast
{
	#region !TWENTUZ_AS_MANAGED
	#if !TWENTUZ_AS_MANAGED

	#region class DVS_Vendor
	class DVS_Vendor : IBoardVendor
	{
		bool apiAvailable = false;
		public bool ApiAvailable { get { return apiAvailable; } }

		System.Version apiVersion = null;
		public System.Version ApiVersion { get { return apiVersion; } }

		public DVS_Vendor()
		{
			try
			{
				boards = new List<BoardDescriptor>();
				for (int i = 0; ; i++)
				{
					Zalrafen.Kernel.Sys.DVS.DvsDevice dev = null;
					try
					{
						dev = new Zalrafen.Kernel.Sys.DVS.DvsDevice(GetSetupString(i), Zalrafen.Kernel.Sys.DVS.DvsOpenProgram.Application, Zalrafen.Kernel.Sys.DVS.DvsOpenType.Default, 4242);
					}
					catch (Zalrafen.Kernel.Sys.DVS.DvsException e)
					{
						if (e.ErrorCode == (int)Zalrafen.Kernel.Sys.DVS.DvsError.DVSERR_AREA_BAD_SETUP)
							// error, no more cards
							break;

						throw e;
					}
					apiAvailable = true;

					try
					{
						List<VideoFormat> format = new List<VideoFormat>();
						if (dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.SDTV])
							format.AddRange(VideoFormat.SD);
						if (dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.HDTV])
						{
							format.AddRange(VideoFormat.HD720p);
							format.AddRange(VideoFormat.HD1080i);
						}

						BoardOperationModes modes = BoardOperationModes.Fullscreen;

						if (dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.SDTVKeyChannel] && dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.HDTVKeyChannel])
							modes |= BoardOperationModes.ExternalKeyMask;
						
						if (dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.Mixer])
							modes |= BoardOperationModes.InternalKeyMask;

						Version apiVersion;
						Version printerVersion;
						int family;
						dev.GetBoardInformation(out apiVersion, out printerVersion, out family);
						this.apiVersion = apiVersion;

						string str = family.ToString();
						string boardName;
						if (str.StartsWith("20")) boardName = "Centaurus II PCI-X";
						else if (str.StartsWith("23")) boardName = "Centaurus II PCIe";
						else if (str.StartsWith("24")) boardName = "Centaurus II LT";
						else if (str.StartsWith("13")) boardName = "Centaurus";
						else continue;

						List<BoardInputDescriptor> inputs = new List<BoardInputDescriptor>();
						for (int j = 0; j < 2; j++)
						{
							if (j == 1 && !dev.License[Zalrafen.Kernel.Sys.DVS.DvsLicensed.MultiDevice]) continue;

							if ((j == 0 && dev.Jacks.InputA != null) || (j == 1 && dev.Jacks.InputB != null))
								inputs.Add(new BoardInputDescriptor(string.Format("{0} (#{1}) {2}", boardName, i + 1, (char)('A' + j)), string.Format("DVS,{0},{1}", i, j), j));
						}
						boards.Add(new BoardDescriptor(this, string.Format("{0} (#{1})", boardName, i + 1), modes, format.ToArray(), string.Format("DVS,{0}", i), inputs.ToArray(), i));
					}
					finally
					{
						dev.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				VLog.Error(BroadcastManager.MODULE, "Error accessing DVS API", e, VPopup.Never);
			}
		}

		public static string GetSetupString(int boardIndex)
		{
			return string.Format("PCI,card:{0}", boardIndex);
		}

		List<BoardDescriptor> boards = new List<BoardDescriptor>();
		public string Name { get { return "DVS"; } }
		public BoardDescriptor[] Boards { get { return boards.ToArray(); } }

		public Type ConfigurationClass { get { return typeof(DVS_Configuration); } }

		public BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag)
		{
			if (config is DVS_Configuration && tag is int)
			{
				DVS_Board board = new DVS_Board(bd, (DVS_Configuration)config, (int)tag);
				board.InitializeInputs();
				return board;
			}
			else
				throw new ArgumentException("invalid parameters for initialisation");
		}

		public static readonly GenlockSource ExternalGenlockSource = new GenlockSource("External", 1);

		public GenlockSource[] GenlockSources
		{
			get 
			{
				return new GenlockSource[]
					{
						GenlockSource.NONE,
						ExternalGenlockSource,
						new GenlockSource("BiLevel", 7),
						new GenlockSource("TriLevel", 8),
						new GenlockSource("BiLevelSDTV", 1048583),
						new GenlockSource("TriLevelSDTV", 1048584),
						new GenlockSource("HVTTL_HFVF", 9),
						new GenlockSource("HVTTL_HRVF", 65545),
						new GenlockSource("HVTTL_HFVR", 131081),
						new GenlockSource("HVTTL_HRVR", 196617),
					}; 
			}
		}

		public bool IsDVI { get { return false; } }
		public bool CanPreview { get { return true; } }
		public bool CanThreadedDMA { get { return true; } }
		public bool CanChangeBufferSize { get { return true; } }

		public BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config)
		{
			List<BoardInputDescriptor> ret = new List<BoardInputDescriptor>();
			foreach (BoardInputDescriptor inp in bd.Inputs)
			{
				if (((config.OperationMode & BoardOperationModes.InternalKeyMask) != 0) &&
						inp.Tag is int && ((int)inp.Tag) == 0)
					continue;

				ret.Add(inp);
			}
			return ret.ToArray();
		}

		public bool ShouldExcludeDirectShowDevice(string displayName)
		{
			return false;
		}
	}
	#endregion
	
	#endif
	#endregion
}
