/*
 * Passes a float array through unchanged and publishes read-only statistics about it. The
 * statistics are the total length, the number of entries before the first NaN, the minimum and
 * maximum of those entries, whether any of them are positive, negative or zero, and whether the
 * array is null. The constructor puts the input slot in the Prepare group and every result slot in
 * the Render group. ValidateComponent2 recomputes all results whenever Prepare is being validated,
 * then adds Render to the groups it passes on. Serialize and Deserialize must keep the same slot
 * order.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Reporting;

namespace Zalrafen.Basics {
	[CategoryAttribute("Logic")]
	[Sort(78)]
	[VToolBoxItem("Float Array Analysis", "Analysis", "Icons.FloatArrayAnalysis.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VChartBase))]
	[ClassIcon("Icons.FloatArrayAnalysis.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[PropertyBindingTransformer("Input", "Output")]
	public class VFloatArrayAnalysis : VComponent {
		
		// member variables ////////////////////////////////////////////////
		protected VSingleArray _Input;
		/// <summary>
		/// Set to the input array on every Prepare pass, whether or not the input changed.
		/// </summary>
		protected VSingleArray _Output;
		
		protected VInt32 _Length;
		/// <summary>
		/// Count of entries before the first NaN, so it equals Length when the array holds no NaN.
		/// </summary>
		protected VInt32 _ValidLength;
		/// <summary>
		/// Min and Max keep their starting values Single.MaxValue and Single.MinValue when there
		/// are no valid entries, so Min greater than Max marks an empty result.
		/// </summary>
		protected VSingle _Min;
		protected VSingle _Max;
		protected VBoolean _HasPositive;
		protected VBoolean _HasNegative;
		protected VBoolean _HasZero;
		/// <summary>
		/// True only for a null Input; an empty array gives false with Length 0.
		/// </summary>
		protected VBoolean _IsNull;
		
		float[] lastOutput;
		
		
		protected override Zalrafen.Kernel.IO.VEdition Edition {
			get {
				return Zalrafen.Kernel.IO.VEdition.Presenter | Zalrafen.Kernel.IO.VEdition.VirtualSet | Zalrafen.Kernel.IO.VEdition.Tool;
			}
		}

		// overrides (component) ///////////////////////////////////////////
		protected override BGroup InputGroups {
			get {
				// Matches the group given to the _Input slot in the constructor.
				return BGroup.Prepare;
			}
		}
		
		
		// constructors ////////////////////////////////////////////////////
		public VFloatArrayAnalysis(VSite site, string name) : base(site, name) {
			// Input is the only Prepare slot and every result is a Render slot; ValidateComponent2
			// relies on this split.
			_Input = new VSingleArray(BGroup.Prepare, this, null);
			
			_Output = new VSingleArray(BGroup.Render, this, null);
			
			_Length = new VInt32(BGroup.Render, this, 0);
			_ValidLength = new VInt32(BGroup.Render, this, 0);
			_Min = new VSingle(BGroup.Render, this, 0f);
			_Max = new VSingle(BGroup.Render, this, 0f);
			_HasPositive = new VBoolean(BGroup.Render, this, false);
			_HasNegative = new VBoolean(BGroup.Render, this, false);
			_HasZero = new VBoolean(BGroup.Render, this, false);
			_IsNull = new VBoolean(BGroup.Render, this, false);
			
		}


		/////////////////////////////////////////////////////////////////////
		[Sort(1)]
		[DefaultValue(null)]
		[Category("FloatArray")]
		public float[] Input {
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}


		[Category("FloatArray")]
		[VBindable(VBindableSupport.Get)]
		public float[] Output {
			get { return _Input.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Sort(0)]
		[Category("Analysis")]
		public int Length {
			get { return _Length.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Sort(1)]
		[Category("Analysis")]
		public int ValidLength {
			get { return _ValidLength.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Category("Analysis")]
		[Sort(2)]
		public float Min {
			get { return _Min.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Sort(3)]
		[Category("Analysis")]
		public float Max {
			get { return _Max.Value; }
		}


		[Sort(4)]
		[VBindable(VBindableSupport.Get)]
		[Category("Analysis")]
		public bool HasPositive {
			get { return _HasPositive.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Sort(5)]
		[Category("Analysis")]
		public bool HasNegative {
			get { return _HasNegative.Value; }
		}


		[Category("Analysis")]
		[Sort(6)]
		[VBindable(VBindableSupport.Get)]
		public bool HasZero {
			get { return _HasZero.Value; }
		}


		[VBindable(VBindableSupport.Get)]
		[Sort(7)]
		[Category("Analysis")]
		public bool IsNull {
			get { return _IsNull.Value; }
		}


		// serialization
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context) {
			// Deserialize reads the version and the slots in exactly this order, so the two lists
			// must change together.
			serializer.WriteVersion(1);
			// V 1
			serializer.Write(_Input);
			
			serializer.Write(_Output);
			serializer.Write(_Length);
			serializer.Write(_ValidLength);
			serializer.Write(_Min);
			serializer.Write(_Max);
			serializer.Write(_HasPositive);
			serializer.Write(_HasNegative);
			serializer.Write(_HasZero);
			serializer.Write(_IsNull);
			base.Serialize(serializer, context);
		}
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context) {
			// Replaces the slot instances the constructor created with the ones read from the
			// stream, in the order Serialize wrote them.
			deserializer.ReadVersion(1);
			// V 1
			_Input = (VSingleArray)deserializer.ReadObject();
			
			_Output = (VSingleArray)deserializer.ReadObject();
			_Length = (VInt32)deserializer.ReadObject();
			_ValidLength = (VInt32)deserializer.ReadObject();
			_Min = (VSingle)deserializer.ReadObject();
			_Max = (VSingle)deserializer.ReadObject();
			_HasPositive = (VBoolean)deserializer.ReadObject();
			_HasNegative = (VBoolean)deserializer.ReadObject();
			_HasZero = (VBoolean)deserializer.ReadObject();
			_IsNull = (VBoolean)deserializer.ReadObject();
			base.Deserialize(deserializer, context);
		}


		///////////////////////////////////////////////////////////////////
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
			
			// All analysis runs only when the Prepare bit is set; otherwise the groups go to the
			// base class untouched.
			if((groups & BGroup.Prepare) == BGroup.Prepare) {
		
				float[] input=_Input.Value;
				_Output.SetValue(input);
				
				// A null input resets every result to its empty state and sets IsNull.
				if(input==null){
					
					_Length.SetValue(0);
					_ValidLength.SetValue(0);
					_Min.SetValue(Single.MaxValue);
					_Max.SetValue(Single.MinValue);
					_HasPositive.SetValue(false);
					_HasNegative.SetValue(false);
					_HasZero.SetValue(false);
					_IsNull.SetValue(true);
					
				}else{
				
					_Length.SetValue(input.Length);
				
					_IsNull.SetValue(false);	
										
					// valID counts the entries accepted before the scan stops.
					int valID=0;
					
					float min=Single.MaxValue;
					float max=Single.MinValue;
					bool hasPos=false;
					bool hasNeg=false;
					bool hasZero=false;
					
					
					for(int i=0; i<input.Length; i++){
						
						float val=input[i];
						
						// The scan stops at the first NaN and ignores all later entries. For
						// example, {3, -1, NaN, 5} gives Length 4, ValidLength 2, Min -1 and Max
						// 3, with HasPositive and HasNegative true and HasZero false.
						if(Single.IsNaN(val)){
							break;
						}
						
						valID++;
						
						// -0.0f compares equal to 0.0f and so counts as zero. Infinities count as
						// positive or negative and can become Min or Max.
						if(val==0.0f){
							hasZero=true;
						}else if(val > 0.0f){
							hasPos=true;
						}else if(val < 0.0f){
							hasNeg=true;
						}
					
						if(val<min){
							min=val;
						} 
						if(val>max){
							max=val;
						}
					}
					
					
					// An empty array reaches here with ValidLength 0 and with Min and Max still at
					// their starting extremes.
					_ValidLength.SetValue(valID);
					_Min.SetValue(min);
					_Max.SetValue(max);
					_HasPositive.SetValue(hasPos);
					_HasNegative.SetValue(hasNeg);
					_HasZero.SetValue(hasZero);
					
					
				}
				
				// Adding Render before the base call passes on the Render-group results just set
				// along with Prepare.
				groups |= BGroup.Render;
	
			}
		
			return base.ValidateComponent2(renderer, device, groups);
			
		}
		
		
		
		
		
	}
	

}
