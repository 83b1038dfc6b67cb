/*
 * Supplies the point data for arrow shafts that run between world anchors. The abstract base fixes
 * the three calls the owning AnchorArrow makes on any source. CreateParticleStream runs once while
 * the particle system is built, and SetExtruderPara runs right after it and again after each data
 * update. Update runs from the owner's update to refresh the emitted vertices and tip matrices and
 * to report how many arrows exist. The anchor source copies its edited properties into plain
 * fields in Validate, so Update only reads those cached values.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
	partial class AnchorArrow
	{
		[MetaData]
		protected abstract class PgArrowSourceBase : PropertyGroup
		{
			protected PgArrowSourceBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}

			/// <summary>
			/// Adds this source's emitter module to the stream; it must run before Update, which
			/// writes through the module's parameter pointer.
			/// </summary>
			public abstract void CreateParticleStream(ParticleStream stream);
			public abstract unsafe void SetExtruderPara(ParaWriteExtruder* para);
			/// <summary>
			/// Returns the number of shafts built, which the owner treats as its segment count;
			/// zero means nothing is drawn and the tips are cleared.
			/// </summary>
			public abstract int Update(ref Matrix44A ms2ws);
		}


		[MetaData]
		protected partial class PgArrowSourceAnchor : PgArrowSourceBase
		{
			[OrdinaryProperty(BGroup = BGroup.B, Sort = 11)]
			protected VController<IWorldAnchor> Anchor;
			IWorldAnchor anchor;


			/// <summary>
			/// Linked and LinkedWithTipAtEnd build the same pairs; they differ only in the sign
			/// SetExtruderPara gives the shaft shortening.
			/// </summary>
			enum MultiModeEnum { FromCenter, Linked, LinkedWithTipAtEnd, Single };
			[OrdinaryProperty(BGroup = BGroup.B, Sort = 12, PropertyType = typeof(MultiModeEnum), Default = MultiModeEnum.Linked)]
			protected VInt32 MultiMode;
			MultiModeEnum multiMode;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 0.0f, Step = 0.1f, Initial = 0.5f)]
			protected VSingle AbsoluteArcHeight;
			float absoluteArcHeight;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 0.0f, Step = 0.01f, Initial = 0.1f)]
			protected VSingle RelativeArcHeight;
			float relativeArcHeight;

			/// <summary>
			/// Stored as a percentage; Validate divides it by 100, so the default 66.6 scales each
			/// end tangent to 0.666 of the arrow's chord.
			/// </summary>
			[OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 66.6f, Step = 0.1f, Percentage = true)]
			protected VSingle Curvature;
			float curvature;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 36, Group = 3, Min = 0f, Max = float.MaxValue, Default = 0f, Step = 0.01f)]
			protected VSingle ShortenShaft;
			float shortenShaft;

			ParticleModule Emitter;
			unsafe ParaEmitData* EmitterPara;
			/// <summary>
			/// Each arrow is emitted as one start vertex and one end vertex.
			/// </summary>
			const int EmitterVertices = 2;
			EmitterVertex[] EmitterData;


			/// <summary>
			/// Reused across updates and cleared each time to hold the active anchor matrices in
			/// the node's model space.
			/// </summary>
			List<Matrix44A> anchorMatrixList;

			struct EmitterVertex
			{
				public Vector41 Pos;
				public Vector40 Forward;
				public Vector40 UpVector;
			}

			public PgArrowSourceAnchor(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
				this.Collapsed = false;
			}

			public override string StaticName
			{
				get
				{
					return DN;
				}
			}

			public override string DisplayName
			{
				get
				{
					return null;
				}
			}

			public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
			{
				if ((groups & BGroup.B) != 0)
				{
					anchor = Anchor.Value;
					absoluteArcHeight = AbsoluteArcHeight.Value;
					relativeArcHeight = RelativeArcHeight.Value;
					curvature = Curvature.Value / 100.0f;
					// A stored int outside the four members is clamped to 0..3, so it falls to
					// FromCenter or Single.
					multiMode = (MultiModeEnum)Misc.Clamp(MultiMode.Value, 0, 3);
					shortenShaft = ShortenShaft.Value;
				}
			}

			public unsafe override void CreateParticleStream(ParticleStream stream)
			{
				IntPtr dataptr;
				Emitter = stream.AddModule(ModuleName.PKSYS_MODID_EMITDATA, out dataptr);
				EmitterPara = (ParaEmitData*)dataptr;


				// Update moves the anchors into model space itself, so the emitter starts with an
				// identity matrix; both counts start at one arrow's two vertices and Update
				// resizes them.
				EmitterPara->Ms2Ws = Zalrafen.Kernel.Engine.Matrix44A.Identity;
				EmitterPara->Attributes = ParaEmitDataAttr.DefaultAttributeFlags;
				EmitterPara->MaxCount = EmitterVertices;
				EmitterPara->CurrentCount = EmitterVertices;
				EmitterPara->NoNormalization = 1;
			}

			/// <summary>
			/// Gathers the active anchors in the node's space and makes one arrow of each pair the
			/// mode links (from the node's centre, along the anchors, or the first to the last):
			/// two emitted vertices an arrow, each with the tangent that bends the arrow into an arc
			/// of the set height, and the tips placed at the shaft's end.
			/// </summary>
			public unsafe override int Update(ref Matrix44A ms2ws)
			{
				if (anchorMatrixList == null) anchorMatrixList = new List<Matrix44A>();
				anchorMatrixList.Clear();
				if (anchor != null)
				{
					// Multiplying each anchor matrix by the inverse node matrix brings it into the
					// node's model space.
					Matrix44A inv = ms2ws.Invert();
					foreach (IAnchorData ad in anchor.AnchorData)
					{
						// Inactive or blocked anchors are dropped before pairing, so in the linked
						// modes their neighbours on either side get joined directly.
						if (ad.Inactive || ad.Blocked) continue;
						var mat = ad.Matrix;
						var m = Matrix44A.FromSlim(ref mat);
						anchorMatrixList.Add(Matrix44A.Mul(ref m, ref inv));
					}
				}

				var arrows = new List<(Vector41 from, Vector41 to)>();
				int n = anchorMatrixList.Count;
				// FromCenter draws one arrow from the model-space origin to each anchor; Single
				// joins only the first and last anchor and needs at least two; the linked modes
				// join neighbours, so n anchors give n - 1 arrows.
				if (multiMode == MultiModeEnum.FromCenter)
					for (int i = 0; i < n; i++) arrows.Add((new Vector41(0, 0, 0), anchorMatrixList[i].l));
				else if (multiMode == MultiModeEnum.Single)
				{
					if (n > 1) arrows.Add((anchorMatrixList[0].l, anchorMatrixList[n - 1].l));
				}
				else
					for (int i = 0; i + 1 < n; i++) arrows.Add((anchorMatrixList[i].l, anchorMatrixList[i + 1].l));

				AnchorArrow thiz = (AnchorArrow)Component;
				int count = arrows.Count;
				// Reallocated only when the arrow count changes; with no arrows it becomes an
				// empty array.
				if (EmitterData == null || EmitterData.Length != count * EmitterVertices) EmitterData = new EmitterVertex[count * EmitterVertices];
				// Tips are placed only when a tip mesh is set and at least one arrow exists;
				// otherwise the tip matrices become null.
				thiz.TipMatrices = thiz.tipMesh != null && count > 0 ? new Matrix44A[count] : null;
				Vector40 up = new Vector40(0, 1, 0);
				for (int i = 0; i < count; i++)
				{
					var (p0, p1) = arrows[i];
					Vector40 d = new Vector40(p1.x - p0.x, p1.y - p0.y, p1.z - p0.z);
					// The lift grows with the chord: absolute 0.5 and relative 0.1 on a chord of
					// length 10 give a height of 1.5.
					float height = absoluteArcHeight + relativeArcHeight * (float)Math.Sqrt(Vector40.Dot(d, d));
					// A Hermite arc with these tangents rises by a quarter of the up part at its
					// middle: 4 * height lifts it by height.
					Vector40 t0 = d * curvature + up * (4 * height), t1 = d * curvature - up * (4 * height);
					EmitterData[i * 2] = new EmitterVertex { Pos = p0, Forward = t0, UpVector = up };
					EmitterData[i * 2 + 1] = new EmitterVertex { Pos = p1, Forward = t1, UpVector = up };
					if (thiz.TipMatrices != null)
					{
						// The tip sits at shaftLength percent along the same cubic Hermite curve:
						// s = 1 gives h01 = 1 and the other weights 0, so the tip lands on p1, and
						// the forward formula below reduces to t1.
						float s = thiz.shaftLength / 100.0f, s2 = s * s, s3 = s2 * s;
						float h00 = 2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s, h01 = -2 * s3 + 3 * s2, h11 = s3 - s2;
						Matrix44A mtr = default(Matrix44A);
						mtr.l = new Vector41(h00 * p0.x + h10 * t0.x + h01 * p1.x + h11 * t1.x,
							h00 * p0.y + h10 * t0.y + h01 * p1.y + h11 * t1.y,
							h00 * p0.z + h10 * t0.z + h01 * p1.z + h11 * t1.z);
						// Derivative of the Hermite curve with respect to s, with the p0 and p1
						// terms folded into d = p1 - p0.
						Vector40 forward = d * (6 * s - 6 * s2) + t0 * (3 * s2 - 4 * s + 1) + t1 * (3 * s2 - 2 * s);
						mtr.k = Vector40.Normalize(ref forward);
						// The frame is built against the fixed world up: i is perpendicular to up
						// and the forward axis, and j is recomputed from k and i so all three axes
						// are perpendicular.
						Vector40 sideways = Vector40.Cross(ref up, ref mtr.k);
						mtr.i = Vector40.Normalize(ref sideways);
						Vector40 upwards = Vector40.Cross(ref mtr.k, ref mtr.i);
						mtr.j = Vector40.Normalize(ref upwards);
						thiz.TipMatrices[i] = mtr;
					}
				}

				// MaxCount never drops below two vertices, while CurrentCount is zero when no
				// arrows exist.
				EmitterPara->MaxCount = Math.Max(count * EmitterVertices, EmitterVertices);
				EmitterPara->CurrentCount = count * EmitterVertices;
				// The array is pinned only for this call; with no arrows it is empty, so the
				// pointer is null and the byte size zero.
				fixed (EmitterVertex* pointer = EmitterData)
				{
					Emitter.SetExtraData(sizeof(EmitterVertex) * EmitterData.Length, (IntPtr)pointer);
				}
				return count;
			}

			public unsafe override void SetExtruderPara(ParaWriteExtruder* para)
			{
				// The sign of ShortenSpline is flipped for LinkedWithTipAtEnd; every other mode
				// passes the shortening unchanged.
				para->Interpolation = 2;
				para->ShortenSpline = shortenShaft * (multiMode == MultiModeEnum.LinkedWithTipAtEnd ? -1 : 1);
			}
		}

	}
}
