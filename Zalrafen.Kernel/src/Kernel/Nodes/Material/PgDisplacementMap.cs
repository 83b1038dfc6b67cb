/*
 * A texture stage that routes a texture's color channels to the bump target and its alpha to
 * opacity, and adds two scalar inputs, Amount and Bias. CreateMembers builds the two VSingle
 * values that the public properties read and write. Serialization writes the base state first,
 * then a version marker, then Amount and Bias; Deserialize must read them back in that same order.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgDisplacementMap : PgTextureStage
	{
		#region Static Members

		/// <summary>Defines well known presets for the properties group - will be stored as property meta data</summary>
		internal readonly static IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[0];

		#region Component Functions
		
			/// <summary>
			/// The texture's color channels feed the bump target.
			/// </summary>
			private static ComponentFunction CF_Color = new ComponentFunction() { Target		= TexTarget.Bump};
			/// <summary>
			/// The alpha channel feeds the opacity target.
			/// </summary>
			private static ComponentFunction CF_Alpha = new ComponentFunction() { Target		= TexTarget.Opacity};
		#endregion

		#endregion

		#region Construction and Initialization

		public PgDisplacementMap(IGroupProperty groupProperty, PropertyGroupPreset preset) 
			: base(groupProperty, preset)
		{}

		protected override void CreateMembers()
		{
			// Base members are created first; then Amount starts at 1 and Bias at 0, matching
			// their DefaultValue attributes.
			base.CreateMembers();

			_Amount		= new VSingle(BGroup.A, Component, 1);
			_Bias		= new VSingle(BGroup.A, Component, 0);
		}

		#endregion

		#region Public Custom Members

			#region Base Members
			
				#region Texture and Mapping

					/// <summary>
					/// Limits which source types can be assigned to Texture; the accessors only
					/// forward to the base class.
					/// </summary>
					[PropertyGroupOption(typeof(PgTextureLoader), 
										typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS), typeof(PgTextureAnimationLoader), typeof(PgTextureStripLoader), typeof(PgInternalTexture)
									  )]
					// note for the description of the property and more detailed information see the base class
					public override PgTextureStageSource Texture	{ get {return base.Texture;} set  {base.Texture = value;} }


					/// <summary>
					/// Limits the selectable mapping types in the same way.
					/// </summary>
					[PropertyGroupOption(typeof(PgMappingNoTransform), typeof(PgMapping2D), typeof(PgMapping3DPlain), typeof(PgMappingTriplanar), typeof(PgMappingFromAbove))]
					// note for the description of the property and more detailed information see the base class
					public override PgMapping    Mapping	{ get {return base.Mapping;} set {base.Mapping = value;} }

				#endregion	

			#endregion

		#region Input Functions & Properties

		/// <summary>
		/// The range spans all floats, so negative amounts are allowed, edited in steps of 0.01.
		/// </summary>
		[Sort(100, 2)]
		[VBindable]
		[DefaultValue(1f)]
		[Zalrafen.Kernel.CModel.MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float Amount 
		{ 
			get { return _Amount.Value; } 
			set { _Amount.SetValue(value); } 
		}

		/// <summary>
		/// The 0 to 1 range comes only from the attribute; the setter passes the value straight to
		/// SetValue.
		/// </summary>
		[Sort(101, 2)]
		[VBindable]
		[DefaultValue(0f)]
		[Zalrafen.Kernel.CModel.MinMax(0f, 1f, 0.01f)]
		public float Bias 
		{ 
			get { return _Bias.Value; } 
			set { _Bias.SetValue(value); } 
		}

		#endregion

		#endregion

		#region Protected Custom Members

		#region data members
			protected VSingle	_Amount;
			protected VSingle	_Bias;
		#endregion

		#endregion

		#region MetaDataField Overrides

		public override string StaticName
		{
			get { return DN ;}
		}

		public override string DisplayName
		{
			get { return @""; }
		}

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version is written after the base data, and Deserialize expects version 1 at the
			// same point.
			serializer.WriteVersion(1);
			serializer.Write(_Amount);
			serializer.Write(_Bias);
		}
		
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			// Replaces the values built in CreateMembers with the stored ones, read in the order
			// Serialize wrote them.
			_Amount		= (VSingle)deserializer.ReadObject();
			_Bias		= (VSingle)deserializer.ReadObject();
		}

		#endregion

		#region Validate

		protected override void GetComponentFunctions(ref ComponentFunctions cf)
		{
			// Hands the static channel routing to the caller through the ref struct.
			cf.CfColor		= CF_Color;
			cf.CfAlpha		= CF_Alpha;

			cf.Opacity		= 0;
			cf.UseOpacity	= true;
		}

		/// <summary>
		/// Adds nothing to the base validation.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);
		}

		#endregion
	}
}
