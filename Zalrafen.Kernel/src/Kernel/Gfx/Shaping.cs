using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Matrix = SlimDX.Matrix;
using Vector3 = SlimDX.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;

// Render shaping: the outputs (projectors) of a render setup, each with its warp groups that map a part of
// the rendered design onto the output, a test pattern and the editor's overlay. The render setup hands the
// design to each output's groups (VRenderSetup.ShapeTexture); the shaping device draws through the engine.
namespace Zalrafen.Config.Shaping
{
	/// <summary>How the shaping device makes a texture.</summary>
	[Flags]
	public enum TexFlags
	{
		None = 0,
		RenderTarget = 1 << 0,
		/// <summary>16 bit linear channels (outputs wider than 8 bit).</summary>
		Linear16 = 1 << 1,
	}

	/// <summary>The shaping's drawing device: its textures, the target drawn to and the transform of the groups.</summary>
	public class wDevice : IDisposable
	{
		readonly List<TextureHandle> textures = new List<TextureHandle>();
		Matrix transform = Matrix.Identity;
		Rect target;
		TextureHandle targetTexture;
		bool inTarget;

		/// <summary>The document whose outputs are drawn now.</summary>
		public wDocument User { get; private set; }

		/// <summary>The transform the groups are drawn with (clip space of the target).</summary>
		public Matrix Transform { get { return transform; } }

		public void RegisterDeviceUser(wDocument document)
		{
			User = document;
			if (document != null) document.Device = this;
		}

		public TextureHandle CreateTexture(int sizeX, int sizeY, TexFlags flags)
		{
			CreateTextureFlag f = (flags & TexFlags.RenderTarget) != 0 ? CreateTextureFlag.RenderTarget : CreateTextureFlag.None;
			PixelFormat format = (flags & TexFlags.Linear16) != 0 ? PixelFormat.A16B16G16R16F : PixelFormat.A8R8G8B8;
			CreateTexturePara p = new CreateTexturePara(f, Math.Max(1, sizeX), Math.Max(1, sizeY), format);
			TextureHandle t = EngineApi.CreateTexture(ref p, IntPtr.Zero, 0);
			textures.Add(t);
			return t;
		}

		/// <summary>Starts drawing into <paramref name="rect"/> of <paramref name="texture"/>, cleared to <paramref name="clearColor"/>.</summary>
		public void BeginTarget(TextureHandle texture, Rect rect, Vector4 clearColor)
		{
			if (inTarget) EndTarget();
			target = rect;
			targetTexture = texture;
			TargetPara tp = new TargetPara { ColorBuffer0 = texture, Viewport = rect };
			EngineApi.BeginTarget(ref tp);
			uint c = ((uint)(Misc.Saturate(clearColor.w) * 255) << 24) | ((uint)(Misc.Saturate(clearColor.x) * 255) << 16)
				| ((uint)(Misc.Saturate(clearColor.y) * 255) << 8) | (uint)(Misc.Saturate(clearColor.z) * 255);
			EngineApi.ClearViewport(TargetFlag.Color, c, 1, 0);
			transform = Matrix.Identity;
			inTarget = true;
		}

		/// <summary>The groups drawn next go through <paramref name="m"/> (their projection into the output).</summary>
		public void TransformMatrix(ref Matrix m) { transform = m; }

		/// <summary>The next drawing is in the target's pixels (clip space mapped onto the target rectangle).</summary>
		public void TransformPixel()
		{
			transform = Matrix.Scaling(2f / Math.Max(1, target.SizeX), -2f / Math.Max(1, target.SizeY), 1) * Matrix.Translation(-1, 1, 0);
		}

		/// <summary>The part of the target the unit square (-1..1) covers under <paramref name="m"/>.</summary>
		Rect Project(Matrix m)
		{
			Vector3 a = Vector3.TransformCoordinate(new Vector3(-1, 1, 0), m);
			Vector3 b = Vector3.TransformCoordinate(new Vector3(1, -1, 0), m);
			int x0 = target.x0 + (int)((Math.Min(a.X, b.X) + 1) * 0.5f * target.SizeX);
			int x1 = target.x0 + (int)((Math.Max(a.X, b.X) + 1) * 0.5f * target.SizeX);
			int y0 = target.y0 + (int)((1 - Math.Max(a.Y, b.Y)) * 0.5f * target.SizeY);
			int y1 = target.y0 + (int)((1 - Math.Min(a.Y, b.Y)) * 0.5f * target.SizeY);
			return new Rect(x0, y0, x1, y1);
		}

		/// <summary>Draws <paramref name="source"/> onto the part of the target the unit square covers under <paramref name="m"/>.</summary>
		public void DrawQuad(TextureHandle source, Matrix m)
		{
			Rect dst = Project(m);
			if (!inTarget || !dst.IsPositive) return;
			CreateTexturePara info = new CreateTexturePara();
			EngineApi.GetTextureInfo(source, ref info);
			EngineApi.StretchRect(source, new Rect(0, 0, info.SizeX, info.SizeY), targetTexture, dst);
		}

		/// <summary>Draws the outline of the unit square under <paramref name="m"/> in <paramref name="argb"/>.</summary>
		public void DrawFrame(Matrix m, uint argb)
		{
			Rect r = Project(m);
			if (!inTarget || !r.IsPositive) return;
			EngineApi.BeginColorFill(targetTexture);
			EngineApi.DoColorFill(new Rect(r.x0, r.y0, r.x1, r.y0 + 1), argb);
			EngineApi.DoColorFill(new Rect(r.x0, r.y1 - 1, r.x1, r.y1), argb);
			EngineApi.DoColorFill(new Rect(r.x0, r.y0, r.x0 + 1, r.y1), argb);
			EngineApi.DoColorFill(new Rect(r.x1 - 1, r.y0, r.x1, r.y1), argb);
			EngineApi.EndColorFill();
		}

		public void EndTarget()
		{
			if (!inTarget) return;
			EngineApi.EndTarget();
			inTarget = false;
		}

		/// <summary>Lets go of the device's textures (device lost or reset).</summary>
		public void ResetDX()
		{
			foreach (TextureHandle t in textures) EngineApi.RecycleTexture(t);
			textures.Clear();
		}

		public void Dispose() { ResetDX(); }
	}

	/// <summary>The test pattern settings of a shaping document.</summary>
	public class wTestPatternConfig
	{
		public bool Enable { get; set; }

		/// <summary>The pattern: 0 grid, 1 colour bars, 2 white.</summary>
		public int Pattern { get; set; }

		/// <summary>Lines of the grid across the output.</summary>
		public int GridLines { get; set; } = 16;
	}

	/// <summary>Paints the test pattern into an output's texture.</summary>
	public class wTestPattern : IDisposable
	{
		readonly wDevice device;
		wTestPatternConfig config = new wTestPatternConfig();
		ulong frame;

		public wTestPattern(wDevice device) { this.device = device; }

		public void Update(wTestPatternConfig config, ulong frame)
		{
			if (config != null) this.config = config;
			this.frame = frame;
		}

		static readonly uint[] Bars = { 0xFFFFFFFF, 0xFFFFFF00, 0xFF00FFFF, 0xFF00FF00, 0xFFFF00FF, 0xFFFF0000, 0xFF0000FF, 0xFF000000 };

		public void Paint(TextureHandle texture, wOutput output)
		{
			CreateTexturePara info = new CreateTexturePara();
			EngineApi.GetTextureInfo(texture, ref info);
			int sx = info.SizeX, sy = info.SizeY;
			EngineApi.BeginColorFill(texture);
			switch (config.Pattern)
			{
				case 1:
					for (int i = 0; i < Bars.Length; i++)
						EngineApi.DoColorFill(new Rect(i * sx / Bars.Length, 0, (i + 1) * sx / Bars.Length, sy), Bars[i]);
					break;
				case 2:
					EngineApi.DoColorFill(new Rect(0, 0, sx, sy), 0xFFFFFFFF);
					break;
				default:
					EngineApi.DoColorFill(new Rect(0, 0, sx, sy), 0xFF000000);
					int n = Math.Max(1, config.GridLines);
					for (int i = 0; i <= n; i++)
					{
						int x = Math.Min(sx - 1, i * sx / n), y = Math.Min(sy - 1, i * sy / n);
						EngineApi.DoColorFill(new Rect(x, 0, x + 1, sy), 0xFFFFFFFF);
						EngineApi.DoColorFill(new Rect(0, y, sx, y + 1), 0xFFFFFFFF);
					}
					// The centre marker blinks (every 25 frames) so a frozen output shows.
					if ((frame / 25) % 2 == 0)
						EngineApi.DoColorFill(new Rect(sx / 2 - 4, sy / 2 - 4, sx / 2 + 4, sy / 2 + 4), 0xFFFF0000);
					break;
			}
			EngineApi.EndColorFill();
		}

		public void Dispose() { }
	}

	/// <summary>A warp group: the part of the design it takes (a projection) drawn onto its output.</summary>
	public class wGroup
	{
		public wOutput Output { get; set; }

		/// <summary>Maps the group's part of the design onto the output (clip space).</summary>
		public Matrix CamProjection { get; set; } = Matrix.Identity;

		/// <summary>Brightness the group is drawn with (edge blend and masks darken).</summary>
		public float Brightness { get; set; } = 1;

		wDevice device;

		public Matrix GetCamProjectionMatrix() { return CamProjection; }

		/// <summary>Takes the device the group draws with (before the frame's painting).</summary>
		public void Update(wDevice device, bool gui) { this.device = device; }

		/// <summary>Draws the design texture through the group's transform onto the current target.</summary>
		public void Paint(TextureHandle source, bool gui, bool forcedRgb)
		{
			if (device == null) return;
			device.DrawQuad(source, device.Transform);
		}
	}

	/// <summary>A layer of the shape editor: the group it edits and its overlay.</summary>
	public class wLayer
	{
		public wGroup Group { get; set; }

		/// <summary>Draws the editor's frame of the group over the output.</summary>
		public void PaintGui(wDevice device, bool selected, Matrix m)
		{
			if (device == null || Group == null) return;
			device.DrawFrame(m, selected ? 0xFFFFFF00 : 0xFF00FF00);
		}
	}

	/// <summary>An output (projector) of the render setup: its rectangle and its warp groups.</summary>
	public class wOutput
	{
		public Guid GUID { get; set; } = Guid.NewGuid();
		public Rect Pos { get; set; }
		public bool EnableProjectorGui { get; set; } = true;
		public List<wGroup> WarpGroups { get; } = new List<wGroup>();
	}

	/// <summary>The shaping of a render setup: its outputs, what is switched on and the editor's state.</summary>
	public class wDocument
	{
		public enum ProjectorGui
		{
			None,
			Frame,
			Grid,
		}

		/// <summary>The device the document is drawn with (set by wDevice.RegisterDeviceUser).</summary>
		public wDevice Device { get; internal set; }

		public List<wOutput> Outputs { get; } = new List<wOutput>();
		public bool WarpEnable { get; set; }
		public bool MaskEnable { get; set; }
		public bool EdgeEnable { get; set; }
		public wTestPatternConfig TestPattern { get; } = new wTestPatternConfig();

		public bool SoloEnable { get; set; }
		public bool GuiHud { get; set; }
		public bool WhiteBackground { get; set; }
		public wOutput CurrentOutput { get; set; }
		public wLayer CurrentLayer { get; set; }
		public ProjectorGui GlobalProjectorGui { get; set; }

		DateTime lastEditorContact = DateTime.MinValue;

		/// <summary>The shape editor reported in (each of its messages; at least every 2 seconds while it is connected).</summary>
		public void ShapeEditorWatchdog() { lastEditorContact = DateTime.UtcNow; }

		/// <summary>The shape editor is connected: it reported within the last 2 seconds.</summary>
		public bool ShapeEditorConnection { get; private set; }

		/// <summary>Once a frame: the connection ends when the editor stopped reporting.</summary>
		public void ShapeEditorFrameWatchdog()
		{
			ShapeEditorConnection = (DateTime.UtcNow - lastEditorContact).TotalSeconds < 2;
		}

		/// <summary>The document wants the whole shaping sent (it is new or was cleared).</summary>
		public bool ForceTotalUpdate { get; private set; } = true;

		/// <summary>
		/// Takes an update of the shaping from the cluster's shape editor. A total update (first byte 1) holds
		/// the switches and every output with its groups; a partial one (0) only the switches and is ignored
		/// while a total one is due. Returns whether a total update is (still) needed.
		/// </summary>
		public bool ClusterUpdate(System.IO.BinaryReader reader, bool needTotalUpdate)
		{
			bool total = reader.ReadByte() == 1;
			if (!total && (needTotalUpdate || ForceTotalUpdate)) return true;

			WarpEnable = reader.ReadBoolean();
			MaskEnable = reader.ReadBoolean();
			EdgeEnable = reader.ReadBoolean();
			SoloEnable = reader.ReadBoolean();
			GuiHud = reader.ReadBoolean();
			WhiteBackground = reader.ReadBoolean();
			TestPattern.Enable = reader.ReadBoolean();
			TestPattern.Pattern = reader.ReadInt32();
			if (!total) return false;

			Outputs.Clear();
			int outputs = reader.ReadInt32();
			for (int o = 0; o < outputs; o++)
			{
				wOutput output = new wOutput { GUID = new Guid(reader.ReadBytes(16)) };
				output.Pos = new Rect(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
				output.EnableProjectorGui = reader.ReadBoolean();
				int groups = reader.ReadInt32();
				for (int g = 0; g < groups; g++)
				{
					float[] m = new float[16];
					for (int n = 0; n < 16; n++) m[n] = reader.ReadSingle();
					output.WarpGroups.Add(new wGroup
					{
						Output = output,
						CamProjection = new Matrix
						{
							M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3], M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
							M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11], M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15],
						},
						Brightness = reader.ReadSingle(),
					});
				}
				Outputs.Add(output);
			}
			CurrentOutput = null;
			CurrentLayer = null;
			ForceTotalUpdate = false;
			return false;
		}

		/// <summary>The document is no longer shown: the device's textures go.</summary>
		public void Clear()
		{
			ResetDX();
			ForceTotalUpdate = true;
		}

		public void ResetDX() { Device?.ResetDX(); }
	}
}
