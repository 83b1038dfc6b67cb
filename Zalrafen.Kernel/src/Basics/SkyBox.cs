/*
 * Holds the settings of a sky box node as six properties: three material-stage groups, a draw flag
 * and two rotation values. CreateProps builds them, Serialize saves them and Deserialize restores
 * them. Deserialize also accepts older stored versions, creating the missing properties with the
 * same defaults, some through callbacks that run once deserialization is complete. During
 * rendering SetupAbs hands one shared MaterialContext to each entry of Stages in order, and
 * RestoreAbs walks the same list backwards. Through IUriLoader the node lists and swaps resource
 * URIs held in its property groups.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	using SDX = SlimDX;

	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Nodes.Material;
	using Zalrafen.Kernel.Sys;

	[MetaData]
	public class SkyBox : VSingleLinkable, IUriLoader
	{
		/// <summary>
		/// Each public property below only forwards to one of these objects, so the accessors read
		/// and write whichever instance CreateProps or Deserialize last assigned.
		/// </summary>
		protected VGroupProperty<PgMaterialStage>	_Irradiance;
		protected VGroupProperty<PgMaterialStage>	_Specular;
		internal VGroupProperty<PgMaterialStage>	_SkyTexture;
		protected VBoolean							_DrawSky;
		protected VSingle							_Rotate;
		protected VSingle							_RotateOffsetSky;


		private bool drawSky = true;

		private List<PgMaterialStage> Stages;
       
		private SDX.Matrix RotateMat;

		public SkyBox(VSite site, string name) :
			base(site, name)
		{
			CreateProps();
			// Deserialize creates its own list too, since nothing in Stages is saved.
			this.Stages = new List<PgMaterialStage>();
		}

		[SortAttribute(10)]
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(Zalrafen.Kernel.Nodes.Material.PgImageBasedLightingIrradiance.PgSkyBoxIrradiance))]
		public virtual PgMaterialStage Irradiance
		{
			get { return this._Irradiance.Value; }
			set { this._Irradiance.SetValue(value); }
		}

		[SortAttribute(20)]
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(Zalrafen.Kernel.Nodes.Material.PgImageBasedLightingSpecular.PgSkyBoxSpecular))]
		public virtual PgMaterialStage Specular
		{
			get { return this._Specular.Value; }
			set { this._Specular.SetValue(value); }
		}

		[SortAttribute(29)]
		[VBindable(VBindableSupport.None)]
		[PropertyGroupOption("None", typeof(Zalrafen.Kernel.Nodes.Material.PgImageBasedLightingIrradiance.PgSkyBoxTextureIrr))]
		public virtual PgMaterialStage SkyTexture
		{
			get { return this._SkyTexture.Value; }
			set { this._SkyTexture.SetValue(value); }
		}

		[SortAttribute(30)]
		[VBindable()]
		[System.ComponentModel.DefaultValue(true)]
		[VCategory("SkyBox")]		
		public bool DrawSky
		{
			get { return this._DrawSky.Value; }
			set { this._DrawSky.SetValue(value);}
		}

		[SortAttribute(31)]
		[VBindable()]
		[System.ComponentModel.DefaultValue(0.0f)]
		[VCategory("SkyBox")]
		public float Rotate
		{
			get { return this._Rotate.Value; }
			set { this._Rotate.SetValue(value); }
		}

		[SortAttribute(32)]
		[VBindable()]
		[System.ComponentModel.DefaultValue(0.0f)]
		[VCategory("SkyBox")]
		public float RotateOffsetSky
		{
			get { return this._RotateOffsetSky.Value; }
			set { this._RotateOffsetSky.SetValue(value); }
		}

		/// <summary>
		/// Combines the A and PG flags; every property made in CreateProps is placed in group A.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return (BGroup.A | BGroup.PG);
			}
		}

		/// <summary>
		/// These defaults (DrawSky true, both rotations 0) match the DefaultValue attributes above
		/// and the fallbacks in Deserialize, so change all three places together.
		/// </summary>
		private void CreateProps()
		{
			this._Irradiance = new VGroupProperty<PgMaterialStage>(this, BGroup.A) { Favored = true };
			this._Specular = new VGroupProperty<PgMaterialStage>(this, BGroup.A) { Favored = true };
			this._DrawSky = new VBoolean(BGroup.A, this, true) { Favored = true };
			this._Rotate = new VSingle(BGroup.A, this, 0) { Favored = true }; 
			this._SkyTexture = new VGroupProperty<PgMaterialStage>(this, BGroup.A) { Favored = true };
			this._RotateOffsetSky = new VSingle(BGroup.A, this, 0) { Favored = true };
		}

		/// <summary>
		/// Fields are written in a fixed order that Deserialize reads back one for one. A new field
		/// goes at the end with a higher version number, as Rotate (2), SkyTexture (3) and
		/// RotateOffsetSky (4) did.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(4);

			serializer.Write(this._Irradiance);
			serializer.Write(this._Specular);

			serializer.Write(this._DrawSky);
			serializer.Write(this._Rotate);     //v2

			serializer.Write(this._SkyTexture);  //v3
			serializer.Write(this._RotateOffsetSky); //v4
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// v is the stored version. A version 2 stream, for example, holds Irradiance,
			// Specular, DrawSky and Rotate, so SkyTexture and RotateOffsetSky are built fresh
			// below.
			int v = deserializer.ReadVersion(4);

			this._Irradiance = (VGroupProperty<PgMaterialStage>)deserializer.ReadObject();
			this._Specular = (VGroupProperty<PgMaterialStage>)deserializer.ReadObject();

			this._DrawSky = (VBoolean)deserializer.ReadObject();

			if (v >= 2)
				this._Rotate = (VSingle)deserializer.ReadObject();
			else
				this._Rotate = new VSingle(BGroup.A, this, 0) { Favored = true };

			// Before version 3 no SkyTexture was stored. Its property is made only after the whole
			// deserialization finishes, and __RefreshProperties is called straight after.
			if( v >= 3)
				this._SkyTexture = (VGroupProperty<PgMaterialStage>)deserializer.ReadObject();
			else
				deserializer.AddDeserializationCallback(DeserializationCallbackRank.AfterComplete, (object o) => 
										{
											this._SkyTexture = new VGroupProperty<PgMaterialStage>(this, BGroup.A) { Favored = true };
											this.__RefreshProperties();
										},
										null);
			if( v >= 4)
				this._RotateOffsetSky = (VSingle)deserializer.ReadObject();
			else
				this._RotateOffsetSky = new VSingle(BGroup.A, this, 0) { Favored = true };

			// For streams older than version 3, Rotate and DrawSky are put back into group A once
			// loading completes, whether they were read from the stream or just created.
			if( v < 3)
			deserializer.AddDeserializationCallback(DeserializationCallbackRank.AfterComplete, (o) => 
				{
					this._Rotate.SetBGroup(BGroup.A);
					this._DrawSky.SetBGroup(BGroup.A);
				}, null);

			// Stages is not part of the stored data, so a loaded node starts with an empty list.
			this.Stages = new List<PgMaterialStage>();
		}

		private GfxState skyState = null;
		private static VertexPN[] vb;
		private static int[] ib;
		private MaterialContext materialContext = null;

		private static void Quad(int n, int d, int c, int b, int a)
		{
			ib[n * 6] = a; ib[n * 6 + 1] = b; ib[n * 6 + 2] = c;
			ib[n * 6 + 3] = a; ib[n * 6 + 4] = c; ib[n * 6 + 5] = d;


		}
		~SkyBox()
		{
			if (skyState != null)
			{
				skyState.Destroy();
				skyState = null;
			}
		}
		public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
			if (skyState != null)
			{
				device.VRS.Apply();

				skyState.Dx9Attenuation = device.GfxState.Dx9Attenuation;
				skyState.HdrEnable = device.GfxState.HdrEnable;

				skyState.MatrixFlags = MatrixFlags.WorldToPixelCoords;
				skyState.MtxWs2Cs0 = device.GfxState.MtxWs2Cs0;
				skyState.MtxWs2Cs1 = device.GfxState.MtxWs2Cs1;
				skyState.MtxCs2Ss0 = device.GfxState.MtxCs2Ss0;
				skyState.MtxCs2Ss1 = device.GfxState.MtxCs2Ss1;
				skyState.RasterDX9 = device.GfxState.RasterDX9;

				GeometryPara g = new GeometryPara();
				g.UpdatePattern = BufferUpdatePattern.Dynamic;

				g.Flags = GeometryParaFlags.SkipStateUpdate;
				g.Topology = Topology.SingleTriangle;
				g.VertexCount = vb.Length;
				g.VertexFormat = VertexFormat.PandN;
				g.IndexCount = ib.Length;
				// The index format is 16-bit, so the index buffer is filled as 16-bit values.
				g.IndexFormat = IndexFormat.SixteenBit;
				GeometryHandle geo = EngineApi.CreateGeometry();

				IntPtr pVB, pIB;
				unsafe
				{
					geo.BeginLoad(ref g, (void**)&pVB, (void**)&pIB);
					VertexPN* pVB2 = (VertexPN*)pVB;
					for (int i = 0; i < g.VertexCount; i++) pVB2[i] = vb[i];
					ushort* pIB2 = (ushort*)pIB;
					for (int i = 0; i < g.IndexCount; i++) pIB2[i] = (ushort)ib[i];
				}
				geo.EndLoad();

				skyState.CopyReplayFilter(device.GfxState);
				absNode.SetCached(skyState);

				geo.Draw(VertexFormat.Unknown, 0);
				EngineApi.RecycleGeometry(geo);
			}

			// One MaterialContext is created on first use and reused by later calls. It is reset
			// before the stages run and again afterwards, so nothing from this call carries into
			// the next.
			if (materialContext == null) materialContext = new MaterialContext();
			materialContext.Reset();
			{
				int sc = this.Stages.Count;
				for (int i = 0; i < sc; ++i)
				{
					// Each stage receives RotateMat just before its Setup, in list order, and all
					// stages share the same materialContext.
					this.Stages[i].extraMatrix = RotateMat;
					this.Stages[i].Setup(
						renderer, device, context, absNode, materialContext);
				}
			}

			// Runs once after all stages are set up; SetupAbs then returns true in every case.
			absNode.HandleTextureOverflow();
			materialContext.Reset();
			return true;
		}

		/// <summary>
		/// Walks Stages from last to first, the reverse of SetupAbs, so the stage set up last is
		/// restored first.
		/// </summary>
		public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
		{
				int sc = this.Stages.Count;
				for (int i = sc - 1; i >= 0; --i)
					this.Stages[i].Restore(renderer, device, context, absNode);
		}

		/// <summary>
		/// Gathers URIs from the property groups into a new list; the result is an empty array, not
		/// null, when none are found.
		/// </summary>
		public Uri[]	GetURIs(UriManager uriManager, object context)
		{
			List<Uri> list = new List<Uri>();
			GetResourceURIsFromPropertyGroups(uriManager, context, list);
			return list.ToArray();
		}

		public bool		SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			// Always reports success, and does the replacement only when test is false.
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}
	}
}
