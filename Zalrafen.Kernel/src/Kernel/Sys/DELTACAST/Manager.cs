/*
 * Holds the library version and a snapshot of every detected board, gathered once by the static
 * constructor on first use of the class.
 */
using System;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	internal static class Manager
	{
		static int versionCode;
		static Version version;
		static BoardInfoCollection boardInfoCollection;

		public static Version Version { get { return version; } }
		public static BoardInfoCollection Boards { get { return boardInfoCollection; } }

		static Manager()
		{
			// Set before the try so that, if any call below throws, Boards is still an empty
			// collection.
			boardInfoCollection = new BoardInfoCollection(null);

			try
			{
				int numberOfBoards;
				VHD.CALL(VHD.VHD_GetApiInfo(out versionCode, out numberOfBoards));

				version = new Version(
					(versionCode >> 24) & 0xFF,
					(versionCode >> 16) & 0xFF,
					versionCode & 0xFFFF);

				// One BoardInfo per reported board, indexed 0 to n-1. Any single failure discards
				// all of them, and Version stays null if the API call itself failed.
				BoardInfo [] boardInfos = new BoardInfo[numberOfBoards];
				for (int i=0; i<numberOfBoards; ++i)
					boardInfos[i] = new BoardInfo(i);

				boardInfoCollection = new BoardInfoCollection(boardInfos);
			}
			catch
			{
			}
		}

	}
}
