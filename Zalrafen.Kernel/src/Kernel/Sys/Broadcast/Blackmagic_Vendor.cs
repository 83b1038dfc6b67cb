/*
 * Reports the Blackmagic boards found at startup and builds a Blackmagic_Board for one of them.
 * The constructor asks for the driver version and enumerates boards only when a version is
 * returned. When no driver is found, ApiAvailable is false and Boards stays empty.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class Blackmagic_Vendor : IBoardVendor
    {
        Version apiVersion = null;
        public bool ApiAvailable { get { return apiVersion != null; } }
        public Version ApiVersion { get { return apiVersion; } }

        public string Name { get { return "Blackmagic"; } }

        List<BoardDescriptor> boards = new List<BoardDescriptor>();
        /// <summary>
        /// Returns a new array on each call, so callers cannot change the stored list.
        /// </summary>
        public BoardDescriptor[] Boards { get { return boards.ToArray(); } }

        public Type ConfigurationClass { get { return typeof(Blackmagic_Configuration); } }

        public BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag)
        {
            // Requires a Blackmagic_Configuration and an int tag, which becomes the device index;
            // any other combination throws ArgumentException.
            if (!(config as Blackmagic_Configuration == null) && tag is int)
            {
                Blackmagic_Board r = new Blackmagic_Board(bd, config as Blackmagic_Configuration, (int)tag);
                r.InitializeInputs();
                return r;
            }
            throw new ArgumentException("invalid parameters for initialisation");
        }

        public GenlockSource[] GenlockSources
        {
            get
            {
                return new GenlockSource[] { new GenlockSource("Auto", 1) };
            }
        }

        public bool IsDVI { get { return false; } }
        public bool CanPreview { get { return true; } }
        public bool CanThreadedDMA { get { return false; } }
        public bool CanChangeBufferSize { get { return true; } }

        public BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config)
        {
            return bd.Inputs;
        }

        public bool ShouldExcludeDirectShowDevice(string displayName)
        {
            // The match is case-insensitive and may fall anywhere in the name, so names containing
            // "DeckLink" or "DECKLINK" are excluded, and a null name is not.
            return displayName != null && displayName.IndexOf("decklink", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public Blackmagic_Vendor()
        {
            apiVersion = Blackmagic.BMDUtil.GetDriverVersion();
            if (apiVersion != null)
                boards.AddRange(Blackmagic.BMDUtil.Enumerate(this));
        }
    }
}
