/*
 * Drives scrolling arrange components from a queue of XML-described items. Each registered arrange
 * component gets a Controller. For every root arrange node in the current tree, that Controller
 * keeps an InnerController, which moves nodes between an available list and an active list and
 * advances a shift along the configured direction. Validation runs in three groups. Group A copies
 * the bound settings into fields, group B parses changed Data into TickerItems and queues them,
 * and group Z advances every controller. Group Z also raises Underrun once per starved stretch,
 * re-queues the last data in Loop mode and publishes Empty and QueuedItems.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Globalization;

using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

using System.Xml;
using System.Collections.Specialized;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public class Ticker : Zalrafen.Kernel.CModel.VComponent, IValueGenerator, IArrange, IControllerInterface, IVertigoTicker
	{
		/// <summary>
		/// One queued entry parsed from one XML element. Elements named pause or fill (any case)
		/// become layout markers. Any other element names the arrange node to show, and its
		/// attributes are property values to apply to that node's target.
		/// </summary>
		public class TickerItem
		{
			private string name;
			/// <summary>
			/// Attribute name to string value, later converted and applied by SetProperties; stays
			/// null for elements with no attributes and for pause and fill items.
			/// </summary>
			private NameValueCollection values;
			/// <summary>
			/// Set by a _pause attribute on a named item, which then enters the active list wrapped
			/// in a SpecialItemPause instead of as the bare node.
			/// </summary>
			private bool specialItemPause;
			private bool pause;

			private bool fill;
			private float duration;
			/// <summary>
			/// Second field of the _pause attribute; specialCenterOffset below is the third.
			/// </summary>
			private float specialItemOffset;
			private float specialCenterOffset;
			private PauseMode pauseMode;

			public bool Pause { get { return this.pause; } }
			public bool SpecialItemPause { get { return this.specialItemPause; } }
			public bool Fill { get { return this.fill; } }
			public PauseMode Mode { get { return this.pauseMode; } }

			public float Duration { get { return this.duration; } }
			public float SpecialItemOffset { get { return this.specialItemOffset; } }
			public float SpecialCenterOffset { get { return this.specialCenterOffset; } }

			public string Name
			{
				get { return this.name; }
				set { this.name = value; }
			}

			public string this[string name]
			{
				// With no collection yet, every lookup yields null rather than throwing.
				get { return values != null ? values[name] : null; }
				set
				{
					if (this.values == null)
						this.values = new NameValueCollection();
					this.values[name] = value;
				}
			}

			/// <summary>
			/// Count can never be negative, so this is true whenever the collection exists, even an
			/// empty one.
			/// </summary>
			public bool HasValues { get { return this.values != null && this.values.Count >= 0; } }
			/// <summary>
			/// Each stored key is looked up among the component's properties and its string value
			/// is converted with the invariant culture. A missing property is skipped. A failed
			/// conversion or set is swallowed, so one bad attribute does not stop the rest from
			/// being applied.
			/// </summary>
			public void SetProperties(VComponent c)
			{
				if (!this.HasValues)
					return;
				for (int i = 0; i < this.values.Count; i++)
				{
					try
					{
						VPropertyDescriptor p = c.Properties[this.values.Keys[i]] as VPropertyDescriptor;
						if (p != null)
						{
							p.SetValue(c, VConvert.ChangeType(this.values[i], p.PropertyType, CultureInfo.InvariantCulture));
						}
					}
					catch { }
				}
			}

			/// <summary>
			/// Parses every element in the string, at any depth, into a TickerItem in document
			/// order. Null input returns null. On an XML error a warning is logged and the items
			/// read before the error are still returned, so a malformed tail drops only the
			/// remainder.
			/// </summary>
			public static TickerItem[] FromString(string str)
			{
				if (str == null)
					return null;
				ArrayList list = new ArrayList();
				
				try
				{
					XmlReaderSettings r_set = new XmlReaderSettings();
					// Fragment conformance allows several top-level elements, for example <news
					// title="A"/><pause d="3"/><news title="B"/>, which yields three items.
					r_set.ConformanceLevel = ConformanceLevel.Fragment;
					XmlReader xml = XmlReader.Create(new System.IO.StringReader(str), r_set);
					while (xml.Read())
					{
						if (xml.NodeType == XmlNodeType.Element)
						{
							TickerItem ti = new TickerItem(xml);
							list.Add(ti);
						}
					}
				}
				catch(Exception e )
				{
					Zalrafen.Kernel.VLog.Warning (SR.TickerLayout_Module, SR.E20066, e, Zalrafen.Kernel.VPopup.Never); 
				}
				return (TickerItem[])list.ToArray(typeof(TickerItem));
			}

			public TickerItem(string name)
			{
				this.name = name;
			}

			/// <summary>
			/// Reads the element the reader is positioned on, consuming its attributes. Throws
			/// XmlException when the reader is not on an element, which FromString turns into a
			/// logged warning.
			/// </summary>
			public TickerItem (XmlReader xml)
			{
				if (xml.NodeType == XmlNodeType.Element)
				{
					this.name = xml.Name;

					if (string.Equals(this.Name, "pause", StringComparison.InvariantCultureIgnoreCase))
						this.pause = true;
					if (string.Equals(this.Name, "fill", StringComparison.InvariantCultureIgnoreCase))
						this.fill = true;

					if (xml.HasAttributes)
					{
						while (xml.MoveToNextAttribute())
						{
							// A fill element ignores all of its attributes. A pause element only
							// understands duration and mode. Everything else goes to the values
							// collection or the _pause parsing.
							if (!this.fill)
							{
								if (this.pause)
								{
									// Duration is parsed with the invariant culture and a failure
									// leaves it unchanged. Mode accepts i/in, o/out or c/center,
									// and any other mode text keeps the default PauseMode.
									switch (xml.Name.ToLower(CultureInfo.InvariantCulture))
									{
										case "d":
										case "duration":
											try
											{
												this.duration = Single.Parse(xml.Value, CultureInfo.InvariantCulture);
											}
											catch
											{ }
											break;
										case "m":
										case "mode":
											switch (xml.Value.ToLower(CultureInfo.InvariantCulture).Trim())
											{
												case "i":
												case "in":
													this.pauseMode = PauseMode.In;
													break;
												case "o":
												case "out":
													this.pauseMode = PauseMode.Out;
													break;
												case "c":
												case "center":
													this.pauseMode = PauseMode.Center;
													break;
											}
											break;
									}
								}
								else
								{
									if (this.values == null)
										this.values = new NameValueCollection();

									// _pause holds "duration;itemOffset;centerOffset", and commas
									// are first turned into dots. For example "2,5;1" becomes
									// "2.5;1", giving duration 2.5 and item offset 1, with center
									// offset staying 0. A field that fails TryParse becomes 0.
									if (xml.Name.Equals("_pause", System.StringComparison.InvariantCultureIgnoreCase))
									{
										this.specialItemPause = true;
										this.specialItemOffset = 0;
										this.specialCenterOffset = 0;

										string[] arr = xml.Value.Replace(',', '.').Split(';');
										if (arr.Length > 0)
											float.TryParse(arr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out this.duration);
										if (arr.Length > 1)
											float.TryParse(arr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out this.specialItemOffset);
										if (arr.Length > 2)
											float.TryParse(arr[2], NumberStyles.Float, CultureInfo.InvariantCulture, out this.specialCenterOffset);
									}
									else
									{
										this.values[xml.Name] = xml.Value;
									}
								}
							}
						}
					}

					// Negative durations from either syntax are clamped, so a pause never counts
					// backwards.
					if (this.duration < 0)
						this.duration = 0;
				}
				else
				{
					throw new XmlException ("need element");
				}
			}

			/// <summary>
			/// Renders as name( key="value", key2="value2" ). Pause and fill items show only their
			/// name with empty brackets because they keep no values.
			/// </summary>
			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("{0}( ", this.name);
				if (this.values != null)
				{
					bool first = true;
					for (int i = 0; i < this.values.Count; i++)
					{
						if (!first)
							sb.Append(", ");
						sb.AppendFormat("{0}=\"{1}\"", this.values.Keys[i], this.values[i]);
						first = false;
					}
				}
				sb.Append(" )");
				return sb.ToString();
			}
		}

		#region Controller
		/// <summary>
		/// Per arrange component state: one InnerController per root arrange node (Index == -1)
		/// reported for the current tree, all fed the same data and advanced together.
		/// </summary>
		class Controller : IDisposable
		{
			private Ticker ticker;
			public IArrangeComponent ac;
			private AbsTree tree;
			private int treeGeneration;
			private ArrayList innerList = new ArrayList();

			public Controller(Ticker ticker, IArrangeComponent ac)
			{
				this.ticker = ticker;
				this.ac = ac;
			}

			/// <summary>
			/// Reports only the first inner controller's queue length, or 0 when there is none.
			/// </summary>
			public int QueuedItems
			{
				get { return (this.innerList.Count > 0) ? ((InnerController)this.innerList[0]).QueuedItems : 0; }
			}

			/// <summary>
			/// Nodes whose Index is not -1 are ignored. A different tree instance, or the same tree
			/// at a new Generation, disposes every existing inner controller before the node is
			/// added. A node already known by reference is not added twice.
			/// </summary>
			public void AdviseAbsNode(AbsTree tree, IArrangeAbs abs)
			{
				if (abs.Index == -1)
				{
					if (!Object.ReferenceEquals(this.tree, tree) || this.treeGeneration != tree.Generation)
					{
						foreach (InnerController c in this.innerList)
						{
							c.Dispose();
						}
						this.innerList.Clear();
						this.tree = tree;
						this.treeGeneration = tree.Generation;
					}

					foreach (InnerController c in this.innerList)
					{
						if (Object.ReferenceEquals(c.abs, abs))
							return;
					}

					this.innerList.Add(new InnerController(this, abs));
				}
			}
			public void Continue()
			{
				foreach (InnerController c in this.innerList)
				{
					c.Continue();
				}
			}
			public void Reset()
			{
				foreach (InnerController c in this.innerList)
				{
					c.ResetByUser();
				}
			}
			public void NewData(TickerItem [] tis)
			{
				foreach (InnerController c in this.innerList)
				{
					c.NewData(tis);
				}
			}
			public void RepeatData()
			{
				foreach (InnerController c in this.innerList)
				{
					c.RepeatData();
				}
			}
			/// <summary>
			/// Advances every inner controller first, then asks the arrange component to rearrange
			/// once with all shifts applied.
			/// </summary>
			public void GenerateValue(VRenderer renderer, VDevice device)
			{
				foreach (InnerController c in this.innerList)
				{
					c.GenerateValue(renderer, device);
				}
				this.ac.ReArrange();
			}

			public void Dispose()
			{
				if (innerList != null)
					foreach (InnerController c in innerList)
						c.Dispose();
			}

			/// <summary>
			/// Owns the scroll position of one arrange node and decides which child nodes are
			/// shown. A node sits in exactly one of two lists: active (in display order, mixed with
			/// pause and fill markers) or available (ready to be taken). Queued TickerItems select
			/// which available node is taken next.
			/// </summary>
			private class InnerController : IArrangeController, IDisposable
			{
				private Controller ctrl;
				public IArrangeAbs abs;
				/// <summary>
				/// Signed offset passed to abs.SetShift on the axis chosen by the ticker direction.
				/// </summary>
				private float shift;
				/// <summary>
				/// Zero means running. NaN means paused until Continue. A positive value is the
				/// remaining pause, counted down in VRenderer.RendererUpTime units.
				/// </summary>
				private double pauseEnds;
				private TickerItem[] lastTis;

				private ArrayList active = new ArrayList();
				private ArrayList available = new ArrayList();
				/// <summary>
				/// NaN until the first GenerateValue, so the first time-based step is 0 instead of
				/// a jump from the renderer's start.
				/// </summary>
				private double lastTime = double.NaN;
				private ArrayList tickerItems = new ArrayList();

				/// <summary>
				/// Attaching itself as the node's controller and moving every child into available
				/// is the starting state. Each child begins with BlockedInternal 0 and the Blocking
				/// group marked invalid.
				/// </summary>
				public InnerController(Controller ctrl, IArrangeAbs abs)
				{
					this.ctrl = ctrl;
					this.abs = abs;
					this.abs.Controller = this;

					available.AddRange(this.abs.GetAllItems());
					foreach (AbsNodeBase b in available)
					{
						b.BlockedInternal = 0;
						b.InvalidGroups |= AbsGroup.Blocking;
					}
				}

				#region Member Methods

				public void AdjustShift(float offset)
				{
					this.SetShift(-offset);
				}

				/// <summary>
				/// NaN requests an indefinite pause. Any other value, including 0 or a negative
				/// one, is stored as the remaining time, and only positive values hold the ticker
				/// back.
				/// </summary>
				public void Pause(float duration)
				{
					if (Single.IsNaN(duration))
					{
						this.pauseEnds = Double.NaN;
					}
					else
					{
						this.pauseEnds = duration;
					}
				}

				public void Continue()
				{
					this.pauseEnds = 0;
				}

				/// <summary>
				/// Decreasing directions start at +width and increasing ones at -width. For
				/// example, width 10 with Right_Left starts the shift at 10 and lets it fall toward
				/// and past 0. Any pending pause is cleared.
				/// </summary>
				public void Reset()
				{
					switch (this.ctrl.ticker.direction)
					{
						case ControlDirection.Right_Left:
						case ControlDirection.Top_Down:
						case ControlDirection.Far_Near:
							this.shift = this.ctrl.ticker.width;
							break;
						default:
							this.shift = -(this.ctrl.ticker.width);
							break;
					}
					this.pauseEnds = 0;
				}

				/// <summary>
				/// Blocks every node in both lists with BlockedInternal 1 without moving any of
				/// them between the lists.
				/// </summary>
				public void DeactivateAll ()
				{
					foreach (object o in this.active)
					{
						AbsNodeBase b = o as AbsNodeBase;

						if (b != null)
						{
							b.BlockedInternal = 1;
							b.InvalidGroups |= AbsGroup.Blocking;
						}
					}
					foreach (object o in this.available)
					{
						AbsNodeBase b = o as AbsNodeBase;

						if (b != null)
						{
							b.BlockedInternal = 1;
							b.InvalidGroups |= AbsGroup.Blocking;
						}
					}
				}

				/// <summary>
				/// An indefinite pause freezes the shift. A timed pause subtracts the elapsed
				/// uptime each call, and while time remains no step is taken. Once it runs out,
				/// movement resumes in the same call. For example, pauseEnds 3 with frames 1 apart
				/// holds for two calls and moves on the third.
				/// </summary>
				public void GenerateValue(VRenderer renderer, VDevice device)
				{
					bool generateValue = true;
					if (Double.IsNaN(this.pauseEnds))
					{
						// pause ..
						generateValue = false;
					}
					else
					{
						if (this.pauseEnds > 0 && !Double.IsNaN(this.lastTime))
						{
							double delta = VRenderer.RendererUpTime - this.lastTime;
							this.pauseEnds -= delta;
							if (this.pauseEnds > 0)
							{
								this.lastTime = VRenderer.RendererUpTime;
								generateValue = false;
							}
							else
								this.pauseEnds = 0;
						}
					}

					float step = 0;
					if (generateValue)
					{
						// TimeBased moves speed times elapsed uptime, for example speed 2 over 0.5
						// gives 1.0. FrameBased moves speed / 10 per call whatever the elapsed
						// time, so the default speed 1 gives 0.1 per frame. Speed was clamped to
						// at least 0 during validation.
						switch (this.ctrl.ticker.speedMode)
						{
							case TickerSpeedMode.TimeBased:
								if (!Double.IsNaN(this.lastTime))
								{
									double delta = VRenderer.RendererUpTime - this.lastTime;
									step = ((this.ctrl.ticker.speed) * ((float)delta));
								}
								break;
							case TickerSpeedMode.FrameBased:
								step = this.ctrl.ticker.speed / 10;
								break;
						}
					}
					this.lastTime = VRenderer.RendererUpTime;
					this.SetShift(step);
				}

				/// <summary>
				/// Right_Left, Top_Down and Far_Near subtract the step, while the opposite
				/// directions add it, each on its own axis. An unknown direction pins the node at
				/// the origin without changing shift.
				/// </summary>
				private void SetShift(float step)
				{
					switch (this.ctrl.ticker.direction)
					{
						case ControlDirection.Right_Left:
							this.shift -= step;
							abs.SetShift(this.shift, 0, 0);
							break;
						case ControlDirection.Left_Right:
							this.shift += step;
							abs.SetShift(this.shift, 0, 0);
							break;
						case ControlDirection.Top_Down:
							this.shift -= step;
							abs.SetShift(0, this.shift, 0);
							break;
						case ControlDirection.Bottom_Up:
							this.shift += step;
							abs.SetShift(0, this.shift, 0);
							break;
						case ControlDirection.Far_Near:
							this.shift -= step;
							abs.SetShift(0, 0, this.shift);
							break;
						case ControlDirection.Near_Far:
							this.shift += step;
							abs.SetShift(0, 0, this.shift);
							break;
						default:
							abs.SetShift(0, 0, 0);
							break;
					}
				}

				#endregion Member Methods

				#region IArrangeController Members

				ControlDirection IArrangeController.Direction { get { return this.ctrl.ticker.direction; } }
				int IArrangeController.ActiveCount { get { return (this.active != null) ? this.active.Count : 0; } }
				ArrangeSorting IArrangeController.Sorting { get { return this.ctrl.ticker.sorting; } }

				/// <summary>
				/// Moves the shift back against the direction of travel by the given amount. An
				/// unknown direction leaves it unchanged.
				/// </summary>
				public void Reduce(float reduce)
				{
					switch (this.ctrl.ticker.direction)
					{
						case ControlDirection.Right_Left:
						case ControlDirection.Top_Down:
						case ControlDirection.Far_Near:
							this.shift += reduce;
							break;
						case ControlDirection.Left_Right:
						case ControlDirection.Bottom_Up:
						case ControlDirection.Near_Far:
							this.shift -= reduce;
							break;
					}
				}

				public float Width { get { return this.ctrl.ticker.width; } }

				/// <summary>
				/// Only Foreward and Backward render anything. Any other sorting value, including
				/// None, draws no active nodes here. Pause and fill markers in the list are
				/// skipped.
				/// </summary>
				public void RenderActive(VRenderer renderer, VDevice device, VRenderContext context)
				{
					switch (this.ctrl.ticker.sorting)
					{
						case ArrangeSorting.Foreward:
							for (int i = 0; i < this.active.Count; i++)
							{
								if (this.active[i] is AbsNodeBase)
									((AbsNodeBase)(this.active[i])).Render(renderer, device, context);
							}
							break;
						case ArrangeSorting.Backward:
							for (int i = this.active.Count - 1; i >= 0; i--)
							{
								if (this.active[i] is AbsNodeBase)
									((AbsNodeBase)(this.active[i])).Render(renderer, device, context);
							}
							break;
					}
				}

				/// <summary>
				/// A SpecialItemPause is unwrapped first, so the node it carries is the one handed
				/// back to available. Non-node entries such as pause markers are only removed from
				/// active. Returned nodes get BlockedInternal 1.
				/// </summary>
				public void PutAbs(object abs)
				{
					if (abs == null)
						return;
					if (abs is SpecialItemPause)
					{
						abs = ((SpecialItemPause)abs).AbsNodeBase;
					}
					this.active.Remove(abs);
					if (abs is AbsNodeBase)
					{
						this.available.Add(abs);
						AbsNodeBase a = (AbsNodeBase)abs;
						a.BlockedInternal = 1;
						a.InvalidGroups |= AbsGroup.Blocking;
					}
				}

				/// <summary>
				/// Grows the active list until the requested index exists, then returns that entry.
				/// Returns null when no node is available or the queue cannot supply one. With
				/// DataMode None, available nodes are simply taken in list order. Otherwise each
				/// queued item picks a node by its target's name.
				/// </summary>
				public object GetAbs(int index, int blockInternalValue = -1)
				{
					while (index >= active.Count)
					{
						if (ctrl.ticker.dataMode == TickerDataMode.None)
						{
							if (this.available.Count == 0)
								return null;

							AbsNodeBase b = (AbsNodeBase)this.available[0];
							this.available.RemoveAt(0);
							this.active.Add(b);
							b.BlockedInternal = blockInternalValue;
							b.InvalidGroups |= AbsGroup.Blocking;
						}
						else
						{
							if (this.available.Count == 0)
								return null;

							// An empty queue flags both underrun and empty on the ticker.
							// Validation turns these into the Underrun event and the Empty output.
							if (this.tickerItems.Count == 0)
							{
								this.ctrl.ticker.underrun = true;
								this.ctrl.ticker.empty = true;
								return null;
							}
							this.ctrl.ticker.empty = false;

							bool found = false;
							do
							{
								TickerItem ti = (TickerItem)this.tickerItems[0];
								this.tickerItems.RemoveAt(0);

								// Underrun is flagged as soon as the remaining queue drops below
								// threshold. For example, with threshold 1 and one queued item,
								// taking it leaves 0 and flags underrun before the list runs dry.
								if (this.tickerItems.Count < this.ctrl.ticker.threshold)
									this.ctrl.ticker.underrun = true;

								// Pause and fill markers are added to active without setting
								// found, so the loop keeps dequeuing until a real node is placed
								// or the queue runs out.
								if (ti.Pause)
								{
									PauseItem pi = new PauseItem(ti.Duration, ti.Mode);
									this.active.Add(pi);
								}
								else if (ti.Fill)
								{
									FillItem fi = new FillItem();
									this.active.Add(fi);
								}
								else
								{
									// from available
									for (int i = 0; i < this.available.Count; i++)
									{
										// The first available node whose target name matches is
										// taken. An item that matches no available node has
										// already been dequeued and is dropped.
										AbsNodeBase b = (AbsNodeBase)this.available[i];
										IArrangeAbs abs = b as IArrangeAbs;
										if (abs != null && abs.Target.Name == ti.Name)
										{
											// Measured before the node is added, so TickerFirstIn
											// fires only when this node is the first entry in an
											// empty active list.
											bool start_event = ((IArrangeController)this).ActiveCount == 0;

											this.available.RemoveAt(i);

											if (ti.SpecialItemPause)
											{
												// its the first defined "special" item pause tag
												this.active.Add(new SpecialItemPause
												{
													Duration = ti.Duration,
													ItemOffset = ti.SpecialItemOffset,
													CenterOffset = ti.SpecialCenterOffset,
													AbsNodeBase = b
												});
											}
											else
											{
												this.active.Add(b);
											}

											b.BlockedInternal = blockInternalValue;
											b.InvalidGroups |= AbsGroup.Blocking;
											found = true;

											// Item properties are applied to the target before the
											// TickerIn events fire, so handlers see the new
											// values.
											ti.SetProperties(abs.Target);

											abs.FireEvent("TickerIn");
											if (start_event)
												abs.FireEvent("TickerFirstIn");
											break;
										}
									}
								}
							} while (!found && this.tickerItems.Count > 0);

							if (!found)
								return null;
						}
					}
					return (active[index]);
				}

				/// <summary>
				/// Clears active from the index onward. Nodes go back to the front of available in
				/// their original order, for example B and C return as [B, C, ...old], so they are
				/// the next ones taken. Pause and fill markers are discarded.
				/// </summary>
				public void DeactivateFromIndex(int index)
				{
					int ins = 0;
					while (index < this.active.Count)
					{
						AbsNodeBase b = this.active[index] as AbsNodeBase;
						if (b != null)
						{
							this.active.RemoveAt(index);
							this.available.Insert(ins++, b);

							b.BlockedInternal = 1;
							b.InvalidGroups |= AbsGroup.Blocking;
						}
						else // pauses etc
						{
							this.active.RemoveAt(index);
						}
					}
				}

				#endregion IArrangeController Members

				/// <summary>
				/// Does nothing in DataMode None. Otherwise it empties the queue and returns every
				/// active entry through PutAbs, one at a time from the head.
				/// </summary>
				public void ResetByUser()
				{
					if (this.ctrl.ticker.dataMode == TickerDataMode.None)
						return;

					this.tickerItems.Clear();

					while (active.Count > 0)
					{
						((IArrangeController)this).PutAbs(active[0]);
					}
				}

				public int QueuedItems { get { return this.tickerItems.Count; } }

				/// <summary>
				/// Null or empty arrays are ignored and do not replace the data kept for
				/// RepeatData.
				/// </summary>
				public void NewData(TickerItem[] tis)
				{
					if (ctrl.ticker.dataMode == TickerDataMode.None)
						return;
					if (tis == null || tis.Length == 0)
						return;

					CheckLimits(tis.Length);
					this.tickerItems.AddRange(tis);
					this.lastTis = tis;
				}

				/// <summary>
				/// Appends the last non-empty data again. Loop mode calls this on underrun, which
				/// restarts the same sequence.
				/// </summary>
				public void RepeatData()
				{
					if (this.lastTis != null)
					{
						this.CheckLimits(this.lastTis.Length);
						this.tickerItems.AddRange(this.lastTis);
					}
				}

				private const int MAX_ARRAY_LENGTH = 10000;

				/// <summary>
				/// Keeps the queue near MAX_ARRAY_LENGTH by dropping from the end of the queue (the
				/// most recently added items) before new ones are appended. For example, 9995
				/// queued plus 10 new exceeds 10000, so the last 10 are removed and the total
				/// returns to 9995.
				/// </summary>
				private void CheckLimits(int newItemsLength)
				{
					if (this.tickerItems == null || newItemsLength < 1)
						return;

					if (this.tickerItems.Count + newItemsLength > MAX_ARRAY_LENGTH)
					{
						int n = Math.Min(newItemsLength, this.tickerItems.Count);
						this.tickerItems.RemoveRange(this.tickerItems.Count - n, n);
					}
				}

				/// <summary>
				/// Detaches from the arrange node. Controller.AdviseAbsNode relies on this when a
				/// tree change replaces the inner controllers.
				/// </summary>
				public void Dispose()
				{
					this.abs.Controller = null;
				}
			}
		}
		#endregion

		public enum TickerSpeedMode
		{
			TimeBased = 0,
			FrameBased = 1,
		}

		public enum TickerDataMode
		{
			None,
			Single,
			Loop,
		}

		VStaticEvent _Underrun;
		VStaticMethod _Continue;
		VStaticMethod _Reset;

		protected VBoolean _Empty;
		protected VController<IArrange> _Control;
		protected VInt32 _QueuedItems;
		protected VInt32 _Direction;
		protected VInt32 _SpeedMode;
		protected VInt32 _Sorting;
		protected VSingle _Speed;
		protected VSingle _Width;
		protected VString _Data;
		protected VInt32 _DataMode;
		protected VInt32 _Threshold;

		ControlDirection direction;
		ArrangeSorting sorting;
		float speed;
		float width;
		TickerSpeedMode speedMode;
		TickerDataMode dataMode;
		int threshold;

		string lastData;
		bool underrun;
		/// <summary>
		/// Starts true and is forced true again after loading. It becomes false only once GetAbs
		/// finds queued data.
		/// </summary>
		bool empty = true;
		/// <summary>
		/// On the first validation that includes group A with a data mode set, lastData takes the
		/// current Data. The group B check then sees no change, so that initial text is not queued.
		/// </summary>
		bool after_first_validation;
		/// <summary>
		/// Limits Underrun to one firing per unbroken run of underrun passes. It clears on the
		/// first group Z pass without underrun.
		/// </summary>
		bool underrun_fired;

		Hashtable arrangeComponents;

		/// <summary>
		/// Groups: A carries settings, B the Data text and z the published outputs. SpeedMode
		/// starts at 1 and DataMode at 0. Empty starts true and Threshold at 1.
		/// </summary>
		public Ticker(VSite site, string name) : base(site, name)
		{
			_Control = new VController<IArrange>(BGroup.a, this, null);
			_Control.Value = this;

			_Direction = new VInt32(BGroup.A, this, 0);
			this._Direction.Favored = true;

			_Empty = new VBoolean(BGroup.z, this, true);

			_Sorting = new VInt32(BGroup.A, this, 0);
			_Speed = new VSingle(BGroup.A, this, 1.0f);
			_Speed.Favored = true;
			_SpeedMode = new VInt32(BGroup.A, this, 1);
			_Width = new VSingle(BGroup.A, this, 10.0f);
			this._Width.Favored = true;

			_Data = new VString(BGroup.B, this, "");
			_DataMode = new VInt32(BGroup.A, this, 0);
			_Threshold = new VInt32(BGroup.A, this, 1);

			_Underrun = new VStaticEvent(BGroup.b, this, "Underrun", "Data");
			_Continue = new VStaticMethod(BGroup.A, this, "Continue", "Continue", false);
			_Reset = new VStaticMethod(BGroup.A, this, "Reset", "Reset", false);

			_QueuedItems = new VInt32(BGroup.z, this, 0);
		}

		#region Componentens

		/// <summary>
		/// Resumes every inner controller by clearing any timed or indefinite pause.
		/// </summary>
		[Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Control_NextSlide")]
		void Continue(object sender, EventArgs e)
		{
			if (this.arrangeComponents != null)
			{
				foreach (Controller c in this.arrangeComponents.Values)
				{
					c.Continue();
				}
			}
		}

		/// <summary>
		/// Clears each inner controller's queue and returns its active entries to available. It has
		/// no effect in DataMode None.
		/// </summary>
		[Zalrafen.Designer.Shared.ManagedIcon("AppIcons.Misc.Reset")]
		void Reset(object sender, EventArgs e)
		{
			if (this.arrangeComponents != null)
			{
				foreach (Controller c in this.arrangeComponents.Values)
				{
					c.Reset();
				}
			}
		}

		#endregion

		[VBindable(VBindableSupport.Source)]
		[VCategory("Control")]
		public bool Empty { get { return _Empty.Value; } }
		[VBindable(VBindableSupport.Source)]
		[VCategory("Control")]
		public IArrange Control { get { return _Control.Value; } }
		[VBindable(VBindableSupport.Source)]
		[VCategory("Control")]
		public int QueuedItems { get { return _QueuedItems.Value; } }

		[VCategory("Control")]
		[DefaultValue(ControlDirection.Right_Left)]
		[VBindable]
		public ControlDirection Direction { get { return (ControlDirection)_Direction.Value; } set { _Direction.SetValue((int)value); } }
		[VCategory("Control")]
		[DefaultValue(TickerSpeedMode.FrameBased)]
		[VBindable]
		public TickerSpeedMode SpeedMode { get { return (TickerSpeedMode)_SpeedMode.Value; } set { _SpeedMode.SetValue((int)value); } }
		[VCategory("Control")]
		[DefaultValue(ArrangeSorting.None)]
		[VBindable]
		public ArrangeSorting Sorting { get { return (ArrangeSorting)_Sorting.Value; } set { _Sorting.SetValue((int)value); } }
		[VCategory("Control")]
		[DefaultValue(1.0f)]
		[VBindable]
		[MinMax(0.0f)]
		public float Speed { get { return _Speed.Value; } set { _Speed.SetValue(value); } }
		[VCategory("Control")]
		[DefaultValue(10.0f)]
		[VBindable]
		[MinMax(0.0f)]
		public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }

		[VCategory("Data")]
		[DefaultValue("")]
		[VBindable]
		[TextEditor(VTextType.XML, false)]
		[System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[TickerData]
		public string Data { get { return _Data.Value; } set { _Data.SetValue(value); } }
		[VCategory("Data")]
		[DefaultValue(TickerDataMode.None)]
		[VBindable]
		public TickerDataMode DataMode { get { return (TickerDataMode)_DataMode.Value; } set { _DataMode.SetValue((int)value); } }
		[VCategory("Data")]
		[DefaultValue(1)]
		[VBindable]
		[MinMax(1)]
		public int Threshold { get { return _Threshold.Value; } set { _Threshold.SetValue(value); } }


		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.Z; } }

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version and write order must match Deserialize exactly. Adding a member means
			// extending both in the same position.
			serializer.WriteVersion((Byte) 7);

			serializer.Write(_Control);

			serializer.Write(_Direction);
			serializer.Write(_Speed);
			serializer.Write(_Width);

			serializer.Write(_Sorting);
#pragma warning disable
			serializer.Write(_SpeedMode);

			serializer.Write(_Data);
			serializer.Write(_DataMode);
			serializer.Write(_Threshold);
#pragma warning restore
			serializer.Write(_Underrun);
			serializer.Write(_Continue);
			serializer.Write(_Empty);
			serializer.Write(_Reset);

			serializer.Write(_QueuedItems);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion((Byte) 7);

			this._Control = (VController<IArrange>)deserializer.ReadObject();

			this._Direction = (VInt32)deserializer.ReadObject();
			this._Speed = (VSingle)deserializer.ReadObject();
			this._Width = (VSingle)deserializer.ReadObject();

			this._Sorting = (VInt32)deserializer.ReadObject();
			this._SpeedMode = (VInt32)deserializer.ReadObject();

			this._Data = (VString)deserializer.ReadObject();
			this._DataMode = (VInt32)deserializer.ReadObject();
			this._Threshold = (VInt32)deserializer.ReadObject();

			this._Underrun = (VStaticEvent)deserializer.ReadObject();
			this._Continue = (VStaticMethod)deserializer.ReadObject();
			this._Empty = (VBoolean)deserializer.ReadObject();
			// The runtime flag is not stored, so a loaded ticker counts as empty until data is
			// taken from a queue.
			this.empty = true;

			this._Reset = (VStaticMethod)deserializer.ReadObject();

			this._QueuedItems = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// The deserialized Control output is pointed back at this instance before base
		/// deserialization finishes.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			this._Control.SetValueByOwner(this);
			base.OnDeserialization(sender);
		}

		/// <summary>
		/// Group A clamps speed and width to at least 0 and threshold to at least 1. Group B
		/// reparses Data only when the text differs from the last seen value, so unchanged text
		/// does not queue again. Group Z runs only once an arrange component is registered. It adds
		/// BGroup.z to the result whenever Empty or QueuedItems changes.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != BGroup.None)
			{
				this.direction = Direction;
				this.sorting = Sorting;
				this.speed = _Speed.Value;
				if (this.speed < 0.0f)
					this.speed = 0.0f;

				this.speedMode = SpeedMode;

				this.width = _Width.Value;
				if (this.width < 0.0f)
					this.width = 0.0f;

				this.dataMode = DataMode;

				if (!after_first_validation && this.dataMode != TickerDataMode.None)
				{
					lastData = _Data.Value;
				}

				this.threshold = _Threshold.Value;
				if (this.threshold < 1)
					this.threshold = 1;
			}

			if ((groups & BGroup.B) != BGroup.None)
			{
				string data = _Data.Value;

				if (data != lastData)
				{
					lastData = data;
					TickerItem[] tiarr = null;
					try
					{
						tiarr = TickerItem.FromString(_Data.Value);
					}
					catch
					{
					}

					if (this.arrangeComponents != null)
					{
						foreach (Controller c in this.arrangeComponents.Values)
						{
							c.NewData(tiarr);
						}
					}
				}
			}

			if ((groups & BGroup.Z) != BGroup.None && this.arrangeComponents != null)
			{
				#region Generate/Update Ouput

				// Each iteration overwrites qi, so QueuedItems reports the last controller
				// visited.
				int qi = 0;
				if (this.arrangeComponents != null)
				{
					foreach (Controller c in this.arrangeComponents.Values)
					{
						c.GenerateValue(renderer, device);
						qi = c.QueuedItems;
					}
				}

				// Underrun is cleared every pass. In Loop mode the last data is re-queued on every
				// underrun pass, even when the event is suppressed as already fired.
				if (underrun)
				{
					underrun = false;
					if (!underrun_fired)
					{
						_Underrun.EnqueueFire(EventArgs.Empty);
						underrun_fired = true;
					}
					if (this.dataMode == TickerDataMode.Loop)
					{
						if (this.arrangeComponents != null)
						{
							foreach (Controller c in this.arrangeComponents.Values)
							{
								c.RepeatData();
							}
						}
					}
				}
				else
				{
					underrun_fired = false;
				}

				if (_Empty.SetValue(empty))
					groups |= BGroup.z;
				if (_QueuedItems.SetValue(qi))
					groups |= BGroup.z;
				#endregion
			}

			after_first_validation = true;
			return groups;
		}

		#region IArrange Member

		/// <summary>
		/// Creates at most one Controller per arrange component, and registering the same component
		/// again keeps the existing one.
		/// </summary>
		void IArrange.Register(IArrangeComponent ac)
		{
			if (ac == null)
				return;
			if (this.arrangeComponents == null)
				this.arrangeComponents = new Hashtable();

			Controller c = (Controller)this.arrangeComponents[ac];
			if (c == null)
			{
				c = new Controller(this, ac);
				this.arrangeComponents.Add(ac, c);
			}
		}

		void IArrange.Unregister(IArrangeComponent ac)
		{
			if (ac == null)
				return;

			Controller c = (Controller)this.arrangeComponents[ac];
			if (c != null)
				c.Dispose();
			this.arrangeComponents.Remove(ac);
		}

		/// <summary>
		/// Notices for components that were never registered are ignored.
		/// </summary>
		void IArrange.AdviseAbsNode(AbsTree tree, IArrangeComponent ac, IArrangeAbs abs)
		{
			if (ac == null || abs == null)
				return;

			Controller c = (Controller)this.arrangeComponents[ac];
			if (c != null)
				c.AdviseAbsNode(tree, abs);
		}
		#endregion

		#region IVertigoTicker Members

		/// <summary>
		/// Maps each named component linked from any registered arrange component's outputs to a
		/// table of its browsable property descriptors keyed by name. Each arrange component is
		/// cast to VSingleLinkable.
		/// </summary>
		public Hashtable GetVirtualPropertyNames()
		{
			Hashtable h = new Hashtable();
			foreach (Controller c in this.arrangeComponents.Values)
			{
				foreach (VLink link in ((VSingleLinkable) c.ac).Out)
				{
					string comp = link.Target.Name;
					if (comp != null && comp !="")
					{
						Hashtable props = (Hashtable)h[comp];
						if (props == null)
						{
							props = new Hashtable();
							h[comp] = props;
						}

						foreach (System.ComponentModel.PropertyDescriptor p in link.Target.Properties)
						{
							VPropertyDescriptor vp = p as VPropertyDescriptor;
							if (vp != null && vp.IsBrowsable)
							{
								props[vp.Name] = vp;
							}
						}
					}
				}
			}
			return h;
		}

		#endregion
	}
}
