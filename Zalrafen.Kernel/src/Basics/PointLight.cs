/*
 * Defines a point light with a position, a range, three attenuation terms and an optional shadow.
 * All of these are change-tracked values registered with group A. When group A or PG is flagged,
 * ValidateComponent2 builds a translation from the position and stores the absolute range. It then
 * calls the virtual SetupLightParams, which a derived class may replace, applies or clears the
 * shadow, invalidates the attached nodes and defers to the base validation. SwitchLegacyFalloff
 * shows or hides the attenuation terms, and a nested alias type gives new instances a shadow-map
 * preset.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Windows.Forms;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Color = System.Drawing.Color;
using D3DXVECTOR3 = SlimDX.Vector3;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A Point Light
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class PointLight : LightsBase, IManagedCategories
	{
		#region Setup

		/// <summary>
		/// Position components and range, read each validation pass; the range sign is dropped when
		/// it is stored.
		/// </summary>
		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;
		protected VSingle _Range;

		protected VGroupProperty<PgShadowType> _Shadow;

		/// <summary>
		/// Raw attenuation inputs; SetupLightParams clamps them before copying them into Light.
		/// </summary>
		protected VSingle _AttenuationConstant;
		protected VSingle _AttenuationLinear;
		protected VSingle _AttenuationQuadric;

		/// <summary>
		/// Position copied during the last validation; protected, so derived classes can read it.
		/// </summary>
		protected float xt;
		protected float yt;
		protected float zt;


		/// <summary>
		/// Gets or sets the x component of the pointlight's position.
		/// </summary>
		[VCategory("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f)]
		public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

		/// <summary>
		/// Gets or sets the y component of the pointlight's position.
		/// </summary>
		[VCategory("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f)]
		public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

		/// <summary>
		/// Gets or sets the z component of the pointlight's position.
		/// </summary>
		[VCategory("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(0.0f)]
		public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }

		/// <summary>
		/// Gets or sets the range of the PointLight.
		/// </summary>
		[VCategory("Range")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		[DefaultValue(30.0f)]
		public float Range { get { return _Range.Value; } set { _Range.SetValue(value); } }


		/// <summary>
		/// Shadow configuration; a null value, or one whose SetShadow returns false, leaves all
		/// shadow fields of Light zeroed.
		/// </summary>
		[PropertyGroupOption("None", typeof(PgShadowMap))]
		[Sort(20, 1)][VCategory("Shadow")][VBindable(VBindableSupport.None)]
		public PgShadowType Shadow
		{
			get { return _Shadow.Value; }
			set { _Shadow.SetValue(value); }
		}

		/// <summary>
		/// Gets or sets the constant attenuation part of the pointlight's attenuation function.
		/// </summary>
		[VCategory("Attenuation")]
		[MinMax(0.0f, float.MaxValue)]
		[DefaultValue(0.0f)]
		[HideInNonLegacyMode]
		public float AttenuationConstant { get { return _AttenuationConstant.Value; } set { _AttenuationConstant.SetValue(value); } }

		/// <summary>
		/// Gets or sets the linear attenuation part of the pointlight's attenuation function.
		/// </summary>
		[VCategory("Attenuation")]
		[MinMax(0.0f, float.MaxValue)]
		[DefaultValue(0.1f)]
		[HideInNonLegacyMode]
		public float AttenuationLinear { get { return _AttenuationLinear.Value; } set { _AttenuationLinear.SetValue(value); } }

		/// <summary>
		/// Gets or sets the quadric attenuation part of the pointlight's attenuation function.
		/// </summary>
		[VCategory("Attenuation")]
		[MinMax(0.0f, float.MaxValue)]
		[DefaultValue(0.0f)]
		[HideInNonLegacyMode]
		public float AttenuationQuadric { get { return _AttenuationQuadric.Value; } set { _AttenuationQuadric.SetValue(value); } }


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="site"></param>
		/// <param name="name"></param>
		public PointLight(VSite site, string name)
			: base(site, name)
		{
			_AttenuationConstant = new VSingle(BGroup.A, this, 0.0f);
			// The linear term defaults to 0.1 and is the only favored attenuation value.
			// SetupLightParams keeps it at 0.001 or more in any case.
			_AttenuationLinear = new VSingle(BGroup.A, this, 0.1f);
			_AttenuationQuadric = new VSingle(BGroup.A, this, 0.0f);
			_AttenuationLinear.Favored = true;

			_PositionX = new VSingle(BGroup.A, this, 0.0f);
			_PositionY = new VSingle(BGroup.A, this, 0.0f);
			_PositionZ = new VSingle(BGroup.A, this, 0.0f);
			// The default range of 30 matches the DefaultValue attribute on Range.
			_Range = new VSingle(BGroup.A, this, 30f);

			_Shadow = new VGroupProperty<PgShadowType>(this, BGroup.A) { Favored = true };

			_PositionX.Favored = true;
			_PositionY.Favored = true;
			_PositionZ.Favored = true;
		}

		/// <summary>
		/// Serialize for the ToDo-revisited.
		/// </summary>
		/// <param name="serializer"></param>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// The base block comes first; a derived SpotLight appends its own block after this one
			// through its own base call.
			base.Serialize(serializer, context);

			// Serialization of the dirty groups is a must.
			serializer.WriteVersion(3);

			// The write order is attenuation, position, range, then shadow, and Deserialize reads
			// in the same order.
			serializer.Write(_AttenuationConstant);
			serializer.Write(_AttenuationLinear);
			serializer.Write(_AttenuationQuadric);

			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			serializer.Write(_Range);

			serializer.Write(_Shadow);
		}

		/// <summary>
		/// Deserialize for the ToDo-Revisited.
		/// </summary>
		/// <param name="deserializer"></param>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Deserialization of the dirty groups is a must.
			int ver = deserializer.ReadVersion(3);

			// Fields are replaced by the deserialized instances in the order they were written.
			_AttenuationConstant = (VSingle)deserializer.ReadObject();
			_AttenuationLinear = (VSingle)deserializer.ReadObject();
			_AttenuationQuadric = (VSingle)deserializer.ReadObject();

			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_Range = (VSingle)deserializer.ReadObject();

			// Streams below version 3 have no shadow entry, so a fresh shadow property is created
			// as in the constructor.
			if (ver >= 3)
				_Shadow = (VGroupProperty<PgShadowType>)deserializer.ReadObject();
			else
				_Shadow = new VGroupProperty<PgShadowType>(this, BGroup.A) { Favored = true };
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Rebuilds the light only when group A or PG is flagged.
			if ((groups & (BGroup.A | BGroup.PG)) != 0)
			{
				this.xt = _PositionX.Value;
				this.yt = _PositionY.Value;
				this.zt = _PositionZ.Value;

				// A translation matrix is built only for a nonzero position; at the origin only
				// translationFilled is cleared.
				if (this.xt != 0 || this.yt != 0 || this.zt != 0)
				{
					translationFilled = true;
					translation = Matrix.Translation(this.xt, this.yt, this.zt);
				}
				else
				{
					translationFilled = false;
				}

				// Stores the magnitude of the range, so a range of -30 becomes 30.
				range = Math.Abs(_Range.Value);


				// This is a virtual call, so for a SpotLight it runs SpotLight.SetupLightParams,
				// which adds the cone data.
				SetupLightParams(renderer, device, ref this.Light);

				// Clears the old handle before asking the shadow object to set a new one.
				Light.ShadowObject = ShadowHandle.Null;
				PgShadowType shd = Shadow;
				// With no shadow object, or when SetShadow fails, all four shadow fields are
				// zeroed.
				if (shd == null || !shd.SetShadow(this, ref this.Light))
				{
					Light.ShadowObject = ShadowHandle.Null;
					Light.ShadowType = 0;
					Light.ShadowFlags = 0;
					Light.ShadowSize = 0;
				}

				if (absNodes != null)
					absNodes.InvalidateRevNodes();
			}

			// The base validation always runs last, and its result is returned.
			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override void SetupLightParams(VRenderer renderer, VDevice device, ref LightPara light)
		{
			base.SetupLightParams(renderer, device, ref light);

			// Sets the type to point; a derived class may set it again after this call.
			light.Type = LightType.Point;

			float attnC = _AttenuationConstant.Value;
			float attnL = _AttenuationLinear.Value;
			float attnQ = _AttenuationQuadric.Value;

			// Clamps the terms: constant and quadratic to at least 0 and linear to at least 0.001.
			// For example, a linear value of 0 becomes 0.001 and a constant of -2 becomes 0.
			if (attnC < 0)
				attnC = 0;
			if (attnL < 0.001)
				attnL = 0.001f;				// Linear attenuation is zero or lower, will result in reciprocal error
			if (attnQ < 0)
				attnQ = 0;
		
			light.Attn0 = attnC;
			light.Attn1 = attnL;
			light.Attn2 = attnQ;

			// Passes the Range property as it stands, not the absolute range stored during
			// validation.
			_visualizationParamSet = new ParameterSet(LightType.Point, Range, 0);
		}

		#endregion
		#region IManagedCategories Members
		/// <summary>
		/// Category-sorting members; GetSortedCats is virtual so that a subclass can supply its own
		/// order.
		/// </summary>
		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }

		[Localizable(false)]
		static string[] SORTED = new string[] { "Color", "Position", "Attenuation", "Range", "Light", "State" };

		public virtual string[] GetSortedCats() { return SORTED; }

		#endregion


		/// <summary>
		/// Alias type that gives each new point light a shadow-map preset.
		/// </summary>
		[Zalrafen.Kernel.MetaData]
		class PointLightShd : VComponentAlias<PointLight>
		{
		protected override void OnInstanceCreated(PointLight c)
		{
			// Selects the PgShadowMap preset, passing null as the argument.
			c._Shadow.SelectPreset<PgShadowMap>(null);
		}
	}

	/// <summary>
	/// Hides all three attenuation terms when the legacy falloff is off and shows them when it is
	/// on.
	/// </summary>
	protected override void SwitchLegacyFalloff(bool showLegacyFalloff)
	{
		_AttenuationConstant.Hidden = !showLegacyFalloff;
		_AttenuationLinear.Hidden = !showLegacyFalloff;
		_AttenuationQuadric.Hidden = !showLegacyFalloff;
	}
}
}
