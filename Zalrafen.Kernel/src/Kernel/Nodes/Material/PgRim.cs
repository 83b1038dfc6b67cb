/*
 * Configures a material stage that produces a rim term from a surface vector and a source
 * direction, optionally through a lookup texture, and tints it with a colour. Each setting lives
 * in a V* member wrapper in BGroup.A. CreateMembers builds the wrappers, Serialize and Deserialize
 * write and read them in one fixed order, and Validate turns them into texture, sampler and
 * transform state. Validate picks a TexRimMode from UvMode and packs colour, range, offset, power,
 * gain and a direction or position into columns of the transform matrix. Changing UvMode hides the
 * position or angle inputs that the current mode does not use.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Design;
using System.Diagnostics.CodeAnalysis;

using Zalrafen.Kernel.IO;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Nodes.Material
{
	/// <summary>
	/// Material stage whose settings are all registered in BGroup.A, so one dirty flag makes
	/// Validate rebuild all of its render state.
	/// </summary>
	[MetaData]
	public class PgRim : PgMaterialStage
	{
		#region StaticProperties
		/// <summary>
		/// Each preset first clears the texture source and then sets every scalar, so applying one
		/// preset never keeps values left by another. The textured presets then make sure a loader
		/// exists and point it at a built-in lookup image.
		/// </summary>
		internal static readonly IEnumerable<Zalrafen.Kernel.CModel.PropertyGroupPreset> PRESETS = new Zalrafen.Kernel.CModel.PropertyGroupPreset[]
		{
			new PropertyGroupPreset<PgRim>("White", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.White;
				pg.Power = 2;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
			}),
			new PropertyGroupPreset<PgRim>("Blue", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.Blue;
				pg.Power = 2;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
			}),
			new PropertyGroupPreset<PgRim>("Alpha", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Alpha;
				pg.Color = Color.White;
				pg.Power = 2;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
			}),
			new PropertyGroupPreset<PgRim>("Rainbow", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.White;
				pg.Power = 1;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
				// If no texture source is left after clearing, a PgTextureLoader is selected; the
				// type test on the next line only assigns the file when the current source really
				// is a loader.
				if (pg.Texture is null) pg._Texture.SelectPreset<PgTextureLoader>();
				if (pg.Texture is PgTextureLoader loader) loader.File = System.UriEx.FromAbsoluteUri("internal://Images/Incidence1dRainbow.png");
			}),
			new PropertyGroupPreset<PgRim>("Anisotropic", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.White;
				pg.Power = 1;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
				if (pg.Texture is null) pg._Texture.SelectPreset<PgTextureLoader>();
				if (pg.Texture is PgTextureLoader loader) loader.File = System.UriEx.FromAbsoluteUri("internal://Images/IncidenceDiffAniso.png");
			}),
			new PropertyGroupPreset<PgRim>("Colorful", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.White;
				pg.Power = 1;
				pg.Gain = 1;
				pg.FullRange = false;
				pg.Invert = true;
				if (pg.Texture is null) pg._Texture.SelectPreset<PgTextureLoader>();
				if (pg.Texture is PgTextureLoader loader) loader.File = System.UriEx.FromAbsoluteUri("internal://Images/IncidenceDiff.png");
			}),
			new PropertyGroupPreset<PgRim>("Cel", pg =>
			{
				pg._Texture.SelectPreset(null, null, MigrationData.None);
				pg.Target = ComponentFunction.Emissive;
				pg.Color = Color.White;
				pg.Power = 1;
				pg.Gain = 1;
				pg.FullRange = true;
				pg.Invert = true;
				if (pg.Texture is null) pg._Texture.SelectPreset<PgTextureLoader>();
				if (pg.Texture is PgTextureLoader loader) loader.File = System.UriEx.FromAbsoluteUri("internal://Images/CelSteps.png");
			}),
		};
		#endregion StaticProperties

		#region Properties

		public override string StaticName { get { return DN; } }
		public override string DisplayName
		{
			get
			{
				// _Target stays null until CreateMembers runs, so the name falls back to the bare
				// form for a stage that is not fully built.
				if (_Target != null)
					return string.Format("{0} {1}", DN, ComponentFunctionDisplayTypeConverter.ToString(Target));
				return DN;
			}
		}

		/// <summary>
		/// Holds the selectable texture source; Validate only uses it when the selected source is a
		/// PgTextureSource.
		/// </summary>
		internal VGroupProperty<PgTextureStageSource> _Texture;

		[VBindable(VBindableSupport.None), Sort(10, 1)]
		[PropertyGroupOption("None", typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS),
		                     typeof(PgTextureAnimationLoader), typeof(PgTextureStripLoader), typeof(PgInternalTexture))]
		public virtual PgTextureStageSource Texture
		{
			get { return _Texture.Value; }
			set { _Texture.SetValue(value); }
		}

		protected VInt32 _Target;

		[Sort(21, 2), VBindable(VBindableSupport.None)]
		[Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(UITypeEditor))]
		[DefaultValue(typeof(ComponentFunction), "Emissive;Default;Off;None")]
		public ComponentFunction Target { get { return new ComponentFunction { Value32 = _Target.Value }; } set { _Target.SetValue(value.Value32); } }
		[SuppressMessage("Microsoft.Performance", "CA1811", Justification="Reviewed.")]
		public void ResetTarget() { Target = ComponentFunction.Emissive; }

		protected VInt32 _UvMode;
		[Sort(22, 2), VBindable(VBindableSupport.None)]
		[DefaultValue(UvModeEnum.Normal|UvModeEnum.Camera)]
		public UvModeEnum UvMode { get { return (UvModeEnum)_UvMode.Value; } set
			{
				// Visibility is recomputed only when SetValue returns true.
				if (_UvMode.SetValue((int)value)) UpdatePropVisibility(value);
			} }

		protected VColor _Color;
		[Sort(31, 2), VBindable, DefaultValue(typeof(Color), "White")]
		public Color Color { get { return _Color.Value; } set { _Color.SetValue(value); } }

		protected VSingle _Power;
		[Sort(32, 2), VBindable, DefaultValue(2.0f), MinMax(0f, float.MaxValue, 0.01f)]
		public float Power { get { return _Power.Value; } set { _Power.SetValue(value); } }

		protected VSingle _Gain;
		[Sort(33, 2), VBindable, DefaultValue(1.0f), MinMax(0f, float.MaxValue, 0.01f)]
		public float Gain { get { return _Gain.Value; } set { _Gain.SetValue(value); } }

		protected VBoolean _FullRange;
		[Sort(34, 2), VBindable, DefaultValue(false)]
		public bool FullRange { get { return _FullRange.Value; } set { _FullRange.SetValue(value); } }

		protected VBoolean _Invert;
		[Sort(35, 2), VBindable, DefaultValue(true)]
		public bool Invert { get { return _Invert.Value; } set { _Invert.SetValue(value); } }

		protected VSingle _PositionX;
		[Sort(41, 3), VBindable, DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

		protected VSingle _PositionY;
		[Sort(42, 3), VBindable, DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

		protected VSingle _PositionZ;
		[Sort(43, 3), VBindable, DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }

		protected VSingle _Pitch;
		[Sort(44, 3), VBindable, DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 1f)]
		public float Pitch { get { return _Pitch.Value; } set { _Pitch.SetValue(value); } }

		protected VSingle _Yaw;
		[Sort(45, 3), VBindable, DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 1f)]
		public float Yaw { get { return _Yaw.Value; } set { _Yaw.SetValue(value); } }

		#endregion Properties

		#region editing props
		/// <summary>
		/// Last mode for which visibility was applied. It starts at 0, so the first call with any
		/// real mode always applies the Hidden flags.
		/// </summary>
		UvModeEnum oldUvModeEnum;
		private void UpdatePropVisibility(UvModeEnum uvmode)
		{
			if (uvmode != oldUvModeEnum)
			{
				oldUvModeEnum = uvmode;
				// The 0x00F0 mask keeps only the source nibble. Position (0x30) is the bit union
				// of Camera (0x10) and Direction (0x20), so Normal|Camera|Direction is 0x31 and
				// counts as Position here.
				var uvcat = (uvmode & (UvModeEnum)0x00F0);
				_PositionX.Hidden = uvcat != UvModeEnum.Position;
				_PositionY.Hidden = uvcat != UvModeEnum.Position;
				_PositionZ.Hidden = uvcat != UvModeEnum.Position;
				_Pitch.Hidden = uvcat != UvModeEnum.Direction;
				_Yaw.Hidden = uvcat != UvModeEnum.Direction;
				// Open editors are refreshed only when a global bridge exists, so this also runs
				// without a designer.
				if (Global.GLOBALBRIDGE != null) Global.GLOBALBRIDGE.RefreshEditors(this, false);
			}
		}
		#endregion editing props

		#region Enums

		/// <summary>
		/// The low nibble selects the surface vector (Normal or Reflection) and the next nibble
		/// selects the source (Camera, Direction, Position). A valid mode takes one value from each
		/// nibble.
		/// </summary>
		[Flags]
		public enum UvModeEnum : int
		{
			[GroupFlags(0x000F, true)] Normal = 0x0001,
			[GroupFlags(0x000F, true)] Reflection = 0x0002,
			[GroupFlags(0x00F0, true)] Camera = 0x0010,
			[GroupFlags(0x00F0, true)] Direction = 0x0020,
			[GroupFlags(0x00F0, true)] Position = 0x0030,
		}

		#endregion Enums

		#region HAPI

		public PgRim(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();
			// A texture loader is selected by default, so a new stage starts with a texture source
			// rather than none.
			_Texture = new VGroupProperty<PgTextureStageSource>(this, BGroup.A) { Favored = true };
			_Texture.SelectPreset<PgTextureLoader>();
			_Target = new VInt32(BGroup.A, Component, ComponentFunction.Emissive.Value32);
			_UvMode = new VInt32(BGroup.A, Component, (int)(UvModeEnum.Camera | UvModeEnum.Normal));
			_Color = new VColor(BGroup.A, Component, Color.White);
			_Power = new VSingle(BGroup.A, Component, 1f);
			_Gain = new VSingle(BGroup.A, Component, 1f);
			_FullRange = new VBoolean(BGroup.A, Component, true);
			_Invert = new VBoolean(BGroup.A, Component, false);
			_PositionX = new VSingle(BGroup.A, Component, 0f);
			_PositionY = new VSingle(BGroup.A, Component, 0f);
			_PositionZ = new VSingle(BGroup.A, Component, 0f);
			_Pitch = new VSingle(BGroup.A, Component, 0f);
			_Yaw = new VSingle(BGroup.A, Component, 0f);
			// The default mode Camera|Normal (0x11) has category 0x10, so all five position and
			// angle inputs start hidden.
			UpdatePropVisibility(UvMode);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads the same version number and the same members in exactly this
			// order. Any change to the written list has to be made in both methods.
			serializer.WriteVersion(1);
			serializer.Write(_Texture);
			serializer.Write(_Target);
			serializer.Write(_UvMode);
			serializer.Write(_Color);
			serializer.Write(_Power);
			serializer.Write(_Gain);
			serializer.Write(_FullRange);
			serializer.Write(_Invert);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			serializer.Write(_Pitch);
			serializer.Write(_Yaw);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Whole member objects are replaced, not just their values. The Hidden flags are
			// recomputed the next time Validate calls UpdatePropVisibility.
			_Texture = (VGroupProperty<PgTextureStageSource>)deserializer.ReadObject();
			_Target = (VInt32)deserializer.ReadObject();
			_UvMode = (VInt32)deserializer.ReadObject();
			_Color = (VColor)deserializer.ReadObject();
			_Power = (VSingle)deserializer.ReadObject();
			_Gain = (VSingle)deserializer.ReadObject();
			_FullRange = (VBoolean)deserializer.ReadObject();
			_Invert = (VBoolean)deserializer.ReadObject();
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_Pitch = (VSingle)deserializer.ReadObject();
			_Yaw = (VSingle)deserializer.ReadObject();
		}
		#endregion HAPI

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// All state below is rebuilt only when group A is flagged. Otherwise textureState,
			// samplerState and transform keep their previous contents.
			if (groups.HasFlag(BGroup.A))
			{
				var texPG = Texture;
				// Sources that are not a PgTextureSource leave the stage with no texture.
				if (texPG is PgTextureSource texSrc)
					texture = texSrc.GetTexture();
				else
					texture = null;

				var uvMode = UvMode;
				UpdatePropVisibility(uvMode);
				TexRimMode rimMode;
				// The world cases have the same values as the Position modes. For example,
				// Reflection|Position is 0x32, which is Reflection|Camera|Direction, so it maps to
				// RimReflectionWorld. Any other value, such as 0 or both vectors set, falls back
				// to RimNormalCamera.
				switch (uvMode)
				{
					case UvModeEnum.Normal | UvModeEnum.Camera: rimMode = TexRimMode.RimNormalCamera; break;
					case UvModeEnum.Normal | UvModeEnum.Direction: rimMode = TexRimMode.RimNormalStatic; break;
					case UvModeEnum.Reflection | UvModeEnum.Camera: rimMode = TexRimMode.RimReflectionCamera; break;
					case UvModeEnum.Reflection | UvModeEnum.Direction: rimMode = TexRimMode.RimReflectionStatic; break;
					case UvModeEnum.Normal | UvModeEnum.Camera | UvModeEnum.Direction: rimMode = TexRimMode.RimNormalWorld; break;
					case UvModeEnum.Reflection | UvModeEnum.Camera | UvModeEnum.Direction: rimMode = TexRimMode.RimReflectionWorld; break;
					default: rimMode = TexRimMode.RimNormalCamera; break;
				}
				// The stage writes its result to Target and sets the UV source to UvDefined, so
				// the rim mode supplies the lookup coordinate.
				textureState = new V5TextureState(Target, default(ComponentFunction));
				textureState.t.UvSource = TexUvSource.UvDefined;
				textureState.t.RimMode = rimMode;
				textureState.Opacity = 1.0f;

				// A custom sampler is built only when the API is not DX9. It clamps in all three
				// axes and uses point filtering with no mips, so lookup images such as CelSteps
				// keep hard steps.
				if (device.Caps.Api != RenderApi.DX9)
				{
					samplerState = new VSamplerState(VStructUsage.Custom);
					samplerState.AddressU = samplerState.AddressV = samplerState.AddressW = TexAddress.Clamp;
					samplerState.MinFilter = VTextureFilterMin.Point;
					samplerState.MagFilter = VTextureFilterMag.Point;
					samplerState.MipFilter = VTextureFilterMip.None;
					samplerState.MaxAnisotropy = 4;
				}

				// Column 1 holds the colour scaled to 0..1 plus Power in M41. For example,
				// Color.Blue (0,0,255) gives M11=0, M21=0, M31=1.
				var col = _Color.Value;
				transform.M11 = (float)col.R / 255;
				transform.M21 = (float)col.G / 255;
				transform.M31 = (float)col.B / 255;
				transform.M41 = _Power.Value;

				// The four flag combinations give these (range, offset) pairs: plain (1,0), Invert
				// (-1,1), FullRange (0.5,0.5), and both (-0.5,0.5). Invert negates range, and
				// FullRange halves it around an offset of 0.5.
				float range, offset;
				if (Invert)
				{
					if (FullRange)
					{
						range = -0.5f; offset = 0.5f;
					}
					else
					{
						range = -1.0f; offset = 1.0f;
					}
				}
				else
				{
					if (FullRange)
					{
						range = 0.5f; offset = 0.5f;
					}
					else
					{
						range = 1.0f; offset = 0.0f;
					}
				}

				// Column 2 holds range, offset, Power and Gain. Power is therefore written to both
				// M41 and M32.
				transform.M12 = range;
				transform.M22 = offset;
				transform.M32 = Power;
				transform.M42 = Gain;

				// Yaw and Pitch are in degrees and are converted to radians, so 90 becomes about
				// 1.5708. The k vector of the resulting rotation is written to column 3.
				if ((uvMode & (UvModeEnum)0x00F0) == UvModeEnum.Direction)
				{
					var v = Matrix44A.EulerXYZ(Yaw * (2 * (float)Math.PI) / 360f, Pitch * (2 * (float)Math.PI) / 360f, 0f);
					transform.M13 = v.k.x;
					transform.M23 = v.k.y;
					transform.M33 = v.k.z;
				}
				else if ((uvMode & (UvModeEnum)0x00F0) == UvModeEnum.Position)
				{
					// Position mode reuses the same column-3 slots for a point. In Camera mode,
					// column 3 is not written and keeps whatever was there before.
					transform.M13 = PositionX;
					transform.M23 = PositionY;
					transform.M33 = PositionZ;
				}
			}
		}

		public override IMember DefaultEditMember
		{
			// Editors open on the colour member when no other member is chosen.
			get { return _Color; }
		}

		public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Every instance uses the class icon, so the renderer argument is not used.
			return classIconProvider.GetClassIcon(typeof(PgRim));
		}
	}
}
