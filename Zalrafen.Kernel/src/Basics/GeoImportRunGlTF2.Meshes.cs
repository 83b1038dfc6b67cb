using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrafen.FileFormat;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Matrix = SlimDX.Matrix;
using Quaternion = SlimDX.Quaternion;
using Vector3 = SlimDX.Vector3;
using Color = System.Drawing.Color;

namespace Zalrafen.Basics
{
	internal partial class GeoImportRunGlTF2
	{
		#region Meshes

		/// <summary>
		/// Writes a mesh file for each kind of primitive (the attributes it has), each subset holding
		/// its instances' primitives with their transformation baked in, and points the instances'
		/// renderers at their file and subset.
		/// </summary>
		private unsafe void ImportGeometries()
		{
			var prov=renderer.UriManager;
			int gn=0;
			foreach(var kv in Geometries)
			{
				var gd=kv.Value;
				var name=Geometries.Count==1 ? basename : $"{basename}_{gn:x}";
				gn++;
				gd.uri=ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Geometries, Path.Combine(para.SubDirectory, name.Replace("../", ""))+".vzm");

				try
				{
					var converters=gd.subsets.Select(ss => ss.Select(inst => new GeoConverter(this, inst, kv.Key)).ToList()).ToList();
					var all=converters.SelectMany(c => c).ToList();
					if(all.Count==0)
						continue;

					// One vertex layout for the file: joints as shorts and weights as floats when any
					// primitive needs them so.
					var format=all[0].VFormat;
					if(all.Any(c => (c.VFormat&VertexFormat.UInt32)==0))
						format&=~VertexFormat.UInt32;
					if(all.Any(c => (c.VFormat&VertexFormat.Integer)!=0))
						format|=VertexFormat.Integer;
					foreach(var c in all)
						c.VFormat=format;

					var gp=new GeometryPara {
						UpdatePattern=BufferUpdatePattern.Static,
						Flags=all[0].ParaFlags,
						Topology=all[0].Topology,
						VertexFormat=format,
						IndexFormat=IndexFormat.UInt32,
						VertexCount=all.Sum(c => c.VertexCount),
						IndexCount=all.Sum(c => c.IndexCount),
						SubsetCount=converters.Count,
					};
					int stride=EngineApi.GetVertexStride(format);

					var gh=EngineApi.CreateGeometry();
					try
					{
						byte* vb;
						uint* ib;
						GeometrySubset* sb;
						gh.BeginLoad(ref gp, (void**)&vb, (void**)&ib, &sb);
						int vertexBase=0, indexBase=0;
						for(int s=0; s<converters.Count; s++)
						{
							sb[s].VertexFirst=vertexBase;
							sb[s].IndexFirst=indexBase;
							foreach(var c in converters[s])
							{
								c.CopyToGeometry(vb+(long)vertexBase*stride, ib+indexBase);
								// A subset's indices count from its first vertex.
								uint offset=(uint)(vertexBase-sb[s].VertexFirst);
								for(int i=0; i<c.IndexCount; i++)
									ib[indexBase+i]+=offset;
								vertexBase+=c.VertexCount;
								indexBase+=c.IndexCount;
							}
							sb[s].VertexCount=vertexBase-sb[s].VertexFirst;
							sb[s].IndexCount=indexBase-sb[s].IndexFirst;
						}
						gh.EndLoad();

						using(prov.GetWriteStream(gd.uri)) { }
						using(var doc=new Document())
						{
							doc.AddMesh(gh, true);
							if(!doc.Write(prov.GetLocalFSPathUnchecked(gd.uri)))
								throw new IOException("Mesh file not written");
						}
					}
					finally
					{
						EngineApi.DestroyGeometry(gh);
					}
				}
				catch(Exception ex)
				{
					Error(ex, "Failed to save mesh {0}", gd.uri);
					continue;
				}

				for(int s=0; s<gd.subsets.Count; s++)
					foreach(var inst in gd.subsets[s].Where(i => i.renderer!=null))
					{
						inst.renderer.GeometryProperty.SelectPreset<PgMeshLoader>().File.SetValue(gd.uri);
						inst.renderer.Subset.SetValue(s);
					}
			}
		}

		private partial class GeoConverter
		{
			/// <summary>
			/// Reads the attributes and indices of an instance's primitive: positions, normals and
			/// tangents placed by the instance's transformation, texture coordinates flipped as set,
			/// and the vertex layout, index count and topology they make.
			/// </summary>
			public GeoConverter(GeoImportRunGlTF2 ctx, MeshInstance instance, MeshType meshType)
			{
				this.instance=instance;
				para=ctx.para;
				topo=meshType&MeshType.PT_Mask;
				jointsMap=instance.orgskin>=0&&ctx.skinJointsMap.TryGetValue(instance.orgskin, out var map) ? map : null;

				var attr=(IDictionary<string, object>)instance.primitive["attributes"];
				Accessor Get(string semantic, Matrix xform) => attr.TryGetValue(semantic, out var an) ? new Accessor(ctx, Convert.ToInt32(an), xform) : new Accessor();

				bool flipU=para.FlipUV==GeometryImportBase.TextureCoordFlip.U||para.FlipUV==GeometryImportBase.TextureCoordFlip.UV;
				bool flipV=para.FlipUV==GeometryImportBase.TextureCoordFlip.V||para.FlipUV==GeometryImportBase.TextureCoordFlip.UV;
				var uv=Matrix.Multiply(Matrix.Scaling(flipU ? -1 : 1, flipV ? -1 : 1, 1), Matrix.Translation(flipU ? 1 : 0, flipV ? 1 : 0, 0));

				position=Get("POSITION", instance.transform);
				normal=Get("NORMAL", instance.transform);
				tangent=Get("TANGENT", instance.transform);
				color0=Get("COLOR_0", Matrix.Identity);
				tex0=Get("TEXCOORD_0", uv);
				tex1=Get("TEXCOORD_1", uv);
				joints=Get("JOINTS_0", Matrix.Identity);
				weights=Get("WEIGHTS_0", Matrix.Identity);
				indices=instance.primitive.ContainsKey("indices") ? new Accessor(ctx, GetJsonInt(instance.primitive, "indices"), Matrix.Identity) : new Accessor();

				flipWinding=(para.RepairWindingOrder&&instance.transform.Determinant()<0)^(para.FlipWindingOrder==GeometryImportBase.WindingOrderProcessing.Flip);
				indicesDirect=!flipWinding&&indices.Count>0&&(topo==MeshType.PT_Triangle||topo==MeshType.PT_Line||topo==MeshType.PT_Point);

				VertexCount=position.Count;
				int n=indices.Count>0 ? indices.Count : VertexCount;
				switch(topo)
				{
					case MeshType.PT_Point: IndexCount=n; Topology=Topology.PointList; break;
					case MeshType.PT_Line: IndexCount=n; Topology=Topology.LineList; break;
					case MeshType.PT_LineStrip: IndexCount=2*Math.Max(0, n-1); Topology=Topology.LineList; break;
					case MeshType.PT_LineLoop: IndexCount=2*n; Topology=Topology.LineList; break;
					case MeshType.PT_TriangleStrip: IndexCount=flipWinding ? n+1 : n; Topology=Topology.TriangleStrip; break;
					default: IndexCount=n; Topology=Topology.TriangleList; break;
				}

				var f=VertexFormat.Position;
				if(normal.Count>0) f|=VertexFormat.Normal;
				if(color0.Count>0) f|=VertexFormat.Color;
				if(tex0.Count>0) f|=VertexFormat.TexCoord0;
				if(tex1.Count>0) f|=VertexFormat.TexCoord1;
				if(tangent.Count>0) f|=VertexFormat.Tangent;
				// Joints fit in bytes (UInt32: four packed in one) up to 256 of them; weights are
				// floats (Integer) when the file stores floats.
				if(joints.Count>0) f|=VertexFormat.JointIndexMask|((jointsMap?.Count??256)<=256 ? VertexFormat.UInt32 : 0);
				if(weights.Count>0) f|=VertexFormat.JointWeightMask|(weights.IsFloat ? VertexFormat.Integer : 0);
				VFormat=f;
			}
		}

		private partial struct Accessor
		{
			/// <summary>Whether the values are stored as floats.</summary>
			public bool IsFloat => values.comptype==GLTFComponentType.Float;

			/// <summary>The next value as a translation (z turned into the engine's left-handed space).</summary>
			public unsafe Vector3 GetTranslation()
			{
				var f4=new Float4();
				IntGet(f4.val, 3);
				return new Vector3(f4.val[0], f4.val[1], -f4.val[2]);
			}

			/// <summary>The next value as a rotation (turned as GetRotation of a node turns it).</summary>
			public unsafe Quaternion GetRotation()
			{
				var f4=new Float4();
				IntGet(f4.val, 4);
				return new Quaternion(-f4.val[0], -f4.val[1], f4.val[2], f4.val[3]);
			}

			public unsafe Vector3 GetScale()
			{
				var f4=new Float4();
				IntGet(f4.val, 3);
				return new Vector3(f4.val[0], f4.val[1], f4.val[2]);
			}

			/// <summary>The next colour as 0xAARRGGBB; an RGB colour is opaque.</summary>
			public unsafe void GetColor(ref byte* dest)
			{
				var f4=new Float4();
				bool rgb=values.comps==3;
				IntGet(f4.val, 4);
				if(rgb)
					f4.val[3]=1f;
				*(uint*)dest=((uint)Misc.ToByte(f4.val[3])<<24)|((uint)Misc.ToByte(f4.val[0])<<16)|((uint)Misc.ToByte(f4.val[1])<<8)|Misc.ToByte(f4.val[2]);
				dest+=4;
			}

			/// <summary>The next four joints as shorts, through the merged skin's map when given.</summary>
			public unsafe void GetJointsS(ref byte* dest, List<int> map)
			{
				var j=new Int4();
				IntGet(j.val, 4);
				for(int i=0; i<4; i++)
					((ushort*)dest)[i]=(ushort)MapJoint(j.val[i], map);
				dest+=8;
			}

			/// <summary>The next four joints as bytes, through the merged skin's map when given.</summary>
			public unsafe void GetJointsB(ref byte* dest, List<int> map)
			{
				var j=new Int4();
				IntGet(j.val, 4);
				for(int i=0; i<4; i++)
					dest[i]=(byte)MapJoint(j.val[i], map);
				dest+=4;
			}

			private static uint MapJoint(uint joint, List<int> map)
			{
				return map!=null&&joint<map.Count ? (uint)map[(int)joint] : joint;
			}

			/// <summary>The next four weights as floats, scaled to add up to 1.</summary>
			public unsafe void GetWeightsF(ref byte* dest)
			{
				var f4=new Float4();
				IntGet(f4.val, 4);
				float sum=f4.val[0]+f4.val[1]+f4.val[2]+f4.val[3];
				for(int i=0; i<4; i++)
					((float*)dest)[i]=sum>0 ? f4.val[i]/sum : 0f;
				dest+=16;
			}

			/// <summary>The next four weights as bytes (0..255).</summary>
			public unsafe void GetWeightsB(ref byte* dest)
			{
				var f4=new Float4();
				IntGet(f4.val, 4);
				for(int i=0; i<4; i++)
					dest[i]=Misc.ToByte(f4.val[i]);
				dest+=4;
			}
		}

		#endregion

		#region Materials

		/// <summary>
		/// Makes a material node of glTF material <paramref name="mn"/>: its lighting (unlit: the
		/// base colour alone), base colour, metal and roughness (or specular and glossiness),
		/// occlusion, normal and emissive maps, opacity, and how it tests or blends alpha.
		/// </summary>
		private void FillMaterial(MaterialV6 mat, int mn)
		{
			if(!materialDefs.TryGetValue(mn, out var m))
				return;

			var def=mat.MaterialProperty.SelectPreset<PgMaterialDefinition>(null);
			var M=def.M.Value;
			var bc=m.usePbrSpecularGlossiness ? m.diffuseFactor : m.baseColorFactor;
			var baseColor=Color.FromArgb(Misc.ToByte(bc.w), Misc.ToByte(bc.x), Misc.ToByte(bc.y), Misc.ToByte(bc.z));

			if(m.unlit)
				def.LightingModel.SelectPreset<PgLightingNoLight>(null).BaseColor=baseColor;
			else
			{
				var ph=def.LightingModel.SelectPreset<PgLightingPhong>(null);
				ph.BaseColor=baseColor;
				ph.Emissive=Color.FromArgb(255, Misc.ToByte(m.emissiveFactor.x), Misc.ToByte(m.emissiveFactor.y), Misc.ToByte(m.emissiveFactor.z));
				ph.SpecularPowerFromRoughness=true;
				if(m.usePbrSpecularGlossiness)
				{
					ph.Specular=Color.FromArgb(255, Misc.ToByte(m.specularFactor.x), Misc.ToByte(m.specularFactor.y), Misc.ToByte(m.specularFactor.z));
					ph.Roughness=1f-m.glossinessFactor;
				}
				else
					ph.Roughness=m.roughnessFactor;
			}

			var colorFunc=new ComponentFunction { Target=TexTarget.AmbientDiffuse, Mask=TexMask.Default, Operation=TexOperation.Multiply };
			var alphaFunc=new ComponentFunction { Target=TexTarget.Alpha, Mask=TexMask.Default, Operation=TexOperation.Multiply };
			SetTextureStage(M, colorFunc, alphaFunc, m.usePbrSpecularGlossiness ? m.diffuseTexture : m.baseColorTexture, GammaAndPremul.sRGB);
			if(m.usePbrSpecularGlossiness)
				SetTextureStage(M, new ComponentFunction { Target=TexTarget.Specular, Mask=TexMask.Default, Operation=TexOperation.Multiply },
					ComponentFunction.Off, m.specularGlossinessTexture, GammaAndPremul.sRGB);
			else
				// glTF keeps roughness in green and metalness in blue.
				SetCompTextureStage(M, ComponentFunction.Off, 0f,
					new ComponentFunction { Target=TexTarget.Roughness, Mask=TexMask.Default, Operation=TexOperation.Replace }, m.roughnessFactor,
					new ComponentFunction { Target=TexTarget.Metallic, Mask=TexMask.Default, Operation=TexOperation.Replace }, m.metallicFactor,
					m.metallicRoughnessTexture, GammaAndPremul.Linear);
			SetCompTextureStage(M, new ComponentFunction { Target=TexTarget.AmbientOcclusion, Mask=TexMask.Default, Operation=TexOperation.Multiply }, m.occlusionTexture.factor,
				ComponentFunction.Off, 0f, ComponentFunction.Off, 0f, m.occlusionTexture, GammaAndPremul.Linear);
			SetNormalStage(M, m.normalTexture);
			SetTextureStage(M, new ComponentFunction { Target=TexTarget.Emissive, Mask=TexMask.Default, Operation=TexOperation.Add },
				ComponentFunction.Off, m.emissiveTexture, GammaAndPremul.sRGB);

			((IMaterialDefinition)def).AlphaValue=para.InvertAlpha ? 100f-m.Opacity : m.Opacity;
			if(m.alphaMode=="MASK")
				def.AlphaTesting.SelectPreset<PgAlphaTestingOn>(null);
			if(m.useBlend)
			{
				var blend=def.AlphaBlending.SelectPreset<PgAlphaBlendingAdvanced>(null);
				blend.ColorSource.SetValue(GetBlendArgument(m.srcColBlendFactor));
				blend.ColorDestination.SetValue(GetBlendArgument(m.dstColBlendFactor));
				blend.ColorOperation.SetValue(GetBlendOperation(m.colorBlendEq));
				blend.AlphaSource.SetValue(GetBlendArgument(m.srcAlphaBlendFactor));
				blend.AlphaDestination.SetValue(GetBlendArgument(m.dstAlphaBlendFactor));
				blend.AlphaOperation.SetValue(GetBlendOperation(m.alphaBlendEq));
			}
			else if(m.alphaMode=="BLEND")
				def.AlphaBlending.SelectPreset<PgAlphaBlendingSimple>(null);
			if(m.doubleSided)
				def.Drawing.SelectPreset<PgDrawingSolid>(null).Culling.SetValue((int)PgDrawingSolid.SolidCulling.None);
		}

		#endregion
	}
}
