/*
 * Holds the render device's settings and moves them in three ways. Override copies the groups of
 * settings named by DevCfgField bits from another DevCfg, and CopyValues and the static Override
 * build on it. Serialize and Deserialize write and read the settings as a versioned binary stream
 * in a fixed order. Several bits move more than one property, so a flag names a group rather than
 * a single field.
 */
using System.Drawing;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>The settings of a DevCfg that an override can replace.</summary>
	[System.Flags]
	public enum DevCfgField
	{
		None = 0,
		Adapter = 1 << 0,
		Size = 1 << 1,
		SizeModeWin = 1 << 2,
		SizeModeFS = 1 << 3,
		Placement = 1 << 4,
		PlacementFS = 1 << 5,
		Fullscreen = 1 << 6,
		FullscreenRate = 1 << 7,
		FullscreenIsVirtual = 1 << 8,
		Multisampling = 1 << 9,
		ClusterTiming = 1 << 10,
		BorderFlag = 1 << 11,
		ShowPointer = 1 << 12,
		PreventQueuing = 1 << 13,
		BackbufferCount = 1 << 14,
		/// <summary>
		/// All of bits 0 to 14 are set: (1 &lt;&lt; 15) - 1 = 32767, one bit for each member above
		/// except None; a new member must stay below bit 15 or this value must grow.
		/// </summary>
		ALL = (1 << 15) - 1,
	}

	/// <summary>
	/// The render device's configuration: adapter, window and fullscreen size and placement,
	/// multisampling and presentation. A project stores one; layouts may override parts of it.
	/// </summary>
	public class DevCfg : CFG_Base
	{
		/// <summary>False for a configuration that was never set up.</summary>
		public bool Valid { get; set; } = true;
		public int Adapter { get; set; } = -1;
		public int SizeWidth { get; set; } = 1920;
		public int SizeHeight { get; set; } = 1080;
		/// <summary>Size of the preview a board's output shows; 0 for none.</summary>
		public int PreviewWidth { get; set; }
		public int PreviewHeight { get; set; }
		public DevCfgSizeModes SizeModeWindowed { get; set; } = DevCfgSizeModes.Resizable | DevCfgSizeModes.KeepAspect;
		public DevCfgSizeModes SizeModeFullscreen { get; set; } = DevCfgSizeModes.Resizable | DevCfgSizeModes.KeepAspect;
		public DevCfgPlacement Placement { get; set; } = DevCfgPlacement.MiddleCenter;
		public DevCfgPlacement PlacementFS { get; set; } = DevCfgPlacement.MiddleCenter;
		/// <summary>0: the desktop's size, -1: the project's size.</summary>
		public int FullscreenWidth { get; set; }
		public int FullscreenHeight { get; set; }
		/// <summary>
		/// Fullscreen size and rate start with All constraints, while multisampling starts with
		/// OrLower.
		/// </summary>
		public DevCfgConstraints FullscreenConstraints { get; set; } = DevCfgConstraints.All;
		/// <summary>0: the desktop's rate.</summary>
		public int FullscreenRate { get; set; }
		public DevCfgConstraints FullscreenRateConstraints { get; set; } = DevCfgConstraints.All;
		public bool FullscreenIsVirtual { get; set; }
		/// <summary>Samples; 0 none, negative values name presets.</summary>
		public int Multisampling { get; set; }
		public DevCfgConstraints MultisamplingConstraints { get; set; } = DevCfgConstraints.OrLower;
		public VClusterTiming ClusterTiming { get; set; } = VClusterTiming.Automatic;
		public bool Border { get; set; } = true;
		/// <summary>
		/// The XML form leaves this out, so an XmlSerializer round trip returns the initializer's
		/// Black; the binary stream carries it as an ARGB int.
		/// </summary>
		[XmlIgnore] public Color BorderColor { get; set; } = Color.Black;
		public bool ShowPointer { get; set; } = true;
		public bool PreventQueuing { get; set; }
		public int BackbufferCount { get; set; } = 2;

		/// <summary>
		/// GetDefault hands out this one shared instance, so changing its properties changes the
		/// default for every caller.
		/// </summary>
		public static readonly DevCfg DEFAULT = new DevCfg();

		protected override IConfiguration GetDefault() => DEFAULT;

		/// <summary>
		/// Passing ALL also copies Valid, which Override moves only when the set is exactly ALL.
		/// </summary>
		protected override void CopyValues(IConfiguration config) => Override((DevCfg)config, DevCfgField.ALL);

		/// <summary>Copies the flagged settings of src into this one.</summary>
		public void Override(DevCfg src, DevCfgField fields)
		{
			if ((fields & DevCfgField.Adapter) != 0) Adapter = src.Adapter;
			// The Size bit moves the preview size too; a Size override with 1280x720 and a 0x0
			// preview clears any preview the target had.
			if ((fields & DevCfgField.Size) != 0) { SizeWidth = src.SizeWidth; SizeHeight = src.SizeHeight; PreviewWidth = src.PreviewWidth; PreviewHeight = src.PreviewHeight; }
			// Valid follows only a full copy: ALL (32767) copies it, but ALL without Adapter
			// (32766) or any other partial set leaves it as it was.
			if (fields == DevCfgField.ALL) Valid = src.Valid;
			if ((fields & DevCfgField.SizeModeWin) != 0) SizeModeWindowed = src.SizeModeWindowed;
			if ((fields & DevCfgField.SizeModeFS) != 0) SizeModeFullscreen = src.SizeModeFullscreen;
			if ((fields & DevCfgField.Placement) != 0) Placement = src.Placement;
			if ((fields & DevCfgField.PlacementFS) != 0) PlacementFS = src.PlacementFS;
			// The Fullscreen bit carries width, height and their constraints together;
			// FullscreenRate and Multisampling likewise bring their constraints.
			if ((fields & DevCfgField.Fullscreen) != 0) { FullscreenWidth = src.FullscreenWidth; FullscreenHeight = src.FullscreenHeight; FullscreenConstraints = src.FullscreenConstraints; }
			if ((fields & DevCfgField.FullscreenRate) != 0) { FullscreenRate = src.FullscreenRate; FullscreenRateConstraints = src.FullscreenRateConstraints; }
			if ((fields & DevCfgField.FullscreenIsVirtual) != 0) FullscreenIsVirtual = src.FullscreenIsVirtual;
			if ((fields & DevCfgField.Multisampling) != 0) { Multisampling = src.Multisampling; MultisamplingConstraints = src.MultisamplingConstraints; }
			if ((fields & DevCfgField.ClusterTiming) != 0) ClusterTiming = src.ClusterTiming;
			// BorderFlag brings the border color along with the flag.
			if ((fields & DevCfgField.BorderFlag) != 0) { Border = src.Border; BorderColor = src.BorderColor; }
			if ((fields & DevCfgField.ShowPointer) != 0) ShowPointer = src.ShowPointer;
			if ((fields & DevCfgField.PreventQueuing) != 0) PreventQueuing = src.PreventQueuing;
			if ((fields & DevCfgField.BackbufferCount) != 0) BackbufferCount = src.BackbufferCount;
		}

		/// <summary>A copy of original with the flagged settings taken from overrides.</summary>
		public static DevCfg Override(DevCfg original, DevCfg overrides, DevCfgField fields)
		{
			// The overrides go to r, not to original; the fields pick which groups come from
			// overrides, e.g. Size | Multisampling (2 | 512 = 514).
			var r = (DevCfg)original.Clone();
			r.Override(overrides, fields);
			return r;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Fields are written in the order Deserialize reads them, one read for each write.
			// Enums go out as their int values, and Valid and the preview size are not written.
			serializer.WriteVersion(1, Zalrafen2008.R5_13, "DevCfg");
			serializer.Write(Adapter); serializer.Write(SizeWidth); serializer.Write(SizeHeight);
			serializer.Write((int)SizeModeWindowed); serializer.Write((int)SizeModeFullscreen);
			serializer.Write((int)Placement); serializer.Write((int)PlacementFS);
			serializer.Write(FullscreenWidth); serializer.Write(FullscreenHeight); serializer.Write((int)FullscreenConstraints);
			serializer.Write(FullscreenRate); serializer.Write((int)FullscreenRateConstraints); serializer.Write(FullscreenIsVirtual);
			serializer.Write(Multisampling); serializer.Write((int)MultisamplingConstraints); serializer.Write((int)ClusterTiming);
			serializer.Write(Border); serializer.Write(BorderColor.ToArgb()); serializer.Write(ShowPointer);
			serializer.Write(PreventQueuing); serializer.Write(BackbufferCount);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// Reads in Serialize's order; Valid, PreviewWidth and PreviewHeight are not read and
			// keep the values this instance already held.
			deserializer.ReadVersion(1);
			Adapter = deserializer.ReadInt32(); SizeWidth = deserializer.ReadInt32(); SizeHeight = deserializer.ReadInt32();
			SizeModeWindowed = (DevCfgSizeModes)deserializer.ReadInt32(); SizeModeFullscreen = (DevCfgSizeModes)deserializer.ReadInt32();
			Placement = (DevCfgPlacement)deserializer.ReadInt32(); PlacementFS = (DevCfgPlacement)deserializer.ReadInt32();
			FullscreenWidth = deserializer.ReadInt32(); FullscreenHeight = deserializer.ReadInt32(); FullscreenConstraints = (DevCfgConstraints)deserializer.ReadInt32();
			FullscreenRate = deserializer.ReadInt32(); FullscreenRateConstraints = (DevCfgConstraints)deserializer.ReadInt32(); FullscreenIsVirtual = deserializer.ReadBoolean();
			Multisampling = deserializer.ReadInt32(); MultisamplingConstraints = (DevCfgConstraints)deserializer.ReadInt32(); ClusterTiming = (VClusterTiming)deserializer.ReadInt32();
			Border = deserializer.ReadBoolean(); BorderColor = Color.FromArgb(deserializer.ReadInt32()); ShowPointer = deserializer.ReadBoolean();
			PreventQueuing = deserializer.ReadBoolean(); BackbufferCount = deserializer.ReadInt32();
		}
	}
}
