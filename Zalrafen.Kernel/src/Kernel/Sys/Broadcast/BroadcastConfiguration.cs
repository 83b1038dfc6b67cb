#region Using Directives

using System;

using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Zalrafen.License;

#endregion // Using Directives

namespace Zalrafen.Kernel.Sys.Broadcast
{
	/// <summary>
	/// Instances of this class hold the Broadcast configuration data.
	/// </summary>
	[ConfigEntry ("Broadcast", 500, "VideoOut", 10, "IxsaZa.Edit.MC_VideoOut, IxsaZa")]
	[EditionBrowsable(LicEdition.Pro)]
	public class BroadcastConfiguration : ICloneable, IVSerializable, IConfiguration
	{
		private BroadcastBoard board = null;
		private string boardUniqueID = null;
		private BoardOperationModes operationMode = BoardOperationModes.NONE;
		private VideoFormat videoFormat;
		private bool preview = false;
		private int multisampling = 0;
		private int bufferSize = 0;
		private bool threadedDMA = false;
		private GenlockSource genlockSource = GenlockSource.NONE;
		private int genlockH = 0;
		private int genlockV = 0;

		#region properties

		/// <summary>
		/// Gets or Sets the BoardUniqueID of the Broadcast Board.
		/// </summary>
		public string BoardUniqueID
		{
			get { return boardUniqueID; }
			set { boardUniqueID = value; }
		}

		/// <summary>
		/// Gets or Sets the OperationMode of the Broadcast Board.
		/// </summary>
		public BoardOperationModes OperationMode
		{
			get { return operationMode; }
			set { operationMode = value; }
		}

		/// <summary>
		/// Gets or Sets the VideoFormat of the Broadcast Board.
		/// </summary>
		public VideoFormat VideoFormat
		{
			get { return videoFormat; }
			set { videoFormat = value; }
		}

		/// <summary>
		/// Gets or Sets the Preview Flag of the Broadcast Board.
		/// </summary>
		public bool Preview
		{
			get { return preview; }
			set { preview = value; }
		}

		/// <summary>
		/// Gets or Sets the Multisampling Level of the Broadcast Board.
		/// </summary>
		public int Multisampling
		{
			get { return multisampling; }
			set { multisampling = value; }
		}

		/// <summary>
		/// Gets or Sets the BufferSize of the Broadcast Board.
		/// </summary>
		public int BufferSize
		{
			get { return bufferSize; }
			set { bufferSize = value; }
		}

		/// <summary>
		/// Gets or Sets if threaded DMA is Enabled.
		/// </summary>
		public bool ThreadedDMA
		{
			get { return threadedDMA; }
			set { threadedDMA = value; }
		}
		
		/// <summary>
		/// Gets or Sets the GenlockSource of the Broadcast Board.
		/// </summary>
		public GenlockSource GenlockSource
		{
			get { return genlockSource; }
			set { genlockSource = value; }
		}

		/// <summary>
		/// Gets or Sets the GenlockH of the Broadcast Board.
		/// </summary>
		public int GenlockH
		{
			get { return genlockH; }
			set { genlockH = value; }
		}

		/// <summary>
		/// Gets or Sets the GenlockV of the Broadcast Board.
		/// </summary>
		public int GenlockV
		{
			get { return genlockV; }
			set { genlockV = value; }
		}

		/// <summary>
		/// Returns true if the Board is probably a DVI.
		/// </summary>
		public bool IsDVI
		{
			get
			{
				return BroadcastManager.IsDVI(this);
			}
		}

		#endregion // properties

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration">Zalrafen.Kernel.Sys.Broadcast.BroadcastConfiguration</see> class.
		/// </summary>
		public BroadcastConfiguration()
		{
		}

		#endregion // constructors

		/// <summary>
		/// Sets this Config to the Default for the Given Board Type.
		/// </summary>
		public virtual void SetDefault(BoardDescriptor bd)
		{
			// A null descriptor falls back to BroadcastManager.NONE, so Reset (which passes null)
			// still ends with a full set of defaults.
			if (bd == null) bd = BroadcastManager.NONE;

			this.BoardUniqueID = bd.UniqueID;

			// The first mode the board offers wins, in this order: Fullscreen, then
			// ExternalKeyMultiplicative, then InternalKeyMultiplicative. InternalKeyAdditive is
			// used when none of them is flagged, whether or not the board lists it.
			if ((bd.OperationModes & BoardOperationModes.Fullscreen) != 0)
			{
				this.OperationMode = BoardOperationModes.Fullscreen;
			}
			else
			if ((bd.OperationModes & BoardOperationModes.ExternalKeyMultiplicative) != 0)
			{
				this.OperationMode = BoardOperationModes.ExternalKeyMultiplicative;
			}
			else
			if ((bd.OperationModes & BoardOperationModes.InternalKeyMultiplicative) != 0)
			{
				this.OperationMode = BoardOperationModes.InternalKeyMultiplicative;
			}
			else
			{
				this.OperationMode = BoardOperationModes.InternalKeyAdditive;
			}

			// Preview follows the vendor capability, not the single board.
			this.Preview = bd.Vendor.CanPreview;

			// Set Default VideoFormat to prefer NTSC or PAL, otherwise use first supported format
			if (bd.SupportsVideoFormat(VideoFormat.NTSC))
			{
				this.VideoFormat = VideoFormat.NTSC;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.PAL))
			{
				this.VideoFormat = VideoFormat.PAL;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD720p_59_94))
			{
				this.VideoFormat = VideoFormat.HD720p_59_94;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD720p_60_00))
			{
				this.VideoFormat = VideoFormat.HD720p_60_00;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD720p_50_00))
			{
				this.VideoFormat = VideoFormat.HD720p_50_00;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080i_59_94))
			{
				this.VideoFormat = VideoFormat.HD1080i_59_94;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080i_60_00))
			{
				this.VideoFormat = VideoFormat.HD1080i_60_00;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080i_50_00))
			{
				this.VideoFormat = VideoFormat.HD1080i_50_00;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080p_29_97))
			{
                this.VideoFormat = VideoFormat.HD1080p_29_97;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080p_30_00))
			{
				this.VideoFormat = VideoFormat.HD1080p_30_00;
			}
			else if (bd.SupportsVideoFormat(VideoFormat.HD1080p_25_00))
			{
				this.VideoFormat = VideoFormat.HD1080p_25_00;
			}
			else
			{
				// This branch assumes the descriptor lists at least one format; an empty
				// VideoFormats list throws here.
				this.VideoFormat = bd.VideoFormats[0];
			}

			// These values are fixed defaults, not taken from the board; a derived Validate, such
			// as the DVS one, may raise BufferSize from 0 to its own minimum.
			this.Multisampling = -2;
			this.ThreadedDMA = true;
			this.BufferSize = 0;

			this.GenlockSource = GenlockSource.NONE;
			this.GenlockH = 0;
			this.GenlockV = 0;

			// Validate runs last so that board-specific overrides can correct the defaults chosen
			// above.
			Validate(bd);
		}

		/// <summary>
		/// Validates the Settings of the Config.
		/// </summary>
		public virtual void Validate(BoardDescriptor bd)
		{
			// With no descriptor nothing is checked and the settings stay as they are.
			if (bd != null)
			{
				BoardOperationModes bom = bd.OperationModes;

				// This only acts when the mode shares no bit with the board's modes.
				if ((this.operationMode & bom) == 0)	// Operation mode not supported by the board
				{
					// Only modes holding an external-key bit are changed; the XOR flips every bit
					// of ExternalKeyMask, and any other unsupported mode is kept unchanged.
					if ((this.operationMode & BoardOperationModes.ExternalKeyMask) != 0)
						this.operationMode = (this.operationMode ^ BoardOperationModes.ExternalKeyMask);
				}
			}
		}

		/// <summary>
		/// Attaches a Board to this Config.
		/// </summary>
		/// <param name="board">The board instance that should be attached.</param>
		public virtual void AttachBoard(BroadcastBoard board)
		{
			// The board reference is not copied by CopyFrom, cloned or serialized; each instance
			// has to attach its own board.
			this.board = board;
		}

		/// <summary>
		/// Returns the Name of the Extended Config Class.
		/// </summary>
		public virtual string ExtenedConfigName
		{
			get
			{
				return null;
			}
		}

		#region Clone and Copy

		/// <summary>
		/// Copies every persisted setting but not the attached board. The VideoFormat reference is
		/// shared, not duplicated. A null config throws.
		/// </summary>
		public virtual void CopyFrom(BroadcastConfiguration config)
		{
			this.boardUniqueID = config.boardUniqueID;

			this.operationMode = config.operationMode;
			this.videoFormat = config.videoFormat;

			this.preview = config.preview;

			this.multisampling = config.multisampling;
			this.bufferSize = config.bufferSize;
			this.threadedDMA = config.threadedDMA;

			this.genlockSource = config.genlockSource;
			this.genlockH = config.genlockH;
			this.genlockV = config.genlockV;
		}

		#endregion // Clone and Copy

		#region Editor

		/// <summary>
		/// Create an Extended Config and Returns it as a Control.
		/// </summary>
		public virtual Control CreateExtendedConfig(BroadcastConfiguration cfg)
		{
			// default implementation = no Extended config

			return null;
		}

		#endregion // Editor

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			this.Serialize(serializer, context);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			this.Deserialize(deserializer, context);
		}
		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Version 1 fixes the field order below; Deserialize has to read the same fields in
			// the same order and types, and any new field needs a new version.
			serializer.WriteVersion(1);

			serializer.Write(this.boardUniqueID);

			serializer.Write((Int32)this.operationMode);
			// VideoFormat and GenlockSource are written as objects while the operation mode is
			// written as an Int32, so each read in Deserialize has to use the matching call.
			serializer.Write(this.videoFormat);
			serializer.Write(this.preview);
			serializer.Write(this.multisampling);
			serializer.Write(bufferSize);
			serializer.Write(threadedDMA);
			serializer.Write(genlockSource);
			serializer.Write(genlockH);
			serializer.Write(genlockV);
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);

            this.boardUniqueID = deserializer.ReadString();

			// The mode is cast back from its raw value without a range check; Validate is not
			// called here.
			this.operationMode = (BoardOperationModes)deserializer.ReadInt32();
			this.videoFormat = (VideoFormat)deserializer.ReadObject();
			this.preview = deserializer.ReadBoolean();
			this.multisampling = deserializer.ReadInt32();
			this.bufferSize = deserializer.ReadInt32();
			this.threadedDMA = deserializer.ReadBoolean();
			this.genlockSource = (GenlockSource)deserializer.ReadObject();
			this.genlockH = deserializer.ReadInt32();
			this.genlockV = deserializer.ReadInt32();
		}

		#endregion

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		public virtual BroadcastConfiguration Clone()
		{
			// Subclasses have to override Clone so that the copy keeps the derived type.
			BroadcastConfiguration n = new BroadcastConfiguration();
			n.CopyFrom(this);
			return n;
		}

		#endregion

		#region IConfiguration Members

		void IConfiguration.CopyFrom(IConfiguration config)
		{
			// Other configuration types are ignored and do not throw, so the copy can silently do
			// nothing.
			if (config is BroadcastConfiguration) this.CopyFrom((BroadcastConfiguration)config);
		}

		void IConfiguration.Reset()
		{
			// A reset always uses the BroadcastManager.NONE descriptor, not the attached board.
			this.SetDefault(null);
		}

		IConfiguration IConfiguration.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
