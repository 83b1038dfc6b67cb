    /*
     * Shifts UV coordinates by an amount taken from a noise texture, as an image post-process
     * effect whose texture, scale, amount and direction are value properties in BGroup.A.
     * CreateMembers points the texture at PgTextureLoader's noise preset, and Serialize and
     * Deserialize keep the four properties in one order behind version 1. Validate converts
     * Direction from degrees to radians and Amount from percent to a fraction when group A is
     * flagged, caching both with Scale. CreateIPPInternal turns those cached values and the layout
     * aspect into two vectors that it passes to a UV noise tail.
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
    public class PgIppUvNoise : PgIppEffect
    {
    #region Meta Data
        public override string StaticName
        { 
            get { return DN; }
        }

        public override string DisplayName { get { return ""; } }
    #endregion

		#region Member Variables   
		protected VGroupProperty<PgTextureSource> _Texture;
		
		[VBindable(VBindableSupport.None), Sort(11, 1)]
		[PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty), typeof(PgGradient1D), typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS))]
		public PgTextureSource Texture 
		{ 
			get { return _Texture.Value; } 
			set { _Texture.SetValue(value); }
		}
		
		protected VSingle _Scale;
		[Sort(14, 1), System.ComponentModel.DefaultValue(1f), MinMax(float.MinValue, float.MaxValue, 0.001f)]
		public float Scale
		{ 
			get { return _Scale.Value; } 
			set { _Scale.SetValue(value); }
		}
		
		protected VSingle _Amount;
		/// <summary>
		/// Shown as a percentage; Validate divides by 100, so the default 0.01 becomes 0.0001,
		/// while WantCreateIPP tests the raw value above 0.
		/// </summary>
		[Sort(15, 2), System.ComponentModel.DefaultValue(0.01f), MinMax(float.MinValue, float.MaxValue, 0.1f), Percentage]
		public float Amount
		{ 
			get { return _Amount.Value; } 
			set { _Amount.SetValue(value); }
		}
		
		protected VSingle _Direction;
		/// <summary>
		/// Angle in degrees, converted to radians in Validate.
		/// </summary>
		[Sort(15, 2), System.ComponentModel.DefaultValue(0f), MinMax(float.MinValue, float.MaxValue, 0.5f)]
		public float Direction
		{ 
			get { return _Direction.Value; } 
			set { _Direction.SetValue(value); }
		}

        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] {
        };

		public override EffectFlag EffectFlags
		{
			get
			{
				return EffectFlag.NeedMargin;
			}
		}
        #endregion

        #region Constructors
        public PgIppUvNoise(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { 
        }
        #endregion

        #region Serialization

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Texture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
			_Scale = new VSingle(BGroup.A, Component, 1.0f);
			_Amount  = new VSingle(BGroup.A, Component, 0.01f);
			_Direction  = new VSingle(BGroup.A, Component, 0f);
			
        	// New instances start with the noise texture preset instead of an empty loader.
        	_Texture.SelectPreset<PgTextureLoader>(PgTextureLoader.PRESET_Noise);
        }

        #region Serialization

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Read order in Deserialize must mirror these writes.
            serializer.WriteVersion(1);
            serializer.Write(_Texture);
            serializer.Write(_Scale);
            serializer.Write(_Amount);
            serializer.Write(_Direction);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Texture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
            _Scale = (VSingle)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
            _Direction = (VSingle)deserializer.ReadObject();
        }
        #endregion
        #endregion
		
		float direction;		
		float amount;
		float scale;
		
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
			if(groups.HasFlag(BGroup.A))
			{
				// Degrees to radians, so 90 becomes about 1.5708.
				direction = Direction * (float)Math.PI / 180f;
				amount = Amount / 100f;
				scale = Scale;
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
				var texture = Texture.GetTexture();
				if(texture != null && texture.IsValid)
				{
				
					var ts = bld.MakeTexture(texture.Handle);
					
					// Y components are multiplied by the display aspect and X components by w,
					// which is 1.
					var objh = layout.displayAspectWithPixel;
					var w = 1f;
					
					// Offset along the direction, scaled by amount: direction 0 and amount 0.5
					// give x 0.5 and y 0.
					var angle = Misc.Cos(direction) * amount;
					var angle2 = Misc.Sin(direction) * amount;
					
					var x = angle * w;
					var y = angle2 * objh;
					
					// Vector at right angles to the offset, scaled by Scale: with scale 1 and
					// aspect 1.5, direction 0 gives (0, -1) and direction 90 degrees gives about
					// (1.5, 0).
					var xx = Misc.Sin(direction) * scale * objh;
					var yy = -Misc.Cos(direction) * scale * w;
					
					var tail = bld.NewUvTail(IppProcessType.UvNoise, layout.renderRect.SizeX, layout.renderRect.SizeY, layout.margin);
					bld.Current.TailUvNoise(tail, ts, new Vector2(xx, yy),  new Vector2(x, y));
				}
			}
		}    
    }
}
