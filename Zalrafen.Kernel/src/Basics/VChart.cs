/*
 * Turns a float array into a flat or extruded area-chart mesh and publishes positions derived from
 * it as bindable outputs. When an input in group A changes, ValidateComponent2 clamps the
 * visibility percentage and snapshots all inputs into the ps field as a ParameterSet. It then
 * refreshes the last, minimum, maximum and marker outputs, adding BGroup.a for each one that
 * changes. GetGeometryUnchecked hands ps to the resource manager with RG.SINGLETON, whose
 * GenerateResource runs ParameterSet.Update (PrepareValues, then CalculatePoints) and then writes
 * the vertices and 16-bit indices. The point list, the ZeroSections codes and the
 * NumVerts/NumFaces counts that Update produces must stay in step with what FillVertexBuffer and
 * FillIndexBuffer write.
 */
using System;
using SlimDX;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Vector3 = SlimDX.Vector3;
using Topology = Zalrafen.Kernel.Engine.Topology;

namespace Zalrafen.Basics
{
	/// <summary>
	/// A renderable component to draw a real-time line chart
	/// </summary>
	[MetaData]
	public class VChart : VChartBase, IManagedCategories
	{
		/// <summary>
		/// GetSortedCats returns this array itself, not a copy, so any change a caller makes to it
		/// is seen by every later caller.
		/// </summary>
		[Localizable(false)]
		static readonly string[] SORTED = new[] {"Size", "Chart", "Visibility", "Texture", "Tester", "State", "LastValue", "LastPos",  "MinPos", "MaxPos"};
		
		/// <summary>
		/// GetDefaultCollapsed returns this array itself; like SORTED, it is shared by every call.
		/// </summary>
		[Localizable(false)]
		static readonly string[] COLLAPSED = new[] {"Tesselation", "Texture", "Tester"};

		#region Member

		/// <summary>
		/// ValidateComponent2 substitutes this for a null Values, so the ParameterSet constructor
		/// always has an array to clone and later length checks see zero rather than null.
		/// </summary>
		static float[] noValues = new float[0];	// empty array when Values==null

		/// <summary>
		/// Input snapshot that ValidateComponent2 rebuilds whenever group A is flagged and that
		/// GetGeometryUnchecked passes to the generator. Before the first validation it is the
		/// default struct, whose zero Width makes Update build no geometry.
		/// </summary>
		private ParameterSet ps;

		#region Fields

		

		/// <summary>
		/// Last value of the chart 
		/// <seealso cref="LastValueY"/>
		/// </summary>
		[VCategory("LastValue")]
		[VBindable(VBindableSupport.Source)]
		public float LastValueX
		{
			get
			{
				// Read-only here: ValidateComponent2 alone writes it, from CalculateLastXY, so
				// bindings can read it but not set it.
				return _LastValueX.Value;
			}
		}


		/// <summary>
		/// Last value of the chart 
		/// <seealso cref="LastValueX"/>
		/// </summary>
		[VCategory("LastValue")]
		[VBindable(VBindableSupport.Source)]
		public float LastValueY
		{
			get
			{
				return _LastValueY.Value;
			}
		}

		/// <summary>
		/// Position of <see cref="LastValueX"/>
		/// <seealso cref="LastPosY"/>
		/// </summary>
		[VCategory("LastPos")]
		[VBindable(VBindableSupport.Source)]
		public float LastPosX
		{
			get { return _LastPosX.Value; }
		}

		/// <summary>
		/// Position of <see cref="LastValueY"/>
		/// <seealso cref="LastPosX"/>
		/// </summary>
		[VCategory("LastPos")]
		[VBindable(VBindableSupport.Source)]
		public float LastPosY
		{
			get { return _LastPosY.Value; }
		}


		/// <summary>
		/// X position of the maximum
		/// <seealso cref="MaxPosY"/>
		/// </summary>
		[VCategory("MaxPos")]
		[VBindable(VBindableSupport.Source)]
		public float MaxPosX
		{
			get { return _MaxPosX.Value; }
		}

		/// <summary>
		/// Y position of the maximum
		/// <seealso cref="MaxPosX"/>
		/// </summary>
		[VCategory("MaxPos")]
		[VBindable(VBindableSupport.Source)]
		public float MaxPosY
		{
			get { return _MaxPosY.Value; }
		}

		/// <summary>
		/// X position of the minimum
		/// <seealso cref="MinPosY"/>
		/// </summary>
		[VCategory("MinPos")]
		[VBindable(VBindableSupport.Source)]
		public float MinPosX
		{
			get { return _MinPosX.Value; }
		}

		/// <summary>
		/// Y position of the minimum
		/// <seealso cref="MinPosX"/>
		/// </summary>
		[VCategory("MinPos")]
		[VBindable(VBindableSupport.Source)]
		public float MinPosY
		{
			get { return _MinPosY.Value; }
		}

		
		/// <summary>
		/// Markers derived from the percentage of the X values being shown
		/// </summary>
		[VCategory("Visibility")]
		[DefaultValue(null)]
		[VBindable(VBindableSupport.Source)]
		public float[] VisibilityXMarker
		{
			// ValidateComponent2 fills this from CalculateVisibilityXArray, using the clamped
			// VisibilityX and the sample count; it stays null until the first validation.
			get { return _VisibilityXMarker.Value; }

		}



		#region VChart specific Parameters

		/// <summary>
		/// Output parameters in group a. ValidateComponent2 rewrites them from the current inputs
		/// and adds BGroup.a only when SetValue reports that a value changed.
		/// </summary>
		protected VSingle _LastValueX; 
		protected VSingle _LastValueY;
		protected VSingle _LastPosX;
		protected VSingle _LastPosY;
	
		protected VSingle _MaxPosX;
		protected VSingle _MaxPosY;
		protected VSingle _MinPosX;
		protected VSingle _MinPosY;


		protected VArray<float> _VisibilityXMarker;

		/// <summary>
		/// Size along x axis
		/// </summary>
		[VCategory("Size"), DefaultValue(2f), Sort(1)]
		public float SizeX
		{
			get { return _SizeX.Value; }
			set { _SizeX.SetValue(value); }
		}
		protected VSingle _SizeX;

		/// <summary>
		/// Scaling of the y axis
		/// </summary>
		[VCategory("Size"), DefaultValue(1f), Sort(2)]
		public float ScaleY
		{
			get { return _ScaleY.Value; }
			set { _ScaleY.SetValue(value); }
		}
		/// <summary>
		/// ScaleY multiplies the samples in PrepareValues, and the vertex texture coordinate V is
		/// -Y / ScaleY, so V stays the unscaled sample, negated.
		/// </summary>
		protected VSingle _ScaleY;

		/// <summary>
		/// Size along z axis
		/// </summary>
		[VCategory("Size"), DefaultValue(0f), Sort(3)]
		public float SizeZ
		{
			get { return _SizeZ.Value; }
			set { _SizeZ.SetValue(value); }
		}
		/// <summary>
		/// A nonzero depth extrudes the chart: CalculatePoints doubles its counts and adds border
		/// quads, and FillVertexBuffer writes a back surface at z = SizeZ plus the side walls.
		/// </summary>
		protected VSingle _SizeZ;

		/// <summary>
		/// Array of values to plot 
		/// </summary>
		[VCategory("Chart"), DefaultValue(null), Sort(1)]
		public float[] Values
		{
			get { return _Values.Value; }
			set { _Values.SetValue(value); }
		}
		/// <summary>
		/// Samples are spread evenly over SizeX, with sample i at x = i * SizeX / (Length - 1),
		/// however many of them are visible; for example, 5 samples and SizeX 2 are spaced 0.5
		/// apart.
		/// </summary>
		protected VArray<float> _Values;

		/// <summary>
		/// The percentage of the x values being shown
		/// </summary>
		[VCategory("Visibility"), DefaultValue(100f), Kernel.CModel.Percentage, MinMax(0f, 100f, 1f), Sort(1)]
		public float VisibilityX
		{
			get { return _VisibilityX.Value; }
			set { _VisibilityX.SetValue(value); }
		}
		/// <summary>
		/// Stored as a percentage. ValidateComponent2 and the ParameterSet constructor both clamp
		/// it to 0..100, and the constructor then keeps it as a 0..1 fraction.
		/// </summary>
		protected VSingle _VisibilityX;

		/// <summary>
		/// Which part of the chart to display, full line, only positive or only negative parts
		/// </summary>
		[VCategory("Visibility"), DefaultValue(Basics.VChartBase.ValueVisibility.All), Sort(2)]
		public Basics.VChartBase.ValueVisibility VisibilityY
		{
			get { return (Basics.VChartBase.ValueVisibility)_VisibilityY.Value; }
			set { _VisibilityY.SetValue((Int32)value); }
		}
		/// <summary>
		/// CalculatePoints handles All and Positive explicitly and treats any other stored value
		/// like Negative.
		/// </summary>
		protected VInt32 _VisibilityY;

		/// <summary>
		/// Draw zeros or leave a gap in the chart
		/// </summary>
		[VCategory("Visibility"), DefaultValue(false), Sort(3)]
		public bool ShowZeros
		{
			get { return _ShowZeros.Value; }
			set { _ShowZeros.SetValue(value); }
		}
		/// <summary>
		/// When true, zero samples lying between zeros become drawn points with section code 0.
		/// When false, runs of zeros become gaps, marked with code 2 in ZeroSections.
		/// </summary>
		protected VBoolean _ShowZeros;


		/// <summary>
		/// Value indicating end of chart update 
		/// </summary>
		[VCategory("Visibility"), DefaultValue(Single.NaN), Sort(4)]
		public float StopFlag
		{
			get { return _StopFlag.Value; }
			set { _StopFlag.SetValue(value); }
		}
		/// <summary>
		/// PrepareValues looks for the first sample equal to this value using float.Equals, under
		/// which NaN equals NaN, so the default NaN ends the chart at the first NaN sample.
		/// </summary>
		protected VSingle _StopFlag;
		#endregion

		

		#endregion

		#endregion

		/// <summary>
		/// Initializes the parameters set
		/// </summary>
		public VChart(VSite site, string name)
			: base(site, name)
		{
			// Every output starts at zero in group a, while every input is registered in group A,
			// the group that ValidateComponent2 checks.
			_LastValueX = new VSingle(BGroup.a, this, 0f);
			_LastValueY = new VSingle(BGroup.a, this, 0f);
			_LastPosX = new VSingle(BGroup.a, this, 0f);
			_LastPosY = new VSingle(BGroup.a, this, 0f);

			_MaxPosX = new VSingle(BGroup.a, this, 0f);
			_MaxPosY = new VSingle(BGroup.a, this, 0f);
			_MinPosX = new VSingle(BGroup.a, this, 0f);
			_MinPosY = new VSingle(BGroup.a, this, 0f);

			_VisibilityXMarker = new VArray<float>(BGroup.A, this, null);

			_SizeX = new VSingle(BGroup.A, this, 2f);
			_ScaleY = new VSingle(BGroup.A, this, 1f);
			_SizeZ = new VSingle(BGroup.A, this, 0f);

			// Starts with five positive samples, so a new chart has geometry before any data is
			// bound.
			_Values = new VArray<float>(BGroup.A, this, new[] { 0.4f, 0.8f, 0.6f, 0.9f, 1.7f });
			_ShowZeros = new VBoolean(BGroup.A, this, false);

			_VisibilityX = new VSingle(BGroup.A, this, 100f);
			_VisibilityY = new VInt32(BGroup.A, this, 0);

			_StopFlag = new VSingle(BGroup.A, this, Single.NaN);

		    _SizeX.Favored = true;
		    _ScaleY.Favored = true;
		    _SizeZ.Favored = true;
            _Values.Favored = true;
		}

		#region Overrides

		#region Serialization

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Deserialize reads these fields back in exactly this order, so reordering or
			// inserting writes breaks the loading of stored charts.
			serializer.WriteVersion(7);
			serializer.Write(_LastValueX);
			serializer.Write(_LastValueY);
			serializer.Write(_LastPosX);
			serializer.Write(_LastPosY);

			serializer.Write(_SizeX);
			serializer.Write(_ScaleY);
			serializer.Write(_SizeZ);

			serializer.Write(_Values);
			serializer.Write(_ShowZeros);

			serializer.Write(_VisibilityX);
			serializer.Write(_VisibilityY);
			serializer.Write(_MaxPosX);
			serializer.Write(_MaxPosY);
			serializer.Write(_MinPosX);
			serializer.Write(_MinPosY);
			serializer.Write(_StopFlag);
			serializer.Write(_VisibilityXMarker);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// v is the stored layout version. Older layouts differ in two places: an extra slot
			// after VisibilityY when v is below 7, and no VisibilityXMarker when v is below 6.
			short v = deserializer.ReadVersion(7);

			// Each field is read in the order Serialize wrote it; if a stream's layout differed, a
			// cast would throw InvalidCastException.
			_LastValueX = (VSingle) deserializer.ReadObject();
			_LastValueY = (VSingle) deserializer.ReadObject();
			_LastPosX = (VSingle) deserializer.ReadObject();
			_LastPosY = (VSingle) deserializer.ReadObject();

			_SizeX = (VSingle)deserializer.ReadObject();
			_ScaleY = (VSingle)deserializer.ReadObject();
			_SizeZ = (VSingle)deserializer.ReadObject();
			
			_Values = (VArray<float>)deserializer.ReadObject();
			_ShowZeros = (VBoolean)deserializer.ReadObject();

			_VisibilityX = (VSingle)deserializer.ReadObject();
			_VisibilityY = (VInt32)deserializer.ReadObject();

			// Layouts before version 7 hold an extra VInt32 here. It must be read to keep the
			// stream aligned, and it is parked as late data so that OnDeserialization can dispose
			// of it.
			if(v < 7) deserializer.AddLateData(this, "_Texture", (VInt32)deserializer.ReadObject());

			_MaxPosX = (VSingle)deserializer.ReadObject();
			_MaxPosY = (VSingle)deserializer.ReadObject();
			_MinPosX = (VSingle)deserializer.ReadObject();
			_MinPosY = (VSingle)deserializer.ReadObject(); 

			_StopFlag = (VSingle)deserializer.ReadObject();

			// Only layouts of version 6 or later contain the marker array; for older ones a fresh
			// parameter with a null value is built instead.
			if (v >= 6)
				_VisibilityXMarker = (VArray<float>)deserializer.ReadObject();
			else
			_VisibilityXMarker = new VArray<float>(BGroup.A, this, null);
			

		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			
			// Disposes of the extra VInt32 that Deserialize parked for pre-version-7 data; for
			// newer data TryGetLateData finds nothing.
			var serial = (sender as IDeserializer);
			var ttmp = default(VInt32);
			if (serial.TryGetLateData(this, "_Texture", out ttmp))
				ttmp.Dispose();
			  
		}

		#endregion


		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
		{
			base.GetGeometryUnchecked(renderer, device, oldGeometry);
			// The geometry is built by RG.GenerateResource from ps, so it reflects the current
			// inputs only after ValidateComponent2 has refreshed ps.
			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, ps, device);
		}


       
	
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
            // Recomputes only when some input in group A changed. The returned groups gain
            // BGroup.a whenever an output parameter's value actually changes.
            if((groups & BGroup.A) != 0)
            {
                //Get visibility in percent
                var visiblityPercent = _VisibilityX.Value;      	//vis in percent

                // Clamping keeps the value passed to the Calculate helpers within 0..100: for
                // example, 130 becomes 100 and -5 becomes 0. The ParameterSet constructor clamps
                // it again on its own.
                if (visiblityPercent < 0)
                    visiblityPercent = 0;
                else if (visiblityPercent > 100)
                    visiblityPercent = 100;

                float[] chartValues = noValues;
                if (_Values.Value != null)
                    chartValues = _Values.Value;


            	var szx = _SizeX.Value;
                var sy = _ScaleY.Value;
                var visib = (ValueVisibility) _VisibilityY.Value;
				
                // The constructor clones chartValues, so the snapshot in ps does not change when
                // the array bound to Values is edited later.
                ps = new ParameterSet(
                    szx,
                    sy,
                    _SizeZ.Value,
                    _ShowZeros.Value,
                    visiblityPercent,
                    visib,
                    _StopFlag.Value,
                    chartValues
                );

                float lastxval;
                float lastyval;
                float lastxpos;
                float lastypos;

                // CalculateLastXY and CalculateMinMaxXY get the same clamped percentage, SizeX,
                // ScaleY and visibility mode as ps, but not ShowZeros or StopFlag.
                CalculateLastXY(chartValues, szx, sy, visiblityPercent, visib, out lastxval, out lastyval, out lastxpos, out lastypos);

                if (_LastValueX.SetValue(lastxval))
                    groups |= BGroup.a;

                if (_LastValueY.SetValue(lastyval))
                    groups |= BGroup.a;

                if (_LastPosX.SetValue(lastxpos))
                    groups |= BGroup.a;

                if (_LastPosY.SetValue(lastypos))
                    groups |= BGroup.a;


                float minxval;
                float minyval;
                float minxpos;
                float minypos;

                // Its four outputs are stored, in order, into MinPosX, MinPosY, MaxPosX and
                // MaxPosY.
                CalculateMinMaxXY(chartValues, szx, sy, visiblityPercent, visib, out minxval, out minyval, out minxpos, out minypos);


                if (_MinPosX.SetValue(minxval))
                    groups |= BGroup.a;

                if (_MinPosY.SetValue(minyval))
                    groups |= BGroup.a;

                if (_MaxPosX.SetValue(minxpos))
                    groups |= BGroup.a;

                if (_MaxPosY.SetValue(minypos))
                    groups |= BGroup.a;

				
				// chartValues is never null here because of the noValues fallback, so the length
				// passed is the sample count, which is 0 when Values is missing.
				var val = CalculateVisibilityXArray(visiblityPercent, chartValues != null ? chartValues.Length : 0);

				if (_VisibilityXMarker.SetValue(val))
					groups |= BGroup.a;

				haveBB = false;
            }

			// Base validation runs last, so it receives the groups already extended with BGroup.a.
			return base.ValidateComponent2(renderer, device, groups);

		}

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}
		public string[] GetSortedCats()
		{
			return SORTED;
		}

		#endregion
		#region ResourceGeneration

		/// <summary>
		/// Holds the chart inputs passed to the generator and, after Update, the derived geometry.
		/// Values holds the outline points and ZeroSections holds one code per span, which
		/// FillIndexBuffer reads as running from Values[i] to Values[i + 1]: 1 positive, -1
		/// negative, 0 drawn zero, 2 gap. NumVerts, NumFaces and NumSections size the buffers.
		/// </summary>
		public struct ParameterSet : IResourcePSName
		{
			public float Width;
			public float ScaleY;
			public float Depth;
			public bool ShowZeroGaps;
			/// <summary>
			/// A 0..1 fraction (the percentage divided by 100). PrepareValues may lower it further
			/// when it finds the stop flag, and FillVertexBuffer uses the lowered value for the
			/// width of the bounding box.
			/// </summary>
			public double VisibilityX;
			public ValueVisibility VisibilityY;
			public Single StopFlag;
		
			/// <summary>
			/// Private clone taken in the constructor. Update works on a further clone, so scaling
			/// never alters this copy and Equals keeps comparing raw samples.
			/// </summary>
			internal float[] ChartValues;
			internal Int32 NumVerts;
			internal Int32 NumFaces;
			internal Int32 NumSections;
			internal Int32[] ZeroSections;
			internal PointF[] Values;

			public override bool Equals(object obj)
			{
				if (!(obj is ParameterSet))
					return false;

				var o = (ParameterSet) obj;

				// Compares every input, including each sample. StopFlag uses Equals so that two
				// NaN stop flags count as equal, which == would not do.
				return o.Width == Width && o.ScaleY == ScaleY && o.Depth == Depth &&
				       o.ShowZeroGaps == ShowZeroGaps && o.VisibilityX == VisibilityX && o.VisibilityY == VisibilityY &&
				       o.StopFlag.Equals(StopFlag) && ValuesEqual(o.ChartValues);
			}

			public override int GetHashCode()
			{
				// Hashes only Width, ScaleY and the truncated visibility fraction, which equal
				// sets share. For example, Width 2, ScaleY 1 and VisibilityX 1 give 201 + 5000 =
				// 5201; any fraction below 1 contributes 0.
				return ((Int32)(Width * 100f + ScaleY) + ((Int32)VisibilityX * 5000));
			}

			//-----Compares the values of the other paramset chart values with this paramsets
			bool ValuesEqual(float[] chValues)
			{
				// Two null arrays are equal and one null array is not. Otherwise the lengths must
				// match and every element must pass the != test; a NaN element never matches.
				if (chValues != null && ChartValues != null)
				{
					Int32 cou = chValues.Length;

					//Don't compare if size diffrence (at least one value added or removed)
					if (cou != ChartValues.Length)
						return false;

					//Compare each value (float) in the arrays
					for (Int32 i = 0; i < cou; i++)
					{
						if (chValues[i] != ChartValues[i])
						{
							return false;
						}
					}
				}
				else if ((chValues == null && ChartValues != null) ||
						 (chValues != null && ChartValues == null))
					return false;

				return true;
			}

			/// <summary>
			/// chartValues must not be null because it is cloned unconditionally;
			/// ValidateComponent2 ensures this through noValues. The derived fields stay empty
			/// until Update runs.
			/// </summary>
			public ParameterSet(float width, float scaleY, float depth, bool showZeros, float visibilityX, ValueVisibility visibilityY,
			                    Single stopFlag, float[] chartValues)
			{
				Width = width;
				ScaleY = scaleY;
				Depth = depth;
				ShowZeroGaps = showZeros;

				if (visibilityX < 0)
					visibilityX = 0;
				else if (visibilityX > 100)
					visibilityX = 100;

				VisibilityX = visibilityX / 100;

				VisibilityY = visibilityY;
				StopFlag = stopFlag;
				
				ChartValues = (float[])chartValues.Clone();
				NumVerts = 0;
				NumFaces = 0;
				NumSections = 0;
				Values = null;
				ZeroSections = null;
			}

			/// <summary>
			/// Fills the derived fields. Geometry is computed only for a positive Width, a positive
			/// visibility and at least one sample. A failure inside is logged and leaves NumVerts
			/// and NumFaces as they were.
			/// </summary>
			internal void Update()
			{
				Int32 nVerts = 0;
				Int32 nFaces = 0;
				Int32 valueCount = 0;
				bool recalculateLast = false;

				if ((Width > 0) && (VisibilityX > 0) && (ChartValues != null) && (ChartValues.Length != 0))
				{
					try
					{
						var values = (float[])ChartValues.Clone();

						// PrepareValues works on a copy and may lower VisibilityX in place through
						// ref, so the stop-flag cut also reaches CalculatePoints and the bounding
						// box.
						values = PrepareValues(values, ref VisibilityX, StopFlag, ScaleY, out valueCount,out recalculateLast);
						Values = CalculatePoints(values, valueCount, recalculateLast, (float)VisibilityX, VisibilityY, (Depth == 0) ? false : true,
												 Width, ShowZeroGaps, out nVerts, out nFaces, out ZeroSections);

						if (ZeroSections != null)
							NumSections = ZeroSections.Length;

						// The counts are set only when points were produced. CalculatePoints
						// returns null for fewer than two visible samples with no partial segment,
						// and GenerateResource then builds no buffers.
						if (Values != null && Values.Length != 0)
						{
							NumVerts = nVerts;
							NumFaces = nFaces;
						}
					}
					catch (Exception ex)
					{
						VLog.Error(SR.Charts_Module, SR.E20234, ex, VPopup.Never);
					}
				}

				// Indices are written as ushort, so 65535 or more vertices or faces cannot be
				// addressed. The throw is outside the try, so it leaves Update, and
				// GenerateResource too, which calls Update before its own try.
				if (NumFaces >= 65535 || NumVerts >= 65535)
				{
					throw new System.ArgumentException(SR.E20235);
				}
			}

			/// <summary>
			/// Applies the stop flag and the visibility to decide how many leading samples to draw,
			/// then scales them. A stop value at index 3 of 5 samples gives (3 - 1) / 4 = 0.5,
			/// which is kept only if it is lower than the given fraction. A stop at index 0 gives a
			/// negative fraction and therefore no samples.
			/// </summary>
			static float[] PrepareValues(float[] values, ref double visibilityX, Single stopValue, float scaleY,
								  out Int32 valueCount, out bool recalculateLast)
			{

				recalculateLast = false;
				Int32 valuesCount = values.Length;

				//-----Update visibility; stopvalue scaling-----

				//Calculates new visibility if stopValue is found
				double stopIndex = -1;
				for (Int32 i = 0; i < valuesCount; i++)
				{
					if (values[i].Equals(stopValue))
					{
						stopIndex = i;
						break;
					}
				}

				if (stopIndex != -1)
				{
					//Calculate new visibility => that of the ONE BEFORE the stop index
					var newVis = ((stopIndex - 1) / ((valuesCount - 1)* 1.0));

					//if smaller than the visibility user has specified then change
					if (newVis < visibilityX)
						visibilityX = newVis;
				}

				//Set value count to correct amount of values shown
				if (visibilityX == 1)
					valueCount = values.Length;
				else if (visibilityX > 0)
				{
					// Number of whole samples within the visible fraction, floor(f * (n - 1)) + 1.
					// With f = 0.6 and n = 5 this is floor(2.4) + 1 = 3, and the leftover 0.4 of a
					// spacing sets recalculateLast so that a partial segment toward the fourth
					// sample is drawn. With f = 0.5 it is exactly 3, with no partial segment.
					valueCount = (Int32)(visibilityX * (values.Length - 1)) + 1;
					//Update if visibility is from point to point rather than from point to before point
					if ((valueCount - 1) < (visibilityX * (values.Length - 1)))
						recalculateLast = true;
				}
				else
					valueCount = 0;

				//Scaling
				if (scaleY != 1)
				{
					// The sample just past the visible ones is scaled too, when it exists, because
					// the partial last segment interpolates toward it.
					var ind = valueCount;
					if(ind < values.Length) ind++;

					for (Int32 i = 0; i < ind; i++)
						values[i] *= scaleY;
				}

				return values;
			}

			/// <summary>
			/// Walks adjacent sample pairs and emits the outline points, one ZeroSections code per
			/// span, and the vertex and face counts that the fill methods rely on. A point with a
			/// nonzero Y counts two vertices (the point and its foot on the axis), a zero-Y point
			/// counts one, and each triangle counts one face. In the loops, value is sample i,
			/// valueBefore is sample i + 1 and valueNext is the previous sample.
			/// </summary>
			static PointF[] CalculatePoints(float[] values, Int32 valueCount, bool recalculateLast, float visibilityX, ValueVisibility visibilityY, bool extruded,
											float sizeX, bool showZeros, out Int32 verts, out Int32 faces , out Int32[] zeroSections)
			{
				verts = faces =0 ;
				zeroSections = null;
				var cou = valueCount - 1;
				var tempValues = new System.Collections.Generic.List<PointF>(valueCount);
				var tempyZeroSections = new System.Collections.Generic.List<int>(valueCount);

				//Returns if no faces or only one value
				if ((cou < 1) && !recalculateLast)
					return null;

				//Make values from the floats
				var xDiff = sizeX / (values.Length - 1);
				float xOffs = 0;

	
				float value, valueBefore;
				float valueNext;
				float xPos;


				//Calculate both pos and neg values simultaneously
				if (visibilityY == ValueVisibility.All)
				{
					valueNext = 0;
					for (Int32 i = 0; i < cou; i++)
					{
						value = values[i];
						valueBefore = values[i + 1];

						#region All
						//a line edge with this point as midpoint
						if (value != 0)
						{
							tempValues.Add(new PointF(xOffs, value));
							// A nonzero point opens a quad down to the axis. The second triangle
							// is counted only when the next sample has the same sign; otherwise
							// the axis crossing added below closes the span.
							tempyZeroSections.Add(Math.Sign(value));
							verts += 2;
							faces++;
							if (Math.Sign(value) == Math.Sign(valueBefore))
								faces++;
						}
						else if (valueBefore != 0)
						{
							// A zero followed by a nonzero sample takes that sample's sign as its
							// code, so FillIndexBuffer treats the span as drawn rather than as a
							// gap.
							tempValues.Add(new PointF(xOffs, value));
							tempyZeroSections.Add(Math.Sign(valueBefore));
							verts++;
							faces++;
						}
						else
						{
							if (showZeros)
							{
								tempValues.Add(new PointF(xOffs, value));
								tempyZeroSections.Add(0);
								verts++;
							}
							else
							{
								//No zero gap has been created
								if (valueNext != 0)
								{
									tempValues.Add(new PointF(xOffs, value));
									tempyZeroSections.Add(2);
									verts ++;

								}
								else
								{
									if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
										tempyZeroSections.Add(2);
								}
							}
						}

						//line intersects on x axis
						if (XAxisIntersection(value, valueBefore, xDiff, xOffs, false, out xPos))
						{
							tempValues.Add(new PointF(xPos, 0));
							tempyZeroSections.Add(Math.Sign(valueBefore));
							verts++;
							faces++;
						}

						#endregion All

						valueNext = value;
						xOffs += xDiff;
					}

					//last value of values
					if (values[cou] != 0)
					{
						tempValues.Add(new PointF(xOffs, values[cou]));
						verts += 2;
					}
					else
					{
						if (valueNext != 0 || showZeros)
						{
							tempValues.Add(new PointF(xOffs, values[cou]));
							verts++;
						}
					}

				}
				//Positive values
				else if (visibilityY == ValueVisibility.Positive)
				{
					// valueNext starts at -1 so that a leading zero is not mistaken for the end of
					// a positive run. Negative samples produce no points, only gap codes.
					if (cou > 0)
						valueNext = -1;
					else
						valueNext = 0;

					for (Int32 i = 0; i < cou; i++)
					{
						value = values[i];
						valueBefore = values[i + 1];

						#region Positive
						//a line edge with this point as midpoint
						if (value > 0)
						{
							tempValues.Add(new PointF(xOffs, value));
							tempyZeroSections.Add(1);
							verts += 2;
							faces++;
							if (Math.Sign(value) == Math.Sign(valueBefore))
								faces++;
						}
						else if (value == 0)
						{
							// A zero is kept when it touches a positive neighbour. Its code is 1
							// if the next sample is positive, 0 if it starts a shown zero run, and
							// otherwise a gap, unless a gap already ends the list.
							if (valueNext > 0 || valueBefore > 0)
							{
								tempValues.Add(new PointF(xOffs, value));
								verts++;
								if (valueBefore > 0)
								{
									tempyZeroSections.Add(1);
									faces++;
								}
								else if (showZeros && valueBefore == 0)
								{
									tempyZeroSections.Add(0);
								}
								else if (valueBefore <= 0 && tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								{
									tempyZeroSections.Add(2);
								}
							}
							else
							{
								//No zero gap has been created
								if (showZeros)
								{
									if (valueBefore == 0)
									{
										tempValues.Add(new PointF(xOffs, value));
										tempyZeroSections.Add(0);
										verts++;
									}
									else if (valueNext == 0)
									{
										tempValues.Add(new PointF(xOffs, value));
										verts++;
									}
								}
								else
								{
									if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
										tempyZeroSections.Add(2);
								}
							}
						}
							//Remove this value if previous or next is not > 0
						else
						{
							if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								tempyZeroSections.Add(2);
						}

						//line intersects on x axis
						if (XAxisIntersection(value, valueBefore, xDiff, xOffs, false, out xPos))
						{
							// The crossing point is always added, but it opens a drawn span only
							// when it leads into positive samples; otherwise the gap code added at
							// the following negative sample closes it.
							tempValues.Add(new PointF(xPos, 0));
							verts++;
							if (valueBefore > 0)
							{
								tempyZeroSections.Add(1);
								faces++;
							}
						}

						#endregion Positive

						valueNext = value;

						xOffs += xDiff;
					}

					value = values[cou];

					//last value of values
					if (value > 0)
					{
						tempValues.Add(new PointF(xOffs, value));
						verts += 2;
					}
					else if (value == 0)
					{
						if (valueNext > 0 || (valueNext == 0 & showZeros))
						{
							tempValues.Add(new PointF(xOffs, value));
							verts ++;
						}

					}
				}
				//Negative values
				else
				{
					// Mirrors the positive branch with the signs swapped: valueNext starts at 1,
					// only negative samples are drawn, and drawn spans are coded -1.
					if (cou > 0)
						valueNext = 1;
					else
						valueNext = 0;

					for (Int32 i = 0; i < cou; i++)
					{
						value = values[i];
						valueBefore = values[i + 1];

						#region Negative
						//a line edge with this point as midpoint
						if (value < 0)
						{
							tempValues.Add(new PointF(xOffs, value));
							tempyZeroSections.Add(-1);
							verts += 2;
							faces++;
							if (Math.Sign(value) == Math.Sign(valueBefore))
								faces++;
						}
						else if (value == 0)
						{
							if (valueNext < 0 || valueBefore < 0)
							{
								tempValues.Add(new PointF(xOffs, value));
								verts++;
								if (valueBefore < 0)
								{
									tempyZeroSections.Add(-1);
									faces++;
								}
								else if (showZeros && valueBefore == 0)
								{
									tempyZeroSections.Add(0);
								}
								else if (valueBefore >= 0 && tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								{
									tempyZeroSections.Add(2);
								}
							}
							else
							{
								//No zero gap has been created
								if (showZeros)
								{
									if (valueBefore == 0)
									{
										tempValues.Add(new PointF(xOffs, value));
										tempyZeroSections.Add(0);
										verts++;
									}
									else if (valueNext == 0)
									{
										tempValues.Add(new PointF(xOffs, value));
										verts++;
									}
								}
								else
								{
									if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
										tempyZeroSections.Add(2);
								}
							}
						}
							//Remove this value if previous or next is not < 0
						else
						{
							if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								tempyZeroSections.Add(2);
						}

						//line intersects on x axis
						if (XAxisIntersection(value, valueBefore, xDiff, xOffs, false, out xPos))
						{
							tempValues.Add(new PointF(xPos, 0));
							verts++;
							if (valueBefore < 0)
							{
								tempyZeroSections.Add(-1);
								faces++;
							}
						}

						#endregion Negative

						valueNext = value;

						xOffs += xDiff;
					}

					value = values[cou];

					//last value of values
					if (value < 0)
					{
						tempValues.Add(new PointF(xOffs, value));
						verts += 2;
					}
					else if (value == 0)
					{
						if (valueNext < 0 || (valueNext == 0 & showZeros))
						{
							tempValues.Add(new PointF(xOffs, value));
							verts++;
						}
					}
				}

				//Fix missing gap in chart partial line if spans on more or less than one datapoint
				if (recalculateLast && (values.Length != valueCount))
				{

					// value is the last whole sample, valueNext the first hidden one, and
					// valueBefore the sample before value, or 0 when there is none.
					value = values[valueCount - 1];
					valueNext = values[valueCount];

					valueBefore = 0;
					if ((valueCount - 2) >= 0)
						valueBefore = values[valueCount - 2];


					float xMax = visibilityX * sizeX;
					//Value of y at new maximum x
					var yValue = ((((valueNext - value) / xDiff) * (xMax - xOffs)) + value);

					//Draw point of the x axis if none exists and meet the zero criteria
					if ((value == 0) && !showZeros && (valueBefore == 0))
					{
						if ((visibilityY == ValueVisibility.All && yValue != 0)
							|| (visibilityY == ValueVisibility.Positive && yValue > 0)
							|| (visibilityY == ValueVisibility.Negative && yValue < 0))
						{
							tempValues.Add(new PointF(xOffs, 0));	
							verts++;

						}

					}

			
					//Line intersects on x axis at interval between the two last points
					float yPos=-1;

					var intersects = XAxisIntersection(value, valueNext, xDiff, xOffs, false, out yPos);
					//line intersects on x axis inside the area
					if (intersects && yPos <= xMax)
					{
						tempValues.Add(new PointF(yPos, 0));

						if (visibilityY == ValueVisibility.All)
						{
							tempyZeroSections.Add(Math.Sign(value));
							verts++;
							faces++;
						}
						else if (visibilityY == ValueVisibility.Positive)
						{
							if (value > 0)
							{
								tempyZeroSections.Add(1);
								faces++;
							}
							else if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								tempyZeroSections.Add(2);
							verts++;
						}
						else
						{
							if (value < 0)
							{
								tempyZeroSections.Add(-1);
								faces++;
							}
							else if (tempyZeroSections.Count > 0 && tempyZeroSections[(tempyZeroSections.Count - 1)] != 2)
								tempyZeroSections.Add(2);
							verts++;
						}
					}
					//Line exactly on max x position
					if (!intersects || yPos!=xMax)
					{
						if (visibilityY == ValueVisibility.All)
						{
							//if gap
							if (value != 0 || valueNext != 0)
							{
								tempValues.Add(new PointF(xMax, yValue));
								tempyZeroSections.Add(Math.Sign(yValue));
								verts += 2;
								faces++; //only one quad as this is last at point
								// The second triangle, back to the axis, is counted only when
								// there is no crossing or the crossing lies beyond xMax.
								if (!intersects || xMax < yPos)
									faces++;
							}
							else
							{
								//draw 0 if no gap
								if (showZeros)
								{
									tempValues.Add(new PointF(xMax, 0));
									tempyZeroSections.Add(0);
									verts++;
								}
							}
						}
						else if (visibilityY == ValueVisibility.Positive)
						{
							//Recalc positive y
							if (yValue > 0 || (showZeros && yValue == 0))
							{
								//Draw zeropoint if lines runs from neg to pos
								if (value != 0 || valueNext != 0)
								{
									//Draw point in original position if neg-pos line
									if (value == 0 && valueBefore < 0)
									{
										tempValues.Add(new PointF(xOffs, 0));
										verts++;
									}
									tempValues.Add(new PointF(xMax, yValue));
									//a line from this point
									tempyZeroSections.Add(Math.Sign(1));
									faces++;//only one quad as this is last at point
									if (!intersects || xMax < yPos)
										faces++;
									verts += 2;
								}
								else if (showZeros)
								{
									if (valueBefore < 0)
									{
										tempValues.Add(new PointF(xOffs, 0));
										verts++;
									}
									tempValues.Add(new PointF(xMax, 0));
									tempyZeroSections.Add(0);
									verts++;
								}

							}
						}
						else
						{
							if (visibilityY == ValueVisibility.Negative)
							{
								//Recalc negative y
								if (yValue < 0 || (showZeros && yValue == 0))
								{
									//Draw zeropoint if lines runs from pos to neg
									if (value != 0 || valueNext != 0)
									{
										//Draw point in original position if pos-neg line
										if (value == 0 && valueBefore > 0)
										{
											tempValues.Add(new PointF(xOffs, 0));
											verts++;
										}
										tempValues.Add(new PointF(xMax, yValue));
										//a line from this point
										tempyZeroSections.Add(Math.Sign(-1));
										faces++;//only one quad as this is last at point
										if (!intersects || xMax < yPos)
											faces++;
										verts += 2;
									}
									else if (showZeros)
									{
										if (valueBefore > 0)
										{
											tempValues.Add(new PointF(xOffs, 0));
											verts++;
										}
										tempValues.Add(new PointF(xMax, 0));
										tempyZeroSections.Add(0);
										verts++;
									}
								}
							}
						}
					}
				}

			
				#region Remove empty end zero sections

				if ((tempValues.Count > 0) && (tempyZeroSections.Count > 0))
				{
					// A trailing gap code would describe a span with no following point, so it is
					// dropped. Removing one is enough, because 2s are never appended twice in a
					// row.
					int jibaa = tempyZeroSections.Count - 1;

					if (tempyZeroSections[jibaa] == 2)
						tempyZeroSections.RemoveAt(tempyZeroSections.Count - 1);
				}
				#endregion Remove empty end zero sections

				zeroSections = tempyZeroSections.ToArray();
			  
				// From here on cou counts emitted points, not samples.
				cou = tempValues.Count;


				#region Extruding
				//0 < x < lenghtX, 0 >= y <= visY
				if (extruded && cou > 0)
				{
					faces = faces * 2;	
					verts = verts * 2;

					
					Int32 f1 = 0; 
					var f2 = 1;
					Int32 ff = 0;
					bool Negative = false;
					bool Success = false;


					//-----Decide (Y) which rendering mode to use depending on the data-----
					//For the front border

					#region Front border gap determination

					//All values on x axis
					if (tempValues[f1].Y > 0)
						ff += 2;
					else if (tempValues[f1].Y < 0)
					{
						ff += 4;
						while (f1 < cou && tempValues[f1].Y != 0)
							f1++;

						f2 = f1 + 1;
					}

					#endregion Beak determination

					//Addes the needed faces depending on what other values already added faces exist
					#region f2 < valueCount

					while ((f1 < cou) && (f2< cou))
					{

						#region ShowZeroGaps == false

						// Consecutive zero points are skipped. From a zero, f2 scans ahead to a
						// positive point or to a zero after negatives, and running off the end
						// after negatives also counts a quad. A positive f1 always counts one quad
						// for its edge.
						if (!showZeros)
						{
							if ((tempValues[f1].Y == 0) && (tempValues[f2].Y == 0))
							{
								f1 = f2;
								f2++;

							}
							else
							{

								Success = false;

								if (tempValues[f1].Y == 0)
								{
									Negative = false;
									while (!Success && f2 < cou)
									{
										if (tempValues[f2].Y > 0)
										{
											Success = true;
										}
										else if (tempValues[f2].Y < 0)
										{
											Negative = true;
										}
										else if (tempValues[f2].Y == 0 & Negative)
										{
											Success = true;
										}

										if (!Success)
											f2++;
									}

									if ((Negative && f2 == cou))
										Success = true;

									if (Success)
										ff += 2;

									f1 = f2;
									f2++;
								}
								else if (tempValues[f1].Y > 0)
								{
									f1++;
									f2++;

									ff += 2;
								}

							}

						}

						#endregion ShowZeroGaps == false

						#region ShowZeroGaps == true

						else
						{
							// A negative run is skipped to its next zero, or to the end, and
							// counts one quad. A zero-to-zero edge counts one only if its code is
							// 0; any other edge counts one.
							Success = false;

							if (tempValues[f2].Y < 0)
							{
								while (!Success && f2 < cou)
								{

									if (tempValues[f2].Y == 0)
									{
										Success = true;
									}
									else
										f2++;
								}

								if (f2 == cou)
									Success = true;

								f1 = f2;
								f2++;
							}
							else
							{
								if ((tempValues[f1].Y == 0) && (tempValues[f2].Y == 0))
								{
									if (tempyZeroSections[f1] == 0)
										Success = true;

									f1++;
									f2++;


								}
								else
								{
									ff += 2;
									f1++;
									f2++;
								}

							}


							if (Success)
							{
								ff += 2;

							}
						}

						#endregion ShowZeroGaps == true



					}

					#endregion f2 < valueCount

					//Lastly for the back border
					#region Back border gap determination

					f1 = cou-1;
					// Mirrors the start: a positive last point needs two quads (the cap and the
					// axis run back to the last zero point), and a negative one needs only the
					// cap. In the positive case f1 moves back to that zero point.
					f2 = cou-2;

					if (tempValues[cou - 1].Y > 0)
					{
						ff += 4;

						while (f1 >= 0 && tempValues[f1].Y != 0)
							f1--;

						f2 = f1 - 1;

					}
					else if (tempValues[cou - 1].Y < 0)
					{
						ff += 2;
					}


					#endregion Beak determination

					//Addes the needed faces depending on what other values exist
					#region f2 > 0


					while ((f1 >= 0) && (f2 >= 0))
					{

						#region ShowZeroGaps == false

						if (!showZeros)
						{
							if ((tempValues[f1].Y == 0) && (tempValues[f2].Y == 0))
							{
								f1 = f2;
								f2--;

							}
							else
							{

								Success = false;

								if (tempValues[f1].Y == 0)
								{
									Negative = false;
									while (!Success && f2 >= 0)
									{
										if (tempValues[f2].Y < 0)
										{
											Success = true;
										}
										else if (tempValues[f2].Y > 0)
										{
											Negative = true;
										}
										else if (tempValues[f2].Y == 0 & Negative)
										{
											Success = true;
										}

										if (!Success)
											f2--;
									}

									if ((Negative && f2 < 0))
										Success = true;

									if (Success)
										ff += 2;

									f1 = f2;
									f2--;
								}
								else if (tempValues[f1].Y < 0)
								{
									f1--;
									f2--;

									ff += 2;
								}

							}

						}

						#endregion ShowZeroGaps == false

						#region ShowZeroGaps == true

						else
						{
							Success = false;

							if (tempValues[f2].Y > 0)
							{
								while (!Success && f2 >= 0)
								{

									if (tempValues[f2].Y == 0)
									{
										Success = true;
									}
									else
										f2--;
								}

								if (f2 < 0)
									Success = true;

								f1 = f2;
								f2--;
							}
							else
							{
								if ((tempValues[f1].Y == 0) && (tempValues[f2].Y == 0))
								{
									if (tempyZeroSections[f1 - 1] == 0)
										Success = true;

									f1--;
									f2--;


								}
								else
								{
									ff += 2;
									f1--;
									f2--;
								}

							}


							if (Success)
							{
								ff += 2;

							}
						}

						#endregion ShowZeroGaps == true



					}

					#endregion Back border gap determination

					//-----

					//-----Increase face and vert count to account for rest of points-----
					faces += ff;
					// ff counts triangles, two per quad, and each quad has four vertices, so the
					// vertex count grows by ff * 2.
					verts += ff*2;

					//---------------------------
				}
				#endregion Extruding

				return tempValues.ToArray();
			}

			/// <summary>
			/// Finds where the segment from (xOffs, valueY1) to (xOffs + xDiff, valueY2) meets y =
			/// 0, at x = xOffs - y1 * xDiff / (y2 - y1). Without considerZeros a zero endpoint
			/// never counts as a crossing. With it, a zero start reports xOffs and a zero end
			/// reports none. intersect is -1 whenever false is returned.
			/// </summary>
			private static bool XAxisIntersection(float valueY1, float valueY2, float xDiff, float xOffs, bool considerZeros, out
				float intersect)
			{
				intersect = -1;

				if (considerZeros)
				{
					if (valueY1 == 0 && valueY2 != 0)
					{
						intersect = xOffs;
						return true;
					}
					else if (valueY1 != 0 && valueY2 == 0)
					{
						return false;
					}

					//value signs are different
					if (Math.Sign(valueY1) == Math.Sign(valueY2))
						return false;

					//Line intersects x axis
					intersect = xOffs - valueY1 * xDiff / (valueY2 - valueY1);
					return true;
				}
				//zeros will be hidden so don't take them into account in any way
				else
				{
					//value signs are different
					if (Math.Sign(valueY1) == Math.Sign(valueY2))
						return false;

					//hidden zeros -> don't considder values as zero
					if (valueY1 == 0 || valueY2 == 0)
						return false;

					//Line intersects x axis
					intersect = xOffs - valueY1 * xDiff / (valueY2 - valueY1);
					return true;
				}
			}

			public override string ToString()
			{
				// Diagnostic text listing the inputs, the counts and each section code and point.
				return String.Format("PS Chart: Size {0}x{1}x{2} ShowZeroGaps {3} Visibility {4}x{5} StopFlag {6} NumVerts {7} NumFaces {8} NumSections {9}\\n ZeroSections {10} Values {11}",
									 Width, ScaleY, Depth, ShowZeroGaps, VisibilityX, VisibilityY, StopFlag, NumVerts, NumFaces, NumSections,
									 ZeroSectionsToString(), ValuesToString());
			}

			string ZeroSectionsToString()
			{
				string result = "";
				if (ZeroSections != null)
				{
					Int32 count = ZeroSections.Length;

					for (Int32 i = 0; i < count; i++)
					{
						result += " " + ZeroSections[i].ToString();
					}
				}

				return result;
			}

			string ValuesToString()
			{
				string result = "";
				if (Values != null)
				{
					Int32 count = Values.Length;

					for (Int32 i = 0; i < count; i++)
					{
						result += " " + Values[i].ToString();
					}
				}

				return result;
			}

			public string GetResourcePSName()
			{
				// Only the three dimensions appear in the name, so sets that differ in samples or
				// visibility get the same name.
				return string.Format("Area Chart {0} x {1} x {2}", Width, ScaleY, Depth);
			}
		}

		/// <summary>
		/// Stateless generator shared through SINGLETON; the private constructor keeps it the only
		/// instance.
		/// </summary>
		public class RG : IResourceGenerator
		{
			RG()
			{
			}

			public static readonly RG SINGLETON = new RG();

			/// <summary>
			/// Unboxes the snapshot into a local copy and runs Update on it, so derived data never
			/// flows back into the component's ps. A VResMesh passed as reuse is refilled;
			/// otherwise a new mesh is made. Exceptions from Update propagate, but errors while
			/// filling are logged and the mesh is still returned.
			/// </summary>
			unsafe public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet,
													 VDevice device)
			{
				var chrt = (ParameterSet)parameterSet;
				chrt.Update();
				var bbc1 = Vector3Ex.Empty;
				var bbc2 = Vector3Ex.Empty;

				var gm = (reuse is VResMesh) ? (reuse as VResMesh) : new VResMesh(manager, device);

				try
				{
					GeometryHandle h = gm.GetGeo();

					// With no vertices or faces the loader is skipped, and SetGeo receives the
					// empty bounds from Vector3Ex.Empty.
					if (chrt.NumVerts > 0 && chrt.NumFaces > 0)
					{

						var format = VertexFormat.PNBT;

						GeometryPara gp;
						gp = new GeometryPara();
						gp.UpdatePattern = BufferUpdatePattern.Static;
						gp.Flags = Zalrafen.Kernel.Engine.GeometryParaFlags.Position | Zalrafen.Kernel.Engine.GeometryParaFlags.Normal | Zalrafen.Kernel.Engine.GeometryParaFlags.Tangent | Zalrafen.Kernel.Engine.GeometryParaFlags.TexCoordSet0;
						gp.Topology = Topology.Trianglelist;
						gp.VertexFormat = format;
						// Int16 indices match the ushort values that FillIndexBuffer writes and
						// the 65535 limit checked in Update.
						gp.IndexFormat = IndexFormat.Int16;
						gp.VertexCount = chrt.NumVerts;
						// This is only the capacity; the subset and EndLoad use the number of
						// indices FillIndexBuffer actually returns.
						gp.IndexCount = chrt.NumFaces * 3;
						gp.SubsetCount = 1;
						VertexPNBT* verts;
						ushort* indices;
						GeometrySubset* subsets;
						int indexFillBufferRes = -1;

						// BeginLoad hands back raw pointers into the buffers, so every write
						// through them must stay within VertexCount and IndexCount.
						h.BeginLoad(ref gp, (void**)&verts, (void**)&indices, &subsets);
						try
						{
							FillVertexBuffer(verts, chrt, out bbc1, out bbc2);
							indexFillBufferRes = FillIndexBuffer(indices, chrt);

							subsets[0].IndexFirst = 0;
							subsets[0].IndexCount = indexFillBufferRes;
							subsets[0].VertexFirst = 0;
							subsets[0].VertexCount = gp.VertexCount;
						}
						catch
						{
							h.CancelLoad();
						}
						h.EndLoad(-1, indexFillBufferRes, -1);
					}

					gm.SetGeo(h, bbc1, bbc2, false);
				}
				catch
				{
					VLog.Error(SR.Charts_Module, SR.E20236, VPopup.Never);
				}

				return gm;
			}

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}

			public Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResGeometryToken; }
			}


			/// <summary>
			/// Writes vertices in a fixed order: the front points (each point, plus its foot on the
			/// axis when Y is not 0); then, for a nonzero depth, the same again at z = Depth; then
			/// the side-wall quads of four vertices each. FillIndexBuffer depends on this order.
			/// Texture coordinates map X / Width to U and -Y / ScaleY to V.
			/// </summary>
			unsafe static private void FillVertexBuffer(VertexPNBT* verts, ParameterSet paramSet, out Vector3 bbc1, out Vector3 bbc2)
			{
				// Both limits start at 0, so the bounding box always includes the axis, even for
				// an all-positive or all-negative chart.
				float minY = 0;
				float maxY = 0;

				var pcount = 0;

				var cou = paramSet.Values.Length;
				PointF pointBefore = new PointF();
				PointF pointNext = new PointF();

				#region Front surface

				//Generate the chart
				for (Int32 i = 0; i < cou; i++)
				{
					pointBefore = paramSet.Values[i];

					//For min max
					if (pointBefore.Y < minY)
						minY = pointBefore.Y;
					else if (pointBefore.Y > maxY)
						maxY = pointBefore.Y;

					//Set line points
					verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, 0, 0, -1, pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0,0,0,1);

					//Set the end points
					if (pointBefore.Y != 0)
					{
						verts[pcount++].Set(pointBefore.X, 0, 0, 0, 0, -1, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
					}
				}

				#endregion Front surface

				if (paramSet.Depth != 0)
				{
					#region Back surface

					float Z = paramSet.Depth;

					//Generate the chart
					for (Int32 i = 0; i < cou; i++)
					{
						pointBefore = paramSet.Values[i];

						//Set line points	 (from the bottom)
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, Z, 0, 0, 1, pointBefore.X / paramSet.Width,
											-pointBefore.Y / paramSet.ScaleY, 0,0,0,1);

						//Set the end points
						if (pointBefore.Y != 0)
						{
							verts[pcount++].Set(pointBefore.X, 0, Z, 0, 0, 1, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
						}

					} //END generate chart

					#endregion Back surface

					#region Front Borders


					//-----Decide (Y) which rendering mode to use depending on the data-----
					//For the front border
					Int32 f1 = 0;
					var f2 = 1;
					bool Zeros = false;
					bool Success = false;

					//All values on x axis
					if (paramSet.Values[0].Y > 0)
					{

						pointBefore = paramSet.Values[0];

						verts[pcount++].Set(pointBefore.X, 0, 0, -1, 0, 0, 0,0,0,0,0,1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth, -1, 0, 0, 0,0,0,0,0,1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, -1, 0, 0, 0,-pointBefore.Y / paramSet.ScaleY,0,0,0,1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, -1, 0, 0, 0, -pointBefore.Y / paramSet.ScaleY,0,0,0,1);

					}
					else if (paramSet.Values[0].Y < 0)
					{
						//Set f1 to the last known beak point
						while (f1 < cou && paramSet.Values[f1].Y!=0)
							f1++;

						f2 = f1 + 1;
						//Assume the entire thing is one surface

						if(f1 < cou)
						{
							pointBefore.X = paramSet.Values[0].X;
							pointNext = paramSet.Values[f1];
						}
						else
						{
							pointBefore.X = paramSet.Values[0].X;
							pointNext= paramSet.Values[cou-1];
							
						}

						verts[pcount++].Set(pointBefore.X, 0, 0, 0, 1, 0, 0, 0,0,0,0,1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth,0, 1, 0, 0, 0,0,0,0,1);
						verts[pcount++].Set(pointNext.X, 0, 0,0, 1, 0, pointNext.X / paramSet.Width, 0,0,0,0,1);
						verts[pcount++].Set(pointNext.X, 0, paramSet.Depth,0, 1, 0, pointNext.X / paramSet.Width, 0,0,0,0,1);


					}

					//Assume rest of the values are surfaces
					#region f2 < valueCount

					//Loop though all values forming surfaces from them
					while(f1 < cou && f2 < cou)
					{

						#region ShowZeroGaps == false

						// Each accepted edge from point f1 to point f2 becomes a wall quad from z
						// = 0 to z = Depth. The acceptance rules are the ones counted in
						// CalculatePoints.
						if (!paramSet.ShowZeroGaps)
						{
							if ((paramSet.Values[f1].Y == 0) && (paramSet.Values[f2].Y == 0))
							{
								//Don't create any surfaces - no points to connect
								f1 = f2;
								f2++;

							}
							else
							{

								Success = false;
								//Decide wether to go through the one after zero or decide it at the special position
								if (paramSet.Values[f1].Y == 0)
								{
									Zeros = false;
									while (!Success && f2 < cou)
									{
										//Add surface
										if (paramSet.Values[f2].Y > 0)
										{
											Success = true;
										}
										else if (paramSet.Values[f2].Y < 0)
										{
											Zeros = true;
										}
										else if (paramSet.Values[f2].Y == 0 & Zeros)
										{
											Success = true;
										}

										if (!Success)
											f2++;
									}

									if (Zeros && f2 == cou)
										Success = true;
								}
								else if (paramSet.Values[f1].Y > 0)
								{
									Success = true;
								}

								if (Success)
								{
									//Create the points						 
									pointBefore = paramSet.Values[f1];
									// When the scan ran off the end, the edge is closed down to
									// the axis below the last point.
									if (f2 < cou)
										pointNext = paramSet.Values[f2];
									else
									{
										//add emtpy point to create a line for surface
										pointNext.X = paramSet.Values[cou-1].X;
										pointNext.Y = 0;
									}

									#region normal calculation
									// The normal is the 2D edge direction turned a quarter to the
									// left, (-dy, dx), normalized. An edge from (0, 1) to (1, 0)
									// gives (1, 1) divided by the square root of 2, about (0.707,
									// 0.707); a flat edge gets (0, 1).
									Vector3 normal;
									if (pointBefore.Y == pointNext.Y)
									{
										normal.X = 0;
										normal.Y = 1;
									}
									else
									{
										normal.X = -(pointNext.Y - pointBefore.Y);
										normal.Y = pointNext.X - pointBefore.X;

										var length = (float)Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
										normal.X /= length;
										normal.Y /= length;
									}

									#endregion normal calculation

									verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, normal.X, normal.Y, 0, pointBefore.X / paramSet.Width,
														-pointBefore.Y / paramSet.ScaleY, 0,0,0,1);
									verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, normal.X, normal.Y, 0,
														pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);

									verts[pcount++].Set(pointNext.X, pointNext.Y, 0, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
														-pointNext.Y / paramSet.ScaleY, 0,0,0,1);
									verts[pcount++].Set(pointNext.X, pointNext.Y, paramSet.Depth, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
														-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);

								}

								//Next
								f1 = f2;
								f2++;
								Zeros = false;
							}
							//End ShowZeroGaps == false
						}

						#endregion ShowZeroGaps == false

						#region ShowZeroGaps == true

						else
						{
							//Decide wether to go through the one after zero or decide it at the special position
							Success = false;

							if (paramSet.Values[f2].Y < 0)
							{
								while (!Success && f2 < cou)
								{
									//Add surface
									if (paramSet.Values[f2].Y == 0)
									{
										Success = true;
									}
									else
										f2++;
								}

								if (f2 == cou)
									Success = true;
							}
							else
							{
								if ((paramSet.Values[f1].Y == 0) && (paramSet.Values[f2].Y == 0))
								{
									// With zeros shown, a zero-to-zero edge gets a wall only if
									// its span is coded 0.
									if (paramSet.ZeroSections[f1] == 0)
										Success = true;
								}
								else
								{
									Success = true;
								}

							}


							if (Success)
							{
								//Create the points						 
								pointBefore = paramSet.Values[f1];
								if (f2 < cou)
									pointNext = paramSet.Values[f2];
								else
								{
									//add emtpy point to create a line for surface
									pointNext.X = paramSet.Values[cou - 1].X;
									pointNext.Y = 0;
								}

								#region normal calculation
								Vector3 normal;
								if (pointBefore.Y == pointNext.Y)
								{
									normal.X = 0;		
									normal.Y = 1;
								}
								else
								{
									normal.X = -(pointNext.Y - pointBefore.Y);
									normal.Y = pointNext.X - pointBefore.X;

									var length = (float)Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
									normal.X /= length;
									normal.Y /= length;
								}

								#endregion normal calculation
								
								verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, normal.X, normal.Y, 0, pointBefore.X / paramSet.Width,
	                                                -pointBefore.Y / paramSet.ScaleY, 0,0,0,1);
								verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, normal.X, normal.Y, 0,
													pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);

								verts[pcount++].Set(pointNext.X, pointNext.Y, 0, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
													-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);
								verts[pcount++].Set(pointNext.X, pointNext.Y, paramSet.Depth, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
													-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);

							}


							//Next
							f1 = f2;
							f2++;

						} //Last else

						#endregion ShowZeroGaps == true


					} //Loops through all points

					#endregion f2 < valueCount

					#endregion Front Borders

					#region Back borders
					//Assume the entire thing is one borderline

					//-----Decide (Y) which rendering mode to use depending on the data-----
					//For the back border

					//Store at values (-1), (-2)
					f1 = cou-1;
					f2 = cou-2;

					//All values on x axis

					if (paramSet.Values[cou-1].Y > 0)
					{

						pointBefore = paramSet.Values[f1];

						verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, 1, 0,0, pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, 1, 0, 0,pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, 0, 0, 1, 0, 0, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth, 1, 0, 0, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);

						//Set f1 to the last known beak point
						while (f1 >= 0 && paramSet.Values[f1].Y != 0)
							f1--;

						f2 = f1 - 1;

						//Assume the entire thing is one surface

						if (f1 >0)
						{
							pointBefore.X = paramSet.Values[cou-1].X;
							pointNext = paramSet.Values[f1];
						}
						else
						{
							pointBefore.X = paramSet.Values[cou - 1].X;
							pointNext = paramSet.Values[0];

						}

						verts[pcount++].Set(pointBefore.X, 0, 0, 0, -1, 0, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth, 0, -1, 0, pointBefore.X / paramSet.Width, 0,0,0,0,1);
						verts[pcount++].Set(pointNext.X, 0, 0,0, -1, 0, pointNext.X / paramSet.Width, 0,0,0,0,1);
						verts[pcount++].Set(pointNext.X, 0, paramSet.Depth,0, -1, 0, pointNext.X / paramSet.Width, 0,0,0,0,1);

					}
					else if(paramSet.Values[cou-1].Y < 0)
					{
						var i = cou-1;
						//Create a front right border
						pointBefore = paramSet.Values[i];

						verts[pcount++].Set(pointBefore.X, 0, 0, 1, 0, 0, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth, 1, 0, 0, pointBefore.X / paramSet.Width, 0, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, 1, 0, 0, pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, 1, 0, 0,pointBefore.X / paramSet.Width,-pointBefore.Y / paramSet.ScaleY,0,0,0,1);

					}


					//Assume rest of the values are surfaces
					#region f2 > 0

					//Loop though all values forming surfaces from them
					while (f1 >= 0 && f2 >= 0)
					{

						#region ShowZeroGaps == false

						if (!paramSet.ShowZeroGaps)
						{
							if ((paramSet.Values[f1].Y == 0) && (paramSet.Values[f2].Y == 0))
							{
								//Don't create any surfaces - no points to connect
								f1 = f2;
								f2--;

							}
							else
							{

								Success = false;
								//Decide wether to go through the one after zero or decide it at the special position
								if (paramSet.Values[f1].Y == 0)
								{
									Zeros = false;
									while (!Success && f2 >= 0)
									{
										//Add surface
										if (paramSet.Values[f2].Y < 0)
										{
											Success = true;
										}
										else if (paramSet.Values[f2].Y > 0)
										{
											Zeros = true;
										}
										else if (paramSet.Values[f2].Y == 0 & Zeros)
										{
											Success = true;
										}

										if (!Success)
											f2--;
									}

									if (Zeros && f2 <0)
										Success = true;
								}
								else if (paramSet.Values[f1].Y < 0)
								{
									Success = true;
								}

								if (Success)
								{
									//Create the points						 
									pointBefore = paramSet.Values[f1];
									if(f2 >= 0)
										pointNext = paramSet.Values[f2];
									else
									{
										//add emtpy point to create a line for surface
										pointNext.X = paramSet.Values[0].X;
										pointNext.Y = 0;
									}

									#region normal calculation
									Vector3 normal;
									if (pointBefore.Y == pointNext.Y)
									{
										normal.X = 0;
										normal.Y = -1;
									}
									else
									{
										normal.X = -(pointNext.Y - pointBefore.Y);
										normal.Y = pointNext.X - pointBefore.X;

										var length = (float)Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
										normal.X /= length;
										normal.Y /= length;
									}

									#endregion normal calculation

									verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, normal.X, normal.Y, 0, pointBefore.X / paramSet.Width,
	                                                    -pointBefore.Y / paramSet.ScaleY, 0,0,0,1);
									verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, normal.X, normal.Y, 0,
														pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);

									verts[pcount++].Set(pointNext.X, pointNext.Y, 0, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
														-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);
									verts[pcount++].Set(pointNext.X, pointNext.Y, paramSet.Depth, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
														-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);

								}

								//Next
								f1 = f2;
								f2--;
								Zeros = false;
							}
							//End ShowZeroGaps == false
						}

						#endregion ShowZeroGaps == false

						#region ShowZeroGaps == true

						else
						{
							//Decide wether to go through the one after zero or decide it at the special position
							Success = false;

							if (paramSet.Values[f2].Y > 0)
							{
								while (!Success && f2 >= 0)
								{
									//Add surface
									if (paramSet.Values[f2].Y == 0)
									{
										Success = true;
									}
									else
										f2--;
								}

								if (f2 < 0)
									Success = true;
							}
							else
							{
								if ((paramSet.Values[f1].Y == 0) && (paramSet.Values[f2].Y == 0))
								{
									// ZeroSections[f1 - 1] is the span that ends at f1, because
									// codes are indexed by the point that starts each span.
									if (paramSet.ZeroSections[f1 - 1] == 0)
										Success = true;
								}
								else
								{
									Success = true;
								}

							}


							if (Success)
							{
								//Create the points						 
								pointBefore = paramSet.Values[f1];
								if (f2 >=0)
									pointNext = paramSet.Values[f2];
								else
								{
									//add emtpy point to create a line for surface
									pointNext.X = paramSet.Values[0].X;
									pointNext.Y = 0;
								}

								#region normal calculation
								Vector3 normal;
								if (pointBefore.Y == pointNext.Y)
								{
									normal.X = 0;
									normal.Y = -1;
								}
								else
								{
									normal.X = -(pointNext.Y - pointBefore.Y);
									normal.Y = pointNext.X - pointBefore.X;

									var length = (float)Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
									normal.X /= length;
									normal.Y /= length;
								}

								#endregion normal calculation

								verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, normal.X, normal.Y, 0, pointBefore.X / paramSet.Width,
	                                                -pointBefore.Y / paramSet.ScaleY, 0,0,0,1);
								verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, normal.X, normal.Y, 0,
													pointBefore.X / paramSet.Width, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);

								verts[pcount++].Set(pointNext.X, pointNext.Y, 0, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
													-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);
								verts[pcount++].Set(pointNext.X, pointNext.Y, paramSet.Depth, normal.X, normal.Y, 0, pointNext.X / paramSet.Width,
													-pointNext.Y / paramSet.ScaleY, 0, 0, 0, 1);

							}


							//Next
							f1 = f2;
							f2--;

						} //Last else

						#endregion ShowZeroGaps == true


					} //Loops through all points

					#region extra border

					//Some values on x axis
					if (paramSet.Values[0].Y < 0)
					{
						// Left cap for a negative first point, written last of all the vertices.
						pointBefore = paramSet.Values[0];

						verts[pcount++].Set(pointBefore.X, pointBefore.Y, 0, -1, 0, 0, 0, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, pointBefore.Y, paramSet.Depth, -1, 0, 0, 0, -pointBefore.Y / paramSet.ScaleY, 0, 0, 0, 1);
						verts[pcount++].Set(pointBefore.X, 0, 0, -1, 0, 0,0,0,0,0,0,1);
						verts[pcount++].Set(pointBefore.X, 0, paramSet.Depth, -1, 0, 0,0,0,0,0,0,1);
					}

					#endregion extra border


					#endregion f2 > 0

					#endregion Back borders
				}

				// The bounds run from x = 0 to the visible width (Width 4 with fraction 0.6 gives
				// 2.4) and from minY to maxY in height.
				bbc1 = new SlimDX.Vector3(0f, minY, 0f);
				bbc2 = new SlimDX.Vector3(paramSet.Width * (float) paramSet.VisibilityX, maxY, paramSet.Depth);
			}
		
			/// <summary>
			/// Emits triangles in the order FillVertexBuffer wrote the vertices, keeping in used1
			/// the first vertex of the current point, and returns the number of indices written.
			/// The front pass reads one span per code, from Values[i] to Values[i + 1], so it needs
			/// NumSections + 1 points.
			/// </summary>
			unsafe static private int FillIndexBuffer(ushort* indices, ParameterSet paramSet)
			{

				//Front index buffer
				var VAC1 = new ushort[] { 0, 2, 1 }; //Counter-clockwise
				// Offsets are relative to used1: +0 is the point, +1 its foot, and +2 and +3 the
				// next point and its foot. The VAC patterns serve spans above the axis and the VCC
				// patterns spans below, with opposite winding.
				var VAC2 = new ushort[] { 1, 2, 0 }; //Mirroed

				//Back index buffer
				var VCC1 = new ushort[] { 0, 1, 2 };
				var VCC2 = new ushort[] { 1, 0, 2 };//Mirroed

				//Front Border index buffer
				var FI1 = new ushort[] { 0, 1, 2 };
				var FI2 = new ushort[] { 1, 3, 2 };//Mirroed

				ushort used1 = 0;

				//Hold the index buffer (and also vertex buffer speaking of)
				Int32 currentIndex = 0;
				Int32 p1 = 0;

				Int32 cou = paramSet.NumSections;

				float yA = 0;
				float yB = 0;

				#region Front

				var pBefore = new float[cou];
				var pNext = new float[cou];
				for(Int32 i = 0; i < cou; i++)
				{
					pBefore[i] = paramSet.Values[p1++].Y;
					pNext[i]= paramSet.Values[p1].Y;
				}

				// Worked case: points (0, 1) and (2, 2) with code 1 give yA 1 and yB 2. VAC1
				// writes 0, 2, 1; once used1 becomes 1, VAC2 writes 2, 3, 1; used1 then moves to
				// 2, past the point and its foot.
				for (Int32 i = 0; i < cou; i++)
				{

					yA = pBefore[i];
					yB = pNext[i];

					// Codes 0 and 2 draw nothing, and used1 advances by one, the single vertex of
					// a zero-height point.
					if (paramSet.ZeroSections[i] == 2)
					{
						used1++;
					}
					else if (paramSet.ZeroSections[i] == 0)
					{
						used1++;

					}
					else if (yA > 0)
					{
						indices[currentIndex++] = (ushort)(VAC1[0] + used1);
						indices[currentIndex++] = (ushort)(VAC1[1] + used1);
						indices[currentIndex++] = (ushort)(VAC1[2] + used1);
						used1++;
						if (yB > 0)
						{
							indices[currentIndex++] = (ushort)(VAC2[0] + used1);
							indices[currentIndex++] = (ushort)(VAC2[1] + used1);
							indices[currentIndex++] = (ushort)(VAC2[2] + used1);
						}
						used1++;
					}
					else if (yA < 0)
					{
						indices[currentIndex++] = (ushort)(VCC1[0] + used1);
						indices[currentIndex++] = (ushort)(VCC1[1] + used1);
						indices[currentIndex++] = (ushort)(VCC1[2] + used1);
						used1++;
						if (yB < 0)
						{
							indices[currentIndex++] = (ushort)(VCC2[0] + used1);
							indices[currentIndex++] = (ushort)(VCC2[1] + used1);
							indices[currentIndex++] = (ushort)(VCC2[2] + used1);
						}
						used1++;
					}
					else if (yB > 0)
					{
						indices[currentIndex++] = (ushort)(VAC2[0] + used1);
						indices[currentIndex++] = (ushort)(VAC2[1] + used1);
						indices[currentIndex++] = (ushort)(VAC2[2] + used1);
						used1++;
					}
					else if (yB < 0)
					{
						indices[currentIndex++] = (ushort)(VCC2[0] + used1);
						indices[currentIndex++] = (ushort)(VCC2[1] + used1);
						indices[currentIndex++] = (ushort)(VCC2[2] + used1);
						used1++;
					}
					else
					{
						// A drawn code on a span whose ends both lie on the axis has no triangle
						// to emit; the exception is caught in GenerateResource while filling.
						throw new Exception(SR.E20237);
					}
				}
				#endregion Front

				#region Back

				//only create backside when there is extruding
				if (paramSet.Depth != 0)
				{
					p1 = 0;
					// Steps used1 past the final front point: one vertex if it lies on the axis,
					// two otherwise. yB still holds that point's Y from the last span.
					if (yB == 0)
						used1++;
					else
						used1 += 2;


					for (Int32 i = 0; i < cou; i++)
					{
						// Back spans reuse the front patterns with the last two indices swapped,
						// which reverses the winding so the back faces point along +Z.
						yA = pBefore[i];
						yB = pNext[i];
						if (paramSet.ZeroSections[i] == 2)
						{
							used1++;
						}
						else if (paramSet.ZeroSections[i] == 0)
						{
							used1++;

						}
						else if (yA > 0)
						{
							indices[currentIndex++] = (ushort)(VAC1[0] + used1);
							indices[currentIndex++] = (ushort)(VAC1[2] + used1);
							indices[currentIndex++] = (ushort)(VAC1[1] + used1);
							used1++;
							if (yB > 0)
							{
								indices[currentIndex++] = (ushort)(VAC2[0] + used1);
								indices[currentIndex++] = (ushort)(VAC2[2] + used1);
								indices[currentIndex++] = (ushort)(VAC2[1] + used1);
							}
							used1++;
						}
						else if (yA < 0)
						{
							indices[currentIndex++] = (ushort)(VCC1[0] + used1);
							indices[currentIndex++] = (ushort)(VCC1[2] + used1);
							indices[currentIndex++] = (ushort)(VCC1[1] + used1);
							used1++;
							if (yB < 0)
							{
								indices[currentIndex++] = (ushort)(VCC2[0] + used1);
								indices[currentIndex++] = (ushort)(VCC2[2] + used1);
								indices[currentIndex++] = (ushort)(VCC2[1] + used1);
							}
							used1++;
						}
						else if (yB > 0)
						{
							indices[currentIndex++] = (ushort)(VAC2[0] + used1);
							indices[currentIndex++] = (ushort)(VAC2[2] + used1);
							indices[currentIndex++] = (ushort)(VAC2[1] + used1);
							used1++;
						}
						else if (yB < 0)
						{
							indices[currentIndex++] = (ushort)(VCC2[0] + used1);
							indices[currentIndex++] = (ushort)(VCC2[2] + used1);
							indices[currentIndex++] = (ushort)(VCC2[1] + used1);
							used1++;
						}
						else
						{
							throw new Exception(SR.E20237);
						}
					}

					var Success = false;
					bool zerosOccr2 = false;

					//Back border
					if (yB == 0)
						used1++;
					else
						used1 += 2;


					//Front right corner
					if (paramSet.Values[0].Y > 0)
					{
						indices[currentIndex++] = (ushort)(FI1[0] + used1);
						indices[currentIndex++] = (ushort)(FI1[1] + used1);
						indices[currentIndex++] = (ushort)(FI1[2] + used1);
						indices[currentIndex++] = (ushort)(FI2[0] + used1);
						indices[currentIndex++] = (ushort)(FI2[1] + used1);
						indices[currentIndex++] = (ushort)(FI2[2] + used1);

						used1 += 4;
					}


					// Forward pass over the codes: positive spans and shown-zero spans always get
					// a quad. In a negative run only the first span does, and the run starts over
					// after a span whose end point lies on the axis.
					for (Int32 i = 0; i < cou; i++)
					{
						if (paramSet.ZeroSections[i] == 1)
						{
							Success = true;
							zerosOccr2 = false;
						}
						else if (paramSet.ZeroSections[i] == -1)
						{
							if (!zerosOccr2)
							{
								Success = true;
								zerosOccr2 = true;
							}
							else
								Success = false;

							if (paramSet.Values[i+1].Y == 0)
							{
								zerosOccr2 = false;
							}

						}
						else if(paramSet.ZeroSections[i]==0)
						{
							Success = true;
							zerosOccr2 = false;
						}
						else
						{
							Success = false;
							zerosOccr2 = false;
						}

						if (Success)
						{
							indices[currentIndex++] = (ushort)(FI1[0] + used1);
							indices[currentIndex++] = (ushort)(FI1[1] + used1);
							indices[currentIndex++] = (ushort)(FI1[2] + used1);
							indices[currentIndex++] = (ushort)(FI2[0] + used1);
							indices[currentIndex++] = (ushort)(FI2[1] + used1);
							indices[currentIndex++] = (ushort)(FI2[2] + used1);
							used1 += 4;
						}
					}

					//Last point
					if (paramSet.Values[cou].Y != 0)
					{
						indices[currentIndex++] = (ushort)(FI1[0] + used1);
						indices[currentIndex++] = (ushort)(FI1[1] + used1);
						indices[currentIndex++] = (ushort)(FI1[2] + used1);
						indices[currentIndex++] = (ushort)(FI2[0] + used1);
						indices[currentIndex++] = (ushort)(FI2[1] + used1);
						indices[currentIndex++] = (ushort)(FI2[2] + used1);
						used1 += 4;
					}


					//Start at end
					for (Int32 i = cou-1; i >= 0; i--)
					{
						if (paramSet.ZeroSections[i] == 1)
						{

							if (!zerosOccr2)
							{
								Success = true;
								zerosOccr2 = true;
							}
							else
							{
								Success = false;
							}

							if (paramSet.Values[i].Y == 0)
							{
								zerosOccr2 = false;
							}



						}
						else if (paramSet.ZeroSections[i] == -1)
						{
							Success = true;
							zerosOccr2 = false;
						}
						else if (paramSet.ZeroSections[i] == 0)
						{
							Success = true;
							zerosOccr2 = false;
						}
						else
						{
							Success = false;
							zerosOccr2 = false;
						}

						if (Success)
						{
							indices[currentIndex++] = (ushort)(FI1[0] + used1);
							indices[currentIndex++] = (ushort)(FI1[1] + used1);
							indices[currentIndex++] = (ushort)(FI1[2] + used1);
							indices[currentIndex++] = (ushort)(FI2[0] + used1);
							indices[currentIndex++] = (ushort)(FI2[1] + used1);
							indices[currentIndex++] = (ushort)(FI2[2] + used1);
							used1 += 4;
						}
					}


					//Front left corner
					if (paramSet.Values[0].Y < 0)
					{
						indices[currentIndex++] = (ushort)(FI1[0] + used1);
						indices[currentIndex++] = (ushort)(FI1[1] + used1);
						indices[currentIndex++] = (ushort)(FI1[2] + used1);
						indices[currentIndex++] = (ushort)(FI2[0] + used1);
						indices[currentIndex++] = (ushort)(FI2[1] + used1);
						indices[currentIndex++] = (ushort)(FI2[2] + used1);
					}
				}

				#endregion Back

				return currentIndex;
			}

			
		}

		#endregion
	}
}
