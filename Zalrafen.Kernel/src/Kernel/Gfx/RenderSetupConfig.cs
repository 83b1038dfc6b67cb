using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using SlimDX;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;
using Point = System.Windows.Point;
using Vector3 = SlimDX.Vector3;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>How a pipe uses its render setup: online on the primary screen (the machine's own setup, Custom),
	/// as a preview of the design (Designer), as a cluster preview (several screens or machines) and the modes the
	/// nodes ask for.</summary>
	public enum VRenderSetupMode
	{
		kSetupMode_PrimaryScreenOnline = 0,
		kSetupMode_PreviewDesign,
		kSetupMode_PrimaryScreenMulti,
		Custom = kSetupMode_PrimaryScreenOnline,
		Designer = kSetupMode_PreviewDesign,
		ClusterPreview = kSetupMode_PrimaryScreenMulti,
		NoRenderSetup = 3,
		Null,
		SCREEN,
		Screenshot,
		Preview,
		PreviewMode,
		PreviewBardEditor,
		PinwheelPreview,
		MachinePreview,
		Cluster,
		ClusterLocalPreview,
		ClusterDistributed,
		DistributedMachine,
		Exclusive,
		Render,
		PipeMode,
		DomeRenderer,
		RemotePerspective,
		SimulateReflection,
		ViewportMask,
	}

	/// <summary>How the frame of a render setup is made: without setup, one screen, or in several passes.</summary>
	public enum VRenderSetupTechnique
	{
		kRSTechnique_NoSetup = 0,
		SingleScreen,
		Single2D,
		kRSTechnique_MultiPass,
		ClusteredLogAdaption,
	}

	/// <summary>The pipes (bit n: pipe n) a render pass renders for.</summary>
	[Flags]
	public enum RenderChannel
	{
		None = 0,
		Color = 1 << 0,
		Channel1 = 1 << 1,
		Channel2 = 1 << 2,
		Channel3 = 1 << 3,
		All = -1,
	}

	/// <summary>A render setup: its design and production sizes, its position in the cluster and its passes.</summary>
	public interface IRenderSetup
	{
		VRenderSetupTechnique SetupTechnique { get; }
		int DesignResolutionX { get; }
		int DesignResolutionY { get; }
		int ProductionResolutionX { get; }
		int ProductionResolutionY { get; }
		int LocationX { get; }
		int LocationY { get; }
		List<VRenderPassDefinition> DesignPassDefinitions { get; }
		List<VRenderPassDefinition> ProductionPassDefinitions { get; }

		/// <summary>The screens of the setup in cluster pixels, by machine.</summary>
		IEnumerable<SetupRectangle> Rectangles { get; }

		/// <summary>The size the setup renders at in <paramref name="mode"/>.</summary>
		Size GetSize(VRenderSetupMode mode);
	}

	/// <summary>The screen of a machine in the cluster, in cluster pixels.</summary>
	public struct SetupRectangle
	{
		public int MachineID;
		public Rectangle Rect;

		public SetupRectangle(int machineID, Rectangle rect) { MachineID = machineID; Rect = rect; }
	}

	/// <summary>
	/// One pass of a render setup: the part of the design (position and size) it renders, where that lands
	/// on the output (offset), and how it modifies the viewport and the projection.
	/// </summary>
	public class VRenderPassDefinition
	{
		public Guid GUID { get; set; } = Guid.NewGuid();
		public bool Disabled { get; set; }

		public int PassPositionX { get; set; }
		public int PassPositionY { get; set; }
		public int PassResolutionX { get; set; }
		public int PassResolutionY { get; set; }
		public int PassOffsetX { get; set; }
		public int PassOffsetY { get; set; }

		/// <summary>The position of the pass's machine in the cluster.</summary>
		public int MachinePosX { get; set; }
		public int MachinePosY { get; set; }

		public float VPScaleXModifier { get; set; } = 1;
		public float VPScaleYModifier { get; set; } = 1;
		public float VPPositionXModifier { get; set; }
		public float VPPositionYModifier { get; set; }
		public float ProjScaleXModifier { get; set; } = 1;
		public float ProjScaleYModifier { get; set; } = 1;
		public float LookAtXModifier { get; set; }
		public float LookAtYModifier { get; set; }

		/// <summary>Rotation of the projection, in degrees.</summary>
		public float RotationModifier { get; set; }

		public Rectangle PassRectangle { get { return new Rectangle(PassPositionX, PassPositionY, PassResolutionX, PassResolutionY); } }

		/// <summary>
		/// The part of <paramref name="subVP"/> (in design pixels of <paramref name="baseVP"/>) that this pass
		/// shows, in pixels of the pass; null when it shows none. The projection adjustment maps the sub
		/// viewport's image onto that part.
		/// </summary>
		public Rectangle? GetVisualPassVP(Engine.Viewport baseVP, Engine.Viewport subVP, out Vector3? projScaleAdjust, out Vector3? projTransAdjust)
		{
			return GetVisual(PassRectangle, subVP, out projScaleAdjust, out projTransAdjust);
		}

		/// <summary>As <see cref="GetVisualPassVP"/>, for the whole screen of the pass's machine.</summary>
		public Rectangle? GetVisualMachineVP(Engine.Viewport baseVP, Engine.Viewport subVP, out Vector3? projScaleAdjust, out Vector3? projTransAdjust)
		{
			Rectangle machine = new Rectangle(MachinePosX, MachinePosY, baseVP.Width, baseVP.Height);
			return GetVisual(machine, subVP, out projScaleAdjust, out projTransAdjust);
		}

		static Rectangle? GetVisual(Rectangle area, Engine.Viewport subVP, out Vector3? projScaleAdjust, out Vector3? projTransAdjust)
		{
			projScaleAdjust = null;
			projTransAdjust = null;

			Rectangle sub = new Rectangle(subVP.X, subVP.Y, subVP.Width, subVP.Height);
			Rectangle visible = Rectangle.Intersect(sub, area);
			if (visible.Width <= 0 || visible.Height <= 0 || sub.Width <= 0 || sub.Height <= 0) return null;

			// The visible part's share of the sub viewport, and its centre's shift against the sub
			// viewport's centre, in clip space (-1..1, y up).
			float sx = (float)sub.Width / visible.Width;
			float sy = (float)sub.Height / visible.Height;
			float cx = ((sub.Left + sub.Right) - (float)(visible.Left + visible.Right)) / visible.Width;
			float cy = ((visible.Top + visible.Bottom) - (float)(sub.Top + sub.Bottom)) / visible.Height;
			projScaleAdjust = new Vector3(sx, sy, 1);
			projTransAdjust = new Vector3(cx / sx, cy / sy, 0);

			return new Rectangle(visible.X - area.X, visible.Y - area.Y, visible.Width, visible.Height);
		}
	}

	/// <summary>The render setup of one machine.</summary>
	public class VRenderMachineSetup : IRenderSetup
	{
		public int MachineID { get; set; }
		public string Name { get; set; }
		public VRenderSetupTechnique SetupTechnique { get; set; } = VRenderSetupTechnique.SingleScreen;
		public int DesignResolutionX { get; set; }
		public int DesignResolutionY { get; set; }
		public int ProductionResolutionX { get; set; }
		public int ProductionResolutionY { get; set; }
		public int LocationX { get; set; }
		public int LocationY { get; set; }
		public List<VRenderPassDefinition> DesignPassDefinitions { get; } = new List<VRenderPassDefinition>();
		public List<VRenderPassDefinition> ProductionPassDefinitions { get; } = new List<VRenderPassDefinition>();

		public IEnumerable<SetupRectangle> Rectangles
		{
			get { yield return new SetupRectangle(MachineID, new Rectangle(LocationX, LocationY, DesignResolutionX, DesignResolutionY)); }
		}

		public Size GetSize(VRenderSetupMode mode)
		{
			return mode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline
				? new Size(ProductionResolutionX, ProductionResolutionY)
				: new Size(DesignResolutionX, DesignResolutionY);
		}

		/// <summary>One machine (ID 0) rendering one screen of <paramref name="width"/> x <paramref name="height"/> in one pass.</summary>
		public static VRenderMachineSetup CreateSingleMachineSetup(int width, int height)
		{
			VRenderMachineSetup setup = new VRenderMachineSetup
			{
				Name = string.Format("{0}x{1}", width, height),
				DesignResolutionX = width,
				DesignResolutionY = height,
				ProductionResolutionX = width,
				ProductionResolutionY = height,
			};
			VRenderPassDefinition pass = new VRenderPassDefinition { PassResolutionX = width, PassResolutionY = height };
			setup.DesignPassDefinitions.Add(pass);
			setup.ProductionPassDefinitions.Add(pass);
			return setup;
		}
	}

	/// <summary>The render setup of a cluster: the machines' setups by machine ID; its size covers them all.</summary>
	public class VRenderClusterSetup : IRenderSetup, IEnumerable<VRenderMachineSetup>
	{
		readonly List<VRenderMachineSetup> machines = new List<VRenderMachineSetup>();

		public string Name { get; set; }
		public VRenderSetupTechnique SetupTechnique { get; set; } = VRenderSetupTechnique.SingleScreen;
		public int DesignResolutionX { get; set; }
		public int DesignResolutionY { get; set; }
		public int ProductionResolutionX { get; set; }
		public int ProductionResolutionY { get; set; }
		public int LocationX { get; set; }
		public int LocationY { get; set; }
		public List<VRenderPassDefinition> DesignPassDefinitions { get; } = new List<VRenderPassDefinition>();
		public List<VRenderPassDefinition> ProductionPassDefinitions { get; } = new List<VRenderPassDefinition>();

		public int Count { get { return machines.Count; } }

		/// <summary>More than one machine renders a part of the cluster.</summary>
		public bool IsMultiMachineSetup { get { return machines.Count > 1; } }

		/// <summary>Adds (or replaces) the setup of its machine.</summary>
		public void Add(VRenderMachineSetup machine)
		{
			if (machine == null) throw new ArgumentNullException("machine");
			machines.RemoveAll(m => m.MachineID == machine.MachineID);
			machines.Add(machine);
		}

		public bool TryGetValue(int machineID, out VRenderMachineSetup machine)
		{
			machine = machines.Find(m => m.MachineID == machineID);
			return machine != null;
		}

		/// <summary>The setup <paramref name="mode"/> renders for <paramref name="machineID"/>: the whole cluster in the
		/// previews, else that machine's setup (null when it has none).</summary>
		public IRenderSetup GetRenderSetup(VRenderSetupMode mode, int machineID)
		{
			if (mode == VRenderSetupMode.ClusterPreview) return this;
			VRenderMachineSetup machine;
			return TryGetValue(machineID, out machine) ? machine : null;
		}

		/// <summary>
		/// Sizes the cluster to the union of its machines' screens, and takes over the passes: a cluster of one
		/// machine renders as that machine, several machines render one pass each.
		/// </summary>
		public void Validate()
		{
			if (machines.Count == 0) throw new InvalidOperationException("A render setup needs at least one machine.");
			Rectangle design = Rectangle.Empty, production = Rectangle.Empty;
			foreach (VRenderMachineSetup m in machines)
			{
				design = design.IsEmpty ? new Rectangle(m.LocationX, m.LocationY, m.DesignResolutionX, m.DesignResolutionY)
					: Rectangle.Union(design, new Rectangle(m.LocationX, m.LocationY, m.DesignResolutionX, m.DesignResolutionY));
				production = production.IsEmpty ? new Rectangle(m.LocationX, m.LocationY, m.ProductionResolutionX, m.ProductionResolutionY)
					: Rectangle.Union(production, new Rectangle(m.LocationX, m.LocationY, m.ProductionResolutionX, m.ProductionResolutionY));
			}
			DesignResolutionX = design.Right;
			DesignResolutionY = design.Bottom;
			ProductionResolutionX = production.Right;
			ProductionResolutionY = production.Bottom;

			DesignPassDefinitions.Clear();
			ProductionPassDefinitions.Clear();
			if (machines.Count == 1)
			{
				SetupTechnique = machines[0].SetupTechnique;
				DesignPassDefinitions.AddRange(machines[0].DesignPassDefinitions);
				ProductionPassDefinitions.AddRange(machines[0].ProductionPassDefinitions);
			}
			else
			{
				SetupTechnique = VRenderSetupTechnique.kRSTechnique_MultiPass;
				foreach (VRenderMachineSetup m in machines)
				{
					VRenderPassDefinition pass = new VRenderPassDefinition
					{
						PassPositionX = m.LocationX,
						PassPositionY = m.LocationY,
						PassResolutionX = m.DesignResolutionX,
						PassResolutionY = m.DesignResolutionY,
						MachinePosX = m.LocationX,
						MachinePosY = m.LocationY,
					};
					DesignPassDefinitions.Add(pass);
					ProductionPassDefinitions.Add(pass);
				}
			}
		}

		public IEnumerable<SetupRectangle> Rectangles
		{
			get
			{
				foreach (VRenderMachineSetup m in machines)
					foreach (SetupRectangle r in m.Rectangles) yield return r;
			}
		}

		public Size GetSize(VRenderSetupMode mode)
		{
			return mode == VRenderSetupMode.kSetupMode_PrimaryScreenOnline
				? new Size(ProductionResolutionX, ProductionResolutionY)
				: new Size(DesignResolutionX, DesignResolutionY);
		}

		public IEnumerator<VRenderMachineSetup> GetEnumerator() { return machines.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return machines.GetEnumerator(); }
	}

	/// <summary>
	/// The part of the cluster that takes touch input (cluster pixels; empty: all of it). Touch positions are
	/// relative (0..1): those of a device on this machine cover the touch rectangle, external ones the cluster.
	/// </summary>
	public class VRenderTouchSetup
	{
		public Rectangle TouchRectangle { get; set; }

		/// <summary>The touch rectangle relative to the cluster's size.</summary>
		public RectangleF TouchRectangleClusterRelative { get; private set; } = new RectangleF(0, 0, 1, 1);

		public bool IsFullClusterTouchable { get; private set; } = true;

		public void Init(IRenderSetup cluster, IRenderSetup machineSetup, VRenderSetupMode mode)
		{
			IRenderSetup whole = cluster ?? machineSetup;
			int cx = whole != null ? whole.DesignResolutionX : 0, cy = whole != null ? whole.DesignResolutionY : 0;
			Rectangle clusterRect = new Rectangle(0, 0, cx, cy);
			Rectangle touch = TouchRectangle.IsEmpty ? clusterRect : Rectangle.Intersect(TouchRectangle, clusterRect);
			if (cx <= 0 || cy <= 0 || touch.IsEmpty || touch == clusterRect)
			{
				IsFullClusterTouchable = true;
				TouchRectangleClusterRelative = new RectangleF(0, 0, 1, 1);
				return;
			}
			IsFullClusterTouchable = false;
			TouchRectangleClusterRelative = new RectangleF((float)touch.X / cx, (float)touch.Y / cy, (float)touch.Width / cx, (float)touch.Height / cy);
		}

		/// <summary>The cluster-relative position of a touch; null when an external touch lies outside the touch rectangle.</summary>
		public Point? MapInputToTouchableArea(double x, double y, bool external)
		{
			RectangleF r = TouchRectangleClusterRelative;
			if (external)
			{
				if (x < r.Left || x > r.Right || y < r.Top || y > r.Bottom) return null;
				return new Point(x, y);
			}
			return new Point(r.X + x * r.Width, r.Y + y * r.Height);
		}
	}

	/// <summary>What the nodes of a frame set on the graphics state: the clip planes of the mirror and clip plane
	/// filters (a bit per plane), the effect filters counted and the frames counted.</summary>
	public class GfxStateTracker
	{
		public readonly byte[] MirrorClipPlaneFilter = new byte[8];
		public readonly byte[] ClipPlaneFilter = new byte[8];
		public int EffectFilter;
		public ulong FrameCounter;

		/// <summary>At the start of a frame's scene: no planes, no effect filters; the frame counts.</summary>
		public void Reset()
		{
			Array.Clear(MirrorClipPlaneFilter, 0, MirrorClipPlaneFilter.Length);
			Array.Clear(ClipPlaneFilter, 0, ClipPlaneFilter.Length);
			EffectFilter = 0;
			FrameCounter++;
		}
	}

	/// <summary>The parameters a render device is created with.</summary>
	public class DevCreateParams
	{
		public int AdapterOrdinal { get; set; }
		public bool Fullscreen { get; set; }
		public bool ExclusiveFullscreen { get; set; }

		/// <summary>A borderless window over the screen instead of exclusive fullscreen.</summary>
		public bool VirtualFS { get; set; }
		public System.Windows.Forms.Screen VirtualFSScreen { get; set; }

		/// <summary>What a pipe's render setup is made from: the setup file, its blit targets, the aspect correction and touch.</summary>
		public class RenderSetupParams
		{
			internal MachineManagerInternal.BlitInfo BlitInfoVP { get; set; }
			internal MachineManagerInternal.BlitInfo BlitInfoDX { get; set; }
			public RenderSetupFile RenderSetupFile { get; set; }
			public Zalrafen.RenderSetup.VRenderSetupXml RenderSetupXml { get; set; }
			public double AspectCorrection { get; set; } = 1;
			public VRenderTouchSetup TouchSetup { get; set; }
		}
	}
}
