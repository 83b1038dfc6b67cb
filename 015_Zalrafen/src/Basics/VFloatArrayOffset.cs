/*
 * Adds a constant offset to every finite entry of a float array and publishes the result, leaving
 * NaN and infinite entries as they are. Input and Offset are Prepare-group slots and Output is a
 * Render-group slot. When Prepare is validated, a new array is built and compared with the last
 * published one held in lastOutput. Only on a difference is Output set and Render added to the
 * groups.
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
	[VToolBoxItem("Float Array Offset", "Offset", "Icons.FloatArrayOffset.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VChartBase))]
	[ClassIcon("Icons.FloatArrayOffset.png", "Zalrafen.Nodes.Design")]
	[PropertyBindingTransformer("Input", "Output")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class VFloatArrayOffset : VComponent
	{
		
		// member variables ////////////////////////////////////////////////
		protected VSingleArray _Input;
		/// <summary>
		/// Value added to each finite entry; 0 by default.
		/// </summary>
		protected VSingle _Offset;
		protected VSingleArray _Output;

		/// <summary>
		/// The array last published to _Output, compared with each new result so Output is only
		/// reset when values change.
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
		public VFloatArrayOffset(VSite site, string name) : base(site, name) {
			_Input = new VSingleArray(BGroup.Prepare, this, null);
			_Offset = new VSingle(BGroup.Prepare, this, 0f);
			_Output = new VSingleArray(BGroup.Render, this, null);
		}


		/////////////////////////////////////////////////////////////////////
		[Sort(1)]
		[Category("FloatArray")]
		[DefaultValue(null)]
		public float[] Input {
			get { return _Input.Value; }
			set { _Input.SetValue(value); }
		}


		[DefaultValue(0.0f)]
		[Category("FloatArray")]
		[Sort(2)]
		public float Offset {
			get { return _Offset.Value; }
			set { _Offset.SetValue(value); }
		}


		[Category("FloatArray")]
		[VBindable(VBindableSupport.Get)]
		public float[] Output {
			get { return _Output.Value; }
		}


		// serialization
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context) {
			// Output is written before Offset, and Deserialize must read them in the same order.
			serializer.WriteVersion(1);
			// V 1
			serializer.Write(_Input);
			serializer.Write(_Output);
			serializer.Write(_Offset);			
			base.Serialize(serializer, context);
		}
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context) {
			deserializer.ReadVersion(1);
			// V 1
			_Input = (VSingleArray)deserializer.ReadObject();
			_Output = (VSingleArray)deserializer.ReadObject();
			_Offset = (VSingle)deserializer.ReadObject();			
			base.Deserialize(deserializer, context);
		}



		///////////////////////////////////////////////////////////////////
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {

			if((groups & BGroup.Prepare) == BGroup.Prepare) {
	

				float[] rawinput = _Input.Value;
				float[] newoutput=null;
				float offset = _Offset.Value;

				int count, i;
				float val;
				
				// A null input leaves newoutput null, so Output becomes null unless it already
				// was.
				if(rawinput!=null){
					count=rawinput.Length;
					newoutput=new float[rawinput.Length];
					for(i=0; i<count; i++){
						val=rawinput[i];
						// For example, {1, NaN, +inf, 2} with offset 0.5 gives {1.5, NaN, +inf,
						// 2.5}.
						if(Single.IsInfinity(val) || Single.IsNaN(val)){
							newoutput[i]=val;
						}else{
							newoutput[i]=val + offset;
						}
					}	
				}
				
				bool fChanged=false;
				
				// Null on both sides counts as unchanged, while null against an array, either way
				// round, counts as changed.
				if(lastOutput==null && newoutput==null){
					fChanged=false;
				
				}else if(lastOutput!=null && newoutput==null){
					fChanged=true;
					
				}else if(lastOutput==null && newoutput!=null){
					fChanged=true;
					
				}else if(lastOutput.Length!=newoutput.Length) {
					fChanged=true;
					
				}else{
					
					// NaN never equals itself, so any NaN entry makes this comparison report a
					// change on every Prepare pass.
					for(int j=0; j<newoutput.Length; j++){
						if(lastOutput[j]!=newoutput[j]){
							fChanged=true;
							break;
						}
					}
				}
				
				if(fChanged) {
					lastOutput=newoutput;
					_Output.SetValue(newoutput);
					// Render is added only when the published array was replaced.
					groups |= BGroup.Render;
				}
						
				
		
			}
		
			return base.ValidateComponent2(renderer, device, groups);
		}




	}


}
