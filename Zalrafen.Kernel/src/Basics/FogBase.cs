/*
 * Holds the shared fog settings (color, mode, start, end and density) as group A values and
 * exposes each as a bindable property whose getter and setter go straight to its value object.
 * Serialization writes these five values in a versioned block after the base data, and derived
 * nodes such as VertexFog append their own block afterwards. VertexFog reads the protected fields
 * in its validation and pushes them into the device fog state while rendering. The node also
 * reports a rendering reason for staying out of optimization.
 */
namespace Zalrafen.Basics
{
	using System.Text;
	using Zalrafen;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.Sys;
	using System.ComponentModel;
	using System.Runtime.Serialization;
	using Eng = Zalrafen.Kernel.Engine;
	using Eng2 = Zalrafen.Kernel.Engine;
	using Gfx = Zalrafen.Kernel.Gfx;
	using Gfx2 = Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Gfx;
	

	//----------------------
	/// <summary>
	///  Fog Base.</summary>
	[MetaData]
	public class FogBase : VSingleLinkable, IDoNotOptimize
	{
	// ------------------------------------------------ v6 ------------------------------------------------
	

		protected override BGroup InputGroups { get { return BGroup.A; } }

		/// <summary>
		/// Default linear fog runs from 0 to 50 in white; density defaults to 1.
		/// </summary>
		public FogBase(VSite site, string name)
			: base(site, name)
		{
			// Each value is registered under BGroup.A, the same group returned by InputGroups.
			_Color = new VColor(BGroup.A, this, System.Drawing.Color.White);
			_Mode = new VInt32(BGroup.A, this, (int)(LegacyFogMode.Linear));
			_Start = new VSingle(BGroup.A, this, 0.0f);
			_End = new VSingle(BGroup.A, this, 50.0f);
			_Density = new VSingle(BGroup.A, this, 1.0f);

			_Start.Favored = true;
			_End.Favored = true;
		}
		
		protected VColor _Color;
		[VCategory("Fog")]
		[WithAlpha(false)]
		[DefaultValue(typeof(System.Drawing.Color), "White")]
		[Visual(VisualFlag.RepaintAll)]
		[VBindable]
		[Sort(3)]
		public System.Drawing.Color Color { get { return _Color.Value; } set { _Color.SetValue(value); } }
		
		/// <summary>
		/// The mode is stored as an int, and the property casts it to and from LegacyFogMode.
		/// </summary>
		protected VInt32 _Mode;
		[VCategory("Fog")]
		[DefaultValue(LegacyFogMode.Linear)]
		[VBindable]
		[Sort(4)]
		public LegacyFogMode Mode { get { return (LegacyFogMode)_Mode.Value; } set { _Mode.SetValue((int)value); } }
		
		protected VSingle _Start;
		[VCategory("Fog")]
		[DefaultValue(0.0f)]
		[VBindable]
		[Sort(1)]
		public float Start { get { return _Start.Value; } set { _Start.SetValue(value); } }
		
		protected VSingle _End;
		[VCategory("Fog")]
		[DefaultValue(50.0f)]
		[VBindable]
		[Sort(2)]
		public float End { get { return _End.Value; } set { _End.SetValue(value); } }
		
		/// <summary>
		/// VertexFog clamps this value to 0..1 when it validates, so a stored 1.4 is applied as 1
		/// and -0.2 as 0.
		/// </summary>
		protected VSingle _Density;
		[VCategory("Fog")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0f, 1f, 0.01f)]
		[Sort(5)]
		public float Density { get { return _Density.Value; } set { _Density.SetValue(value); } }
		
		/// <summary>
		/// The field order here must match Deserialize, and derived classes write their own version
		/// block after this one.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			
			// The version is written between the base data and these fields, and Deserialize reads
			// it at the same point.
			serializer.WriteVersion(1);
			
			serializer.Write(_Color);
			serializer.Write(_Mode);
			serializer.Write(_Start);
			serializer.Write(_End);
			serializer.Write(_Density);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			
			// These reads replace the objects made by the constructor, and each cast expects the
			// types in the order Serialize wrote them.
			_Color = (VColor)(deserializer.ReadObject());
			_Mode = (VInt32)(deserializer.ReadObject());
			_Start = (VSingle)(deserializer.ReadObject());
			_End = (VSingle)(deserializer.ReadObject());
			_Density = (VSingle)(deserializer.ReadObject());
		}
		
		/// <summary>
		/// Fog changes device state while drawing, so this node is kept out of optimization.
		/// </summary>
		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Rendering;
		}

	}
}
