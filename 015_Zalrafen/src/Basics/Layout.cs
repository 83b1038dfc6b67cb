/*
 * Arranges registered arrange components according to ticker items parsed from the Data string.
 * Each component registers through IArrange.Register and is wrapped in a Controller kept in a
 * hashtable. AdviseAbsNode then gives that Controller its root nodes, one InnerController per
 * node, and invalidates the layout. During validation the Common group pushes newly parsed data to
 * every InnerController, which rebuilds its active node list by matching item names, and the Main
 * group asks each component to ReArrange. Serialization writes version 2; older streams get
 * zero-valued result fields.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
	#region Layout

	[ClassIcon("Icons.Layout.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("Layout", "Layout", "Icons.Layout.png", "Zalrafen.Nodes.Design", ParentItem=typeof(Zalrafen.Basics.Arrange)), Sort(31)]
	[System.ComponentModel.Category("World"), EditorBrowsable(EditorBrowsableState.Advanced)]
	[Serializable] 
	public class Layout : VComponent , IValueGenerator, IArrange
	{
		#region Synchronized Values

		/// <summary>
		/// Holds this layout itself: the constructor sets it and OnDeserialization restores it, so
		/// the Control property returns this instance as IArrange.
		/// </summary>
		protected VArrangeControl _Control;
		protected VSingle _ResultWidth;
		protected VSingle _ResultHeight;
		protected VSingle _RowWidth;
		protected VString _Data;
		protected VInt32 _DataMode;

		#endregion


		#region Value Generation

		#endregion

		#region Loader Data

		#endregion



		#region Overridables

		protected override VEdition Edition
		{
			get { return VEdition.Host; }
		}

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Common | BGroup.Main;
			}
		}		
		#endregion

		#region Construction


		public Layout(VSite site, string name) : base(site, name)
		{
			_Control = new VArrangeControl(BGroup.None, this);
			_Control.Value = this;

			// Defaults to 10 and belongs to the Main group, the group whose branch in
			// ValidateComponent2 triggers ReArrange.
			_RowWidth = new VSingle(BGroup.Main, this, 10);
			_RowWidth.Favored = true;

			// Data and DataMode are both in Common and Main, the two groups ValidateComponent2
			// inspects.
			_Data  = new VString (BGroup.Common | BGroup.Main, this, "");
			_DataMode  = new VInt32 (BGroup.Common | BGroup.Main, this, 0);

			// Result values start at 0 and are written to the stream from version 2 on.
			_ResultWidth = new VSingle(BGroup.None, this, 0);
			_ResultHeight = new VSingle(BGroup.None, this, 0);

		}
		#endregion



		#region Properties

		[VBindable(VBindableSupport.Read), Category("Control")]
		public new IArrange Control
		{
			get		{ return _Control.Value; }		
		}

		[VBindable(VBindableSupport.Read)]
		[Category("Result")]
		public float ResultWidth
		{
			get		{ return (float) _ResultWidth.Value;}
		}

		[VBindable(VBindableSupport.Read),Category("Result")]
		public float ResultHeight
		{
			get		{ return (float) _ResultHeight.Value;}
		} 

		[VBindable, DefaultValue(10.0f)]
		[Category("Row"), Sort(1), MinMax(0.0f)]
		public float RowWidth
		{
			get		{ return (float) _RowWidth.Value; }
			// MinMax(0) is an attribute only; the setter itself stores any value passed.
			set		{ _RowWidth.SetValue(value); }
		}
		
		[VBindable]
		[TickerData]
		[Category("Data")]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TextEditor(VTextType.TickerData, false)]
		[DefaultValue("")]
		public string Data
		{
			get		{ return (string) _Data.Value; }
			set		{ _Data.SetValue(value); }
		}

		[VBindable]
		[Category("Data")]
        [System.ComponentModel.DefaultValueAttribute(LayoutDataMode.None)]
		public LayoutDataMode DataMode
		{
			get		{ return (LayoutDataMode) _DataMode.Value; }
			set		{ _DataMode.SetValue((int)value); }
		}

		/// <summary>
		/// Stored as an int in _DataMode. Only Static makes validation use Data; None passes null,
		/// which leaves every node active.
		/// </summary>
		public enum LayoutDataMode
		{
			None = 0,
			Static = 1
		}


		#endregion

		/// <summary>
		/// Last data string pushed to the controllers. AdviseAbsNode resets it to null, so the next
		/// Static validation resends the same Data to the newly created inner controllers. In None
		/// mode data is null and equals lastData, so nothing is pushed; InnerController's
		/// constructor has already activated all items.
		/// </summary>
		private string lastData = null;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Common) != 0)
			{
				// Example: DataMode None with Data "x" gives null here, while Static gives "x".
				string data = DataMode == LayoutDataMode.Static ? this.Data : null;

				// The string != operator compares contents, so reassigning identical text does not
				// resend the data.
				if(data != lastData)
				{
					lastData = data;
					Ticker.TickerItem[] tis = null;
					if(data != null)
					{
						// If parsing throws, tis stays null and the controllers treat it like no
						// data, activating all items.
						try
						{
							tis = Ticker.TickerItem.FromString(data);
						} catch 
						{							
						}
					}

					if (arrangeComponents != null)
					{
						foreach (Controller c in arrangeComponents.Values)
							c.NewData(tis);
					}
				}
			}

			if ((groups & BGroup.Main) != 0 && arrangeComponents != null)
			{
				float w = 0, h = 0;

				// Rearrangement runs after any new data from the Common branch above has already
				// changed the active lists.
				foreach (Controller c in arrangeComponents.Values)
					c.ac.ReArrange();


				if (_ResultWidth.SetValue(w))
					groups |= BGroup.None;
				if (_ResultHeight.SetValue(h))
					groups |= BGroup.None;

			}

			return groups;
		}


        // Notification methods for registration of IArrangeComponent implementing components

        // the arrangeComponents collection will be created on the first registration by this arrange
		private System.Collections.Hashtable arrangeComponents;

		/// <summary>
		/// A null component is ignored. Registering the same component again keeps its existing
		/// Controller, because the hashtable is checked first.
		/// </summary>
		void IArrange.Register(IArrangeComponent ac)
		{
			if (ac == null)
				return;
		
			if (arrangeComponents == null)
			{
				arrangeComponents = new System.Collections.Hashtable();
			}

			Controller cntrl = (Controller) arrangeComponents[ac];

			if (cntrl == null)
			{
				cntrl = new Controller(this, ac);
				arrangeComponents.Add(ac, cntrl);
			}
		}

		/// <summary>
		/// Disposing the Controller detaches all its inner controllers from their nodes. Removing
		/// an unknown key from a Hashtable is a no-op.
		/// </summary>
		void IArrange.Unregister(IArrangeComponent ac)
		{
			if (ac == null)
				return;
	
			if (arrangeComponents == null)
				return;

			Controller cntrl = (Controller) arrangeComponents[ac];

			if (cntrl != null)
			{
				cntrl.Dispose();
			}
		
			arrangeComponents.Remove(ac);
		}
        


		// this is the root node for a arrangement
		void IArrange.AdviseAbsNode(AbsTree tree, IArrangeComponent ac, IArrangeAbs abs)
		{
			if (ac == null || abs == null)
				return;

			// For a component that was never registered the indexer returns null, so no controller
			// is advised, but the layout is still invalidated below.
			Controller cntrl = (Controller) arrangeComponents[ac];

			if (cntrl != null)
			{
				cntrl.AdviseAbsNode(tree, abs);
			}
			// Clearing lastData forces the Common branch to push data again, even if Data is
			// unchanged.
			Invalidate(BGroup.Common | BGroup.Main);
			lastData = null;
		}



        #region Inner Controller Class

		/// <summary>
		/// The Controller manages changing RootNodes of the ArrangeController.
		/// Is it is require or comes as new data arrives inner controllers are created or freed.
		/// That means that one inner controller handles one input AbsNode.
		/// </summary>
		class Controller : IDisposable
		{
			private Layout layout;
			public IArrangeComponent ac;
			AbsTree tree;
			
			ArrayList innerList = new ArrayList();

			

			public Controller(Zalrafen.Basics.Layout layout, IArrangeComponent ac)
			{
				this.layout = layout;
				this.ac = ac;
			}

			
			/// <summary>
			/// gets called from outside when new data arrives. (From ValidateComponent2)
			/// </summary>
			/// <param name="tis"></param>
			public void NewData(Ticker.TickerItem[] tis)
			{
				foreach (InnerController ic in innerList)
				{
					ic.NewData(tis);
				}
			}

			/// <summary>
			/// Gets called from advisor if tree changes
			/// </summary>
			/// <param name="tree"></param>
			/// <param name="abs"></param>
			public void AdviseAbsNode(AbsTree tree, IArrangeAbs abs)
			{
				// Only unindexed root nodes (Index -1) get an inner controller; indexed nodes are
				// ignored here.
				if (abs.Index == -1)	// we have no indexed nodes
				{
					// A different tree discards every existing inner controller, resetting each
					// node's Controller to null.
					if (this.tree != tree)
					{
						foreach (InnerController ic in innerList)
						{
							ic.Dispose();
						}
						innerList.Clear();
						this.tree = tree;
					}

					// Advising the same node twice keeps the single existing inner controller.
					foreach (InnerController ic in innerList)
					{
						if (ic.abs == abs)
							return;
					}
                    
					innerList.Add(new InnerController(this, abs));								
				}

			}

			/// <summary>
			/// Dispose
			/// </summary>
			public void Dispose()
			{
				if (innerList != null)
					foreach (InnerController ic in innerList)
					{
						ic.Dispose();
					}
			}
			#region Inner Controller Class (Interfaces are activated automatically if control is connected to active node)

			class InnerController : IArrangeController, IArrangeLayout, IDisposable
			{
				public Controller controller;
				public IArrangeAbs abs;

				ArrayList active = null;

				
				public InnerController(Controller controller, IArrangeAbs abs)
				{
					this.controller = controller;
					this.abs= abs;
					// Attaches itself as the node's controller; Dispose sets it back to null.
					this.abs.Controller = this;
					// Starts with every item active and unblocked, each flagged ChangeOnState.
					active = new ArrayList(this.abs.GetAllItems());

					foreach (AbsNodeBase a in active)
					{
						a.BlockedInternal = false;
						a.InvalidGroups |= AbsGroup.ChangeOnState;
					}
				}

				/// <summary>
				/// adapt leyout to new data
				/// make items, that do not exist any more inactive
				/// create templates for all new items
				/// </summary>
				/// <param name="tis"></param>
				public void NewData(Ticker.TickerItem[] tis)
				{
					// No data (None mode or a parse failure) reactivates all items.
					if (tis == null)
					{
						active = new ArrayList(abs.GetAllItems());

						foreach (AbsNodeBase a in active)
						{
							a.BlockedInternal = false;
							a.InvalidGroups |= AbsGroup.ChangeOnState;
						}
					}
					else
					{
						// Example: items A, B and C have targets named a, b and c, and tis holds
						// c, a, x. Active becomes [C, A] in ticker order. x matches nothing and is
						// skipped, and B is left over and blocked. Each node is removed once it
						// matches, so a repeated name cannot claim it twice. Every item must be an
						// AbsNodeBase, or the cast throws.
						active = new ArrayList();	// we make a new active list
                        // we take a shallow copy of the previous inner list
						ArrayList innerList = new ArrayList(abs.GetAllItems());

						for (int k = 0; k < tis.Length; k++)
						{
							for (int i = 0; i < innerList.Count; i++)
							{
								AbsNodeBase abs1 = (AbsNodeBase) innerList[i];

								IArrangeAbs ic = abs1 as IArrangeAbs;
								if (ic != null && ic.Target.Name == tis[k].Name)
								{
									innerList.RemoveAt(i);
									active.Add(abs1);
									abs1.BlockedInternal = false;
									abs1.InvalidGroups |= AbsGroup.ChangeOnState;
									// Copies the ticker item's properties onto the matched node's
									// target.
									tis[k].SetProperties(ic.Target);
									break;
								}
							}
						}

						// Nodes that matched no ticker item are blocked, and they stay out of
						// active.
						foreach (AbsNodeBase a in innerList)
						{
							a.BlockedInternal = true;
							a.InvalidGroups |= AbsGroup.ChangeOnState;
						}
					}
				}

				public float Width
				{
					// Read live from the layout, so a RowWidth change applies without rebuilding
					// this controller.
					get	{ return controller.layout.RowWidth; }
				}

				#region IArrange Members

				int IArrangeController.ActiveCount
				{
					get 
					{
						// Before any list exists, no nodes are reported active.
						if (active == null)
							return 0;

						return active.Count;
					}
				}

				public object GetAbs(int index)	
				{
					// An out-of-range index yields null instead of throwing.
					if (index < 0 || index >= active.Count)
						return null;

					return active[index];
				}
				
				public void RenderActive (VRenderer renderer, VDevice device, VRenderContext context)
				{
					// Renders only the active nodes, in active-list order, so blocked nodes are
					// not drawn here.
					for (int i = 0; i < active.Count; i++)
						if (active[i] is AbsNodeBase)
							((AbsNodeBase)active[i]).Render(renderer, device, context);
				}

				#endregion

				#region IArrangeLayout Members

				/// <summary>
				/// Fixed answers: no sorting, X direction. The remaining layout and animation
				/// members do nothing.
				/// </summary>
				public ArrangeSorting Sorting	{ get { return ArrangeSorting.None; }}
				public void Pause(float duration) {}
				public ControlDirection Direction { get { return ControlDirection.X; }}
				public void Reset() {}
				public void DeactivateFromIndex(int index) {}

				#endregion

				#region Animation Members

				public void AdjustShift(float offset) {}
				public void Reduce(float reduce) {}
				public void Continue()  {}
				public void PutAbs(object abs) {}

				#endregion


				#region IDisposable Members

				public void Dispose()
				{
					abs.Controller = null;
				}

				#endregion
			}
			#endregion

					}

		#endregion


		#region Serialization
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 2 adds the two result values. The write order must match Deserialize
			// exactly.
			serializer.WriteVersion((byte) 2);

			serializer.Write(_Control);
			serializer.Write(_RowWidth);
			serializer.Write(_Data);
			serializer.Write(_DataMode);

			serializer.Write(_ResultWidth);
			serializer.Write(_ResultHeight);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// For version 1 streams (r < 2) the result fields are not in the stream and are
			// created fresh at 0.
			int r = deserializer.ReadVersion((byte) 2);

			_Control = (VArrangeControl) deserializer.ReadObject();
			_RowWidth = (VSingle) deserializer.ReadObject();
			_Data = (VString) deserializer.ReadObject();
			_DataMode = (VInt32) deserializer.ReadObject();
			if (r >= 2)
			{
				_ResultWidth = (VSingle) deserializer.ReadObject();
				_ResultHeight = (VSingle) deserializer.ReadObject();				
			}
			else
			{
				_ResultWidth = new VSingle(BGroup.None, this, 0);
				_ResultHeight = new VSingle(BGroup.None, this, 0);
			}
		}

		protected override void OnDeserialization(object sender)
		{
			// Restores the control's back-reference to this layout before base processing runs.
			_Control.SetValueByOwner(this);
			base.OnDeserialization(sender);
		}
		#endregion
	}
	#endregion

}
