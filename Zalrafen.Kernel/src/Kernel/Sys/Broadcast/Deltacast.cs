/*
 * Enumerates the installed Deltacast boards and describes them as broadcast boards, and holds the
 * per-board Deltacast settings. The vendor constructor queries the API and builds a descriptor for
 * each board with its video formats, operation modes and receive inputs. It then offers every
 * board the inputs of the other boards; if the API fails, the error is logged and ApiAvailable
 * stays false. InitializeBoard turns a descriptor plus a Deltacast_Configuration into a board. The
 * configuration clamps its settings in Validate, ties the internal-key options to genlock, and
 * serializes three extra fields with version-based defaults.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Sys.DELTACAST;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    class Deltacast_Vendor : IBoardVendor
    {
        public static readonly GenlockSource Input1GenlockSource = new GenlockSource("Input1", 1);
        public static readonly GenlockSource Input2GenlockSource = new GenlockSource("Input2", 2);


        private bool apiAvailable = false;
        public bool ApiAvailable
        {
            get { return apiAvailable; }
        }

        private Version apiVersion = null;
        public string Name
        {
            get { return "Deltacast"; }
        }

        public System.Version ApiVersion
        {
            get { return apiVersion; }
        }

        List<BoardDescriptor> boards = new List<BoardDescriptor>();
        public BoardDescriptor[] Boards
        {
            // Returns a copy, so callers cannot change the vendor's list.
            get { return boards.ToArray(); }

        }

        public Type ConfigurationClass
        {
            get { return typeof(Deltacast_Configuration); }
        }

        public BroadcastBoard InitializeBoard(BoardDescriptor bd, BroadcastConfiguration config, object tag)
        {
            // Only a Deltacast_Configuration with an Int32 tag is accepted; anything else,
            // including null, throws ArgumentException.
            if (config is Deltacast_Configuration && tag is Int32)
            {
                Deltacast_Board board = new Deltacast_Board(bd, (Deltacast_Configuration)config, (Int32)tag);

                // Inputs are set up right after construction, before the board is handed back.
                board.InitializeInputs();
                

                return board;
            }
            else
                throw new ArgumentException("invalid parameters for initialisation");
        }

        public GenlockSource[] GenlockSources
        {
            get
            {
                // Builds a new array on each call. The BlackBurst entry is a fresh instance every
                // time, while the two input sources are the shared static ones that Validate
                // assigns.
                return new GenlockSource[] { GenlockSource.NONE, new GenlockSource("BlackBurst", 3),
                Input1GenlockSource, Input2GenlockSource};
            }
        }

        public bool IsDVI
        {
            get { return false; }
        }

        public bool CanPreview
        {
            get { return true; }
        }

        public bool CanThreadedDMA
        {
            get { return true; }
        }

        public bool CanChangeBufferSize
        {
            get { return true; }
        }

        public BoardInputDescriptor[] GetUsableInputs(BoardDescriptor bd, BroadcastConfiguration config)
        {
            return bd.Inputs;
        }

        public bool ShouldExcludeDirectShowDevice(string displayName)
        {
            // Case-insensitive substring match; a null name gives a null comparison, which is
            // false, so nothing is excluded.
            return displayName?.IndexOf("deltacast", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public Deltacast_Vendor()
        {
            try
            {
                apiVersion = Manager.Version;

                boards = new List<BoardDescriptor>();

                foreach (BoardInfo bd in Manager.Boards)
                {
                    VideoFormat[] supported_formats;
                    {
                        List<VideoFormat> l = new List<VideoFormat>();
                        // SD formats are always supported; HD and HDKEY boards add 720p and 1080i.
                        l.AddRange(VideoFormat.SD);
                        if (bd.BoardType == BoardType.HD || bd.BoardType == BoardType.HDKEY)
                        {
                            l.AddRange(VideoFormat.HD720p);
                            l.AddRange(VideoFormat.HD1080i);
                        }

                        supported_formats = l.ToArray();
                    }

                    BoardOperationModes modes = BoardOperationModes.Fullscreen;
                    {
                        // Key boards get every key mode; other boards get only external keying,
                        // and only when they have at least two transmit channels.
                        if (bd.BoardType == BoardType.HDKEY || bd.BoardType == BoardType.SDKEY)
                        {
                            modes |= BoardOperationModes.AllKeys;
                        }
                        else if (bd.CountTX >= 2)
                        {
                            modes |= BoardOperationModes.ExternalKeyAdditive;
                            modes |= BoardOperationModes.ExternalKeyMultiplicative;
                        }
                    }

                    List<BoardInputDescriptor> inputs;
                    {
                        inputs = new List<BoardInputDescriptor>();
                        for (int i = 0; i < bd.CountRX; ++i)
                        {
                            // Display names count from 1, while the identifier keeps the
                            // zero-based board and channel index. For example, board index 0 with
                            // channel 1 gives "Deltacast (#1) Rx2" and "DELTACAST,0,1".
                            inputs.Add(
                                new BoardInputDescriptor(
                                    string.Format("Deltacast (#{0}) Rx{1}", bd.Index + 1, i + 1),
                                    string.Format("DELTACAST,{0},{1}", bd.Index, i), i)
                                );
                        }
                    }

                    boards.Add(new BoardDescriptor(this, string.Format("{0} (#{1})", bd, bd.Index + 1), modes, supported_formats,
                                                    string.Format("DELTACAST,{0}", bd.Index), inputs.ToArray(), bd.Index));
                }

                // Each board's own input count is captured before any cross-adding. The count
                // passed for board j therefore stays its original number of inputs, even after
                // board j has received inputs from other boards.
                int[] cnts = new int[boards.Count];

                for (int i = 0; i < boards.Count; ++i)
                    cnts[i] = boards[i].Inputs.Length;

                for (int i = 0; i < boards.Count; ++i)
                {
                    for (int j = 0; j < boards.Count; ++j)
                    {
                        // A board is never offered its own inputs.
                        if (i == j) continue;

                        boards[i].AddInputDescriptor(boards[j].Inputs, cnts[j]);
                    }
                }

                // Reached only when enumeration finished; an exception leaves apiAvailable false,
                // and boards may hold the descriptors built before the failure.
                apiAvailable = true;
            }
            catch (Exception ex)
            {
                VLog.Error(BroadcastManager.MODULE,
                "Error accessing Deltacast API", ex, VPopup.Never);

            }
        }

    }

    [Serializable]
    class Deltacast_Configuration : BroadcastConfiguration
    {
        public Deltacast_Configuration()
        {
        }

        bool sd_on_hd = false;
        public bool SD_Input_on_HD_Output
        {
            get { return sd_on_hd; }
            set { sd_on_hd = value; }
        }


        int watchdogTimer = 0;
        public int WatchdogTimer
        {
            get { return watchdogTimer; }
            set { watchdogTimer = value; }
        }


        int internalKeyBackgroundDelay = 0;
        public int InternalKeyBackgroundDelay
        {
            get { return internalKeyBackgroundDelay; }
            set { internalKeyBackgroundDelay = value; }
        }


        public override BroadcastConfiguration Clone()
        {
            var r = new Deltacast_Configuration();
            r.CopyFrom(this);
            return r;
        }

        public override void CopyFrom(BroadcastConfiguration config)
        {
            base.CopyFrom(config);

            var x = config as Deltacast_Configuration;
            
            // If config is not a Deltacast_Configuration, the Deltacast-specific fields fall back
            // to their defaults instead of keeping their old values.
            this.sd_on_hd = x?.sd_on_hd ?? false;
            this.watchdogTimer = x?.watchdogTimer ?? 0;
            this.internalKeyBackgroundDelay = x?.internalKeyBackgroundDelay ?? 0;
        }

        public override void Validate(BoardDescriptor bd)
        {
            // Buffer size is clamped to the range 2 to 10.
            if (this.BufferSize < 2)
                this.BufferSize = 2;

            if (this.BufferSize > 10)
                this.BufferSize = 10;

            // Any nonzero delay, negative ones included, becomes 4, so afterwards the delay is
            // either 0 or 4; a delay of 4 then turns off SD input on HD output.
            if (this.InternalKeyBackgroundDelay != 0)
                this.InternalKeyBackgroundDelay = 4;

            if(this.InternalKeyBackgroundDelay > 0)
                this.SD_Input_on_HD_Output = false;

            

            // In an internal key mode the genlock source is forced. With a background delay it
            // locks to input 2 and the buffer is pinned to 2; otherwise it locks to input 1.
            if((this.OperationMode & BoardOperationModes.InternalKeyMask) != 0)
            {
                if (internalKeyBackgroundDelay > 0)
                {
                    this.GenlockSource = Deltacast_Vendor.Input2GenlockSource;
                    this.BufferSize = 2;
                }
                else
                {
                    this.GenlockSource = Deltacast_Vendor.Input1GenlockSource;
                }
            }

            // Without genlock the offsets are zeroed; otherwise they are clamped into the raw
            // frame, so a raw width of 1000 turns a GenlockH of 1200 into 999.
            if (this.GenlockSource == GenlockSource.NONE)
            {
                this.GenlockH = 0;
                this.GenlockV = 0;
            }
            else
            {
                VideoFormat fmt = this.VideoFormat;
                Size s = fmt.RawFrameSize;

                if (this.GenlockH < 0)
                    this.GenlockH = 0;
                if (this.GenlockH >= s.Width)
                    this.GenlockH = s.Width - 1;

                if (this.GenlockV < 0)
                    this.GenlockV = 0;
                if (this.GenlockV >= s.Height)
                    this.GenlockV = s.Height - 1;
            }

            // Watchdog is kept between 0 and 60000.
            if(this.WatchdogTimer < 0)
                this.WatchdogTimer = 0;

            if(this.WatchdogTimer > 60000) // 1 min
                this.WatchdogTimer = 60000;

            // Base validation runs last, after the Deltacast-specific adjustments.
            base.Validate(bd);
        }


        public override string ExtenedConfigName
        {
            get { return "More..."; }
        }

        public override Control CreateExtendedConfig(BroadcastConfiguration cfg)
        {
            return new ExtCfg_Deltacast(cfg);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);


            // Fields are written in the same order Deserialize reads them; the version number
            // tells a reader how many of them are present.
            serializer.WriteVersion(3, Zalrafen2008.R5_25, "MachineConfig, Deltacast", false);

            serializer.Write(this.sd_on_hd);

            serializer.Write(this.watchdogTimer);

            serializer.Write(this.internalKeyBackgroundDelay);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            
            // Older streams lack the later fields: version 0 has none, version 1 only the SD-on-HD
            // flag, and version 2 adds the watchdog; missing fields take their defaults.
            var v = deserializer.ReadVersion(3);
            this.sd_on_hd = v < 1 ? false : deserializer.ReadBoolean();

            this.watchdogTimer = v < 2 ? 0 : deserializer.ReadInt32();
            this.internalKeyBackgroundDelay = v < 3 ? 0 : deserializer.ReadInt32();
        }
    }
}
