/*
 * Builds a float array of a set length from an input array. It copies input entries by index and
 * pads with a fill value wherever the input is shorter or null. Input, Fill and Length are
 * Prepare-group slots. When Prepare is validated, the array is rebuilt and compared element by
 * element with the previous result kept in lastOutput. Only if it differs is it published to the
 * Render-group Output slot, with Render added to the groups.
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
	[PropertyBindingTransformer("Input", "Output")]
	[Sort(78)]
	[VToolBoxItem("Float Array Fill", "Fill", "Icons.FloatArrayFill.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VChartBase))]
	[ClassIcon("Icons.FloatArrayFill.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class VFloatArrayFill : VComponent
	{
		
		// member variables ////////////////////////////////////////////////
		protected VSingleArray _Input;
		/// <summary>
		/// Padding value, NaN by default.
		/// </summary>
		protected VSingle _Fill;
		/// <summary>
		/// Requested output length, 100 by default, clamped to 0..10000 during validation.
		/// </summary>
		protected VInt32 _Length;
		protected VSingleArray _Output;
		
		/// <summary>
		/// The array last published to _Output, kept so an identical rebuild is not published
		/// again.
		/// </summary>
		float[] lastOutput;
		
		protected override Zalrafen.Kernel.IO.VEdition Edition {
			get {
				return Zalrafen.Kernel.IO.VEdition.Presenter | Zalrafen.Kernel.IO.VEdition.VirtualSet | Zalrafen.Kernel.IO.VEdition.Tool;
			}
		}

		// overrides (component) ///////////////////////////////////////////
		protected override BGroup InputGroups {
			get {
				return BGroup.Prepare;
			}
		}
		
		
		// constructors ////////////////////////////////////////////////////
		public VFloatArrayFill(VSite site, string name) : base(site, name) {
			_Input = new VSingleArray(BGroup.Prepare, this, null);
			_Fill = new VSingle(BGroup.Prepare, this, Single.NaN);
			_Length = new VInt32(BGroup.Prepare, this, 100);
			_Output = new VSingleArray(BGroup.Render, this, null);
		}


		/////////////////////////////////////////////////////////////////////
		[DefaultValue(null)]
		[Sort(1)]
		[Category("FloatArray")]
		public float[] Input {
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}


		[DefaultValue(Single.NaN)]
		[Category("FloatArray")]
		[Sort(2)]
		public float Fill {
			get { return _Fill.Value; }
			set { _Fill.SetValue(value); }
		}
		
		[DefaultValue(100)]
		[Sort(3)]
		[Category("FloatArray")]
		public int Length {
			get { return _Length.Value; }
			set { _Length.SetValue(value); }
		}


		[Category("FloatArray")]
		[VBindable(VBindableSupport.Get)]
		public float[] Output {
			get { return _Output.Value; }
		}


		// serialization
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context) {
			// Deserialize reads these slots back in this same order.
			serializer.WriteVersion(1);
			// V 1
			serializer.Write(_Input);
			serializer.Write(_Fill);
			serializer.Write(_Length);
			serializer.Write(_Output);
			base.Serialize(serializer, context);
		}
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context) {
			deserializer.ReadVersion(1);
			// V 1
			_Input = (VSingleArray)deserializer.ReadObject();
			_Fill = (VSingle)deserializer.ReadObject();
			_Length = (VInt32)deserializer.ReadObject();
			_Output = (VSingleArray)deserializer.ReadObject();
			base.Deserialize(deserializer, context);
		}



		///////////////////////////////////////////////////////////////////
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
			
			if((groups & BGroup.Prepare) == BGroup.Prepare) {
			
				float[] invalues=_Input.Value;
				float[] outvalues=null;
				float fillval = _Fill.Value;
				// A null input behaves like an empty one, so the output is made entirely of fill
				// values.
				int inlength=(invalues!=null)? invalues.Length : 0;
				int outlength = _Length.Value;
				
				// Clamping example: -5 gives an empty array and 20000 gives 10000 entries.
				if(outlength<0){
					outlength=0;
				}else if(outlength>10000){
					outlength=10000;
				}
								
				outvalues = new float[outlength];
	
				// Input {1, 2} with Fill 9 and Length 4 gives {1, 2, 9, 9}; with Length 1 it gives
				// {1}, dropping the extra input.
				for(int i=0; i<outlength; i++){
					outvalues[i] = (i<inlength)? invalues[i] : fillval;
				}
				
						
				// Because NaN never equals NaN under !=, any NaN in the new array reports a
				// change, and this includes the default NaN padding.
				bool fChanged=false;
				
				if(lastOutput==null && outvalues==null){
					fChanged=false;
				
				}else if(lastOutput!=null && outvalues==null){
					fChanged=true;
					
				}else if(lastOutput==null && outvalues!=null){
					fChanged=true;
					
				}else if(lastOutput.Length!=outvalues.Length) {
					fChanged=true;
					
				}else{
					
					for(int j=0; j<outvalues.Length; j++){
						if(lastOutput[j]!=outvalues[j]){
							fChanged=true;
							break;
						}
					}
				}
				
				if(fChanged) {
					// Storing the new array before publishing it lets the next pass compare
					// against exactly what Output holds.
					lastOutput=outvalues;
					_Output.SetValue(outvalues);
					// Render is added only on a change, so an unchanged rebuild passes the groups
					// on as they came.
					groups |= BGroup.Render;
				}
			
			}
				
			return base.ValidateComponent2(renderer, device, groups);
						
		}




	}


}
