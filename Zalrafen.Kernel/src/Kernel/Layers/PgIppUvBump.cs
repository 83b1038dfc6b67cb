    /*
     * Displaces UV coordinates by sampling a chosen texture, as an image post-process effect whose
     * settings are value properties all created under BGroup.A. CreateMembers builds those
     * properties with their defaults, and Serialize and Deserialize write and read them in one
     * fixed order behind a version number. Validate copies scale, translation and flags into
     * cached fields when group A is flagged. CreateIPPInternal then combines those cached fields
     * with the live Amount, Strength and Sampler values and the layout's aspect to append a UV
     * bump tail to the builder, so the cached part reflects only the last Validate that had group
     * A set.
     */
    using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using System;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class PgIppUvBump : PgIppEffect
    {
    #region Meta Data
        public override string StaticName
        { 
            get { return DN; }
        }

        public override string DisplayName { get { return ""; } }
    #endregion

		#region Member Variables   
		/// <summary>
		/// Backing store for Texture, created against this effect and group A like every other
		/// property here.
		/// </summary>
		protected VGroupProperty<PgTextureSource> _Texture;
		
		[VBindable(VBindableSupport.None), Sort(10, 1)]
		[PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
		public virtual PgTextureSource Texture 
		{ 
			get { return _Texture.Value; } 
			set { _Texture.SetValue(value); }
		}
		
		protected VInt32 _Sampler;
		[Sort(11, 1)]
		[System.ComponentModel.DefaultValue(Zalrafen.Kernel.Engine.IppSamplerType.Linear)]
		public Zalrafen.Kernel.Engine.IppSamplerType Sampler 
		{ 
			// The sampler is kept as a raw int inside VInt32 and cast to and from IppSamplerType
			// on each access.
			get { return (Zalrafen.Kernel.Engine.IppSamplerType)_Sampler.Value; } 
			set { _Sampler.SetValue((int)value); }
		}
		
		protected VInt32 _Flags;
		[Sort(12, 2)]
		[System.ComponentModel.DefaultValue(Zalrafen.Kernel.Engine.TailUvBumpFlags.None)]
		public Zalrafen.Kernel.Engine.TailUvBumpFlags Flags 
		{ 
			get { return (Zalrafen.Kernel.Engine.TailUvBumpFlags)_Flags.Value; } 
			set { _Flags.SetValue((int)value); }
		}
		
		protected VSingle _Amount;		
		/// <summary>
		/// Percentage from 0 to 100: CreateIPPInternal divides it by 100 and clamps it to 0..1, so
		/// 50 scales both strengths by 0.5, and WantCreateIPP skips the effect entirely at 0 or
		/// below.
		/// </summary>
		[Sort(20, 2), System.ComponentModel.DefaultValue(100f), MinMax(0.0f, 100.0f, 0.1f), Percentage]
		public float Amount 
		{ 
			get { return _Amount.Value; } 
			set { _Amount.SetValue(value); }
		}
		
		protected VSingle _StrengthX;
		[Sort(21, 2), System.ComponentModel.DefaultValue(0.01f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float StrengthX
		{ 
			get { return _StrengthX.Value; } 
			set { _StrengthX.SetValue(value); }
		}
		
		protected VSingle _StrengthY;
		[Sort(22, 2), System.ComponentModel.DefaultValue(0.01f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float StrengthY
		{ 
			get { return _StrengthY.Value; } 
			set { _StrengthY.SetValue(value); }
		}
		
		protected VSingle _OffsetX;
		[Sort(14, 3), System.ComponentModel.DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float OffsetX
		{ 
			get { return _OffsetX.Value; } 
			set { _OffsetX.SetValue(value); }
		}
		
		protected VSingle _OffsetY;
		[Sort(15, 3), System.ComponentModel.DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float OffsetY
		{ 
			get { return _OffsetY.Value; } 
			set { _OffsetY.SetValue(value); }
		}
		
		protected VSingle _ScaleX;
		[Sort(16, 3), System.ComponentModel.DefaultValue(1f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float ScaleX
		{ 
			get { return _ScaleX.Value; } 
			set { _ScaleX.SetValue(value); }
		}
		
		protected VSingle _ScaleY;
		[Sort(17, 3), System.ComponentModel.DefaultValue(1f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float ScaleY
		{ 
			get { return _ScaleY.Value; } 
			set { _ScaleY.SetValue(value); }
		}

        /// <summary>
        /// Empty preset list, so this effect offers no named presets.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] {
        };

		public override EffectFlag EffectFlags
		{
			get
			{
				// Margin is requested because the tail below is created with layout.margin,
				// letting displaced samples reach past the render rectangle.
				return EffectFlag.NeedMargin;
			}
		}
        #endregion

        #region Constructors
        public PgIppUvBump(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { 
        }
        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Texture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
			_Amount  = new VSingle(BGroup.A, Component, 100.0f);
			_Sampler = new VInt32(BGroup.A, Component, 7);
			_Flags = new VInt32(BGroup.A, Component, (int)Zalrafen.Kernel.Engine.TailUvBumpFlags.None);
			_OffsetX = new VSingle(BGroup.A, Component, 0.0f);
			_OffsetY = new VSingle(BGroup.A, Component, 0.0f);
			_ScaleX = new VSingle(BGroup.A, Component, 1.0f);
			_ScaleY = new VSingle(BGroup.A, Component, 1.0f);
			_StrengthX = new VSingle(BGroup.A, Component, 0.01f);
			_StrengthY = new VSingle(BGroup.A, Component, 0.01f);
			
        	// The texture slot starts as a PgTextureLoader selected with a null preset.
        	_Texture.SelectPreset<PgTextureLoader>(null);
        }

        #region Serialization

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 added _Flags; the write order here must match the read order in
            // Deserialize exactly.
            serializer.WriteVersion(2, Zalrafen6.V6_01, "2D Displacement");
            serializer.Write(_Amount);
			serializer.Write(_Texture);
			serializer.Write(_Sampler);
			serializer.Write(_Flags);
			serializer.Write(_OffsetX);
			serializer.Write(_OffsetY);
			serializer.Write(_ScaleX);
			serializer.Write(_ScaleY);
			serializer.Write(_StrengthX);
			serializer.Write(_StrengthY);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Data written at version 1 has no _Flags entry, so it is skipped in the read sequence
            // and rebuilt as None instead of shifting every later read by one.
            var v = deserializer.ReadVersion(2);
            _Amount = (VSingle)deserializer.ReadObject();
            _Texture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
            _Sampler = (VInt32)deserializer.ReadObject();
			if(v >= 2)
			{
            	_Flags = (VInt32)deserializer.ReadObject();
            }
            else
            {
				_Flags = new VInt32(BGroup.A, Component, (int)Zalrafen.Kernel.Engine.TailUvBumpFlags.None);
            }
			_OffsetX = (VSingle)deserializer.ReadObject();
			_OffsetY = (VSingle)deserializer.ReadObject();
			_ScaleX = (VSingle)deserializer.ReadObject();
			_ScaleY = (VSingle)deserializer.ReadObject();
			_StrengthX = (VSingle)deserializer.ReadObject();
			_StrengthY = (VSingle)deserializer.ReadObject();
        }
        #endregion
        #endregion
		
		/// <summary>
		/// Cached by Validate and read by CreateIPPInternal; flags may also gain the RG bit there.
		/// </summary>
		Zalrafen.Kernel.Engine.Vector2 scale;
		Zalrafen.Kernel.Engine.Vector2 trans;	
		Zalrafen.Kernel.Engine.TailUvBumpFlags flags;		
		
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
			if(groups.HasFlag(BGroup.A))
			{
				
				scale = new Vector2(ScaleX, ScaleY);
				// Translation shifts the texture by the offset and by half its scale, so ScaleX 1
				// with OffsetX 0 gives 0, while ScaleX 2 with OffsetX 0.1 gives 0.5 - 0.1 - 1 =
				// -0.6.
				trans = new Vector2(0.5f - OffsetX - ScaleX * 0.5f, 0.5f - OffsetY - ScaleY * 0.5f);
				flags = Flags;
			}
        }
		
		protected override bool WantCreateIPP
		{
			get { return Amount > 0; }
		}

        protected override void CreateIPPInternal(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
			if(Texture != null)
			{
				// For example Amount 150 gives 1.5, clamped to 1; Amount 40 gives 0.4.
				var f = Misc.Clamp(Amount/100, 0, 1);
				
				var texture = Texture.GetTexture();
				if(texture != null && texture.IsValid)
				{
				
					var ts = bld.MakeTexture(texture.Handle);
					
					var texinfo = EngineApi.GetTextureChannels(texture.Handle.GetInfo().Format);
					// Two-channel texture formats add the RG flag; because this ORs into the
					// cached field, the bit stays set until the next Validate with group A reloads
					// Flags.
					if(texinfo == 2)
					{
						flags |= TailUvBumpFlags.RG;
					}
					
					// The X strength is divided by the display aspect and Y is not, so with aspect
					// 2, StrengthX 0.01 and f 1 the X strength is 0.01 and the Y strength with
					// StrengthY 0.01 is 0.02.
					var sx = 2.0f / layout.displayAspectWithPixel;
					var sy = 2.0f;
					
					// The tail covers the render rectangle plus the margin requested through
					// NeedMargin.
					var tail = bld.NewUvTail(IppProcessType.UvBump, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin);
					bld.Current.TailUvBump(tail, ts, scale, trans,
						StrengthX * sx * f, StrengthY * sy * f, Sampler, flags);
				}
			}
		}
    }
}
