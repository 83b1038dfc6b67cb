/*
 * Scrolls the nodes of registered arrange components along one axis and, when a data mode is set,
 * picks which nodes appear from a queue of items parsed from the XML in Data. The Ticker keeps one
 * Controller per registered IArrangeComponent, and each Controller keeps one InnerController per
 * advised arrange node whose Index is -1 in the current tree. In ValidateComponent2 the CFGRender
 * pass copies and clamps the bound properties into plain fields. The CFGData pass parses changed
 * Data and appends the items to every inner queue. The AKTProcess pass advances each shift and
 * then calls ReArrange. Inner controllers set the shared underrun and empty flags while handing
 * out nodes, and the Ticker reads them after each process pass to fire Underrun, refresh Empty
 * and, in Loop mode, queue the last data again.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing.Design;
using System.Xml;
using System.Xml.XPath;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Lib.Storage;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Exposes itself as IArrange through the Control property and keeps one Controller per
    /// registered arrange component in arrangeComponents.
    /// </summary>
    [Serializable()]
    [ClassIcon("Icons.Ticker.png", "Zalrafen.Nodes.Design")]
    [Category("World")]
    [Sort(30)]
	[VToolBoxItem("Ticker", "Ticker", "Icons.Ticker.png", "Zalrafen.Nodes.Design", ParentItem = typeof(Arrange))]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Ticker : VComponent, IValueGenerator, IArrange, IVertigoTicker
    {
        /// <summary>
        /// Enqueued from ValidateComponent2 at the start of each unbroken run of passes that report
        /// an underrun.
        /// </summary>
        VStaticEvent _Underrun;
        /// <summary>
        /// Paired with the Continue(sender, e) handler below, which lifts pauses on every inner
        /// controller.
        /// </summary>
        VStaticMethod _Continue;
        /// <summary>
        /// Paired with the Reset(sender, e) handler below, which empties queues and returns every
        /// active node.
        /// </summary>
        VStaticMethod _Reset;

		/// <summary>
		/// Selects how far the shift moves on each process pass.
		/// </summary>
		public enum TickerSpeedMode
		{
			/// <summary>
			/// The step is speed times the renderer uptime elapsed since the previous pass, so the
			/// first pass after creation moves nothing.
			/// </summary>
			TimeBased,
			/// <summary>
			/// A fixed step of speed / 10 on each pass; the default speed of 1 moves 0.1 per pass.
			/// </summary>
			FrameBased
		}

        /// <summary>
        /// Selects where the active nodes come from.
        /// </summary>
        public enum TickerDataMode
        {
            /// <summary>
            /// Data is ignored and the available nodes are activated in the order the arrange node
            /// supplied them.
            /// </summary>
            None,
            /// <summary>
            /// Queued items are used once; once consumed, new items arrive only when Data changes.
            /// </summary>
            Single,
			/// <summary>
			/// On underrun the last data set received is appended to the queue again.
			/// </summary>
			Loop
		}

        /// <summary>
        /// One element of the Data XML: either a pause (element named pause, in any case) with a
        /// duration and a mode, or a reference by target name to an arranged node, plus property
        /// values to set on that node.
        /// </summary>
        public class TickerItem
        {
            private string name;
            /// <summary>
            /// Attribute values of a non-pause element, created on first write, so an item without
            /// attributes keeps it null.
            /// </summary>
            private System.Collections.Specialized.NameValueCollection values;
            private bool pause;
            /// <summary>
            /// Pause length; XML parsing never leaves it negative.
            /// </summary>
            private float duration;
            private PauseMode pauseMode;

            public bool Pause
            {
                get { return pause; }
            }

            public PauseMode Mode
            {
                get { return pauseMode; }
            }

            public float Duration
            {
                get { return duration; }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            /// <summary>
            /// The getter returns null while nothing is stored; the setter creates the collection
            /// on first use and replaces an existing value under the same name.
            /// </summary>
            public string this[string name]
            {
                get
                {
                    if (values == null)
                        return null;
                    return values[name];
                }
                set
                {
                    if (values == null)
                        values = new System.Collections.Specialized.NameValueCollection();
                    values[name] = value;
                }
            }

            /// <summary>
            /// False only while no values collection exists.
            /// </summary>
            public bool HasValues
            {
                get
                {
                    return values != null && values.Count >= 0;
                }
            }

            /// <summary>
            /// Looks up each stored name in the properties of c and, when it is a
            /// VPropertyDescriptor, converts the string with the invariant culture and sets it.
            /// Unknown names are skipped, and a failing conversion is swallowed for that property
            /// only, so the remaining values are still applied.
            /// </summary>
            public void SetProperties(VComponent c)
            {
                if (!HasValues)
                    return;
                for (int i = 0; i < values.Count; i++)
                {
                    try
                    {
                        VPropertyDescriptor prop = c.Properties[values.Keys[i]] as VPropertyDescriptor;
                        if (prop != null)
                            prop.SetValue(c, VConvert.ChangeType(values[i], prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Every element node in str becomes an item in document order, the root and nested
            /// elements alike. For example, &lt;list&gt;&lt;a x="1"/&gt;&lt;pause
            /// d="2"/&gt;&lt;/list&gt; gives three items: list, a and pause. Malformed or null
            /// input stops the parse silently and returns the items read so far, so bad data gives
            /// a shorter or empty array rather than an exception.
            /// </summary>
            public static TickerItem[] FromString(string str)
            {
                ArrayList list = new ArrayList();
                try
                {
                    XmlTextReader xr = new XmlTextReader(new System.IO.StringReader(str));
                    // A null resolver keeps the reader from fetching any external resource the
                    // text refers to.
                    xr.XmlResolver = null;
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element)
                        {
                            TickerItem ti = new TickerItem(xr);
                            list.Add(ti);
                        }
                    }
                }
                catch
                {
                }
                return (TickerItem[])list.ToArray(typeof(TickerItem));
            }

            /// <summary>
            /// Creates a plain item with no values and no pause.
            /// </summary>
            public TickerItem(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Precondition: the reader must be on an element; any other node type throws
            /// XmlException. The reader is left on the element's last attribute.
            /// </summary>
            public TickerItem(XmlReader xml)
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    name = xml.Name;

                    // Pause detection ignores case, so Pause and PAUSE also count.
                    if (Name.ToLower() == "pause")
                        pause = true;

                    if (xml.HasAttributes)
                    {
                        while (xml.MoveToNextAttribute())
                        {
                            // For a pause only d/duration and m/mode are read; other attributes
                            // are ignored and not stored.
                            if (pause) switch (xml.Name.ToLower())
                                {
                                    case "d":
                                    case "duration":
                                        // An unparsable duration leaves it at 0, which means no
                                        // wait.
                                        try { duration = float.Parse(xml.Value, System.Globalization.CultureInfo.InvariantCulture); }
                                        catch { }
                                        break;
                                    // Mode text is trimmed and matched without case; an unknown
                                    // value keeps the default PauseMode.
                                    case "m": case "mode": switch (xml.Value.ToLower().Trim())
                                        {
                                            case "i": case "in": pauseMode = PauseMode.In; break;
                                            case "o": case "out": pauseMode = PauseMode.Out; break;
                                            case "c": case "center": pauseMode = PauseMode.Center; break;
                                        }
                                        break;
                            }
                            else
                            {
                                // For a normal item every attribute is stored under its own name
                                // for SetProperties.
                                if (values == null)
                                    values = new System.Collections.Specialized.NameValueCollection();
                                values[xml.Name] = xml.Value;                                
                            }
                        }
                    }

                    // Negative durations are clamped, so d="-3" yields 0.
                    if (duration < 0)
                        duration = 0;
                }
                else
                    throw new System.Xml.XmlException("need element");
            }

            /// <summary>
            /// Produces a readable form. For example, name News with title=Hi gives News(
            /// title="Hi" ), and an item without values gives News(  ).
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("{0}( ", name);

                if (values != null)
                {
                    bool first = true;
                    for (int i = 0; i < values.Count; i++)
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.AppendFormat("{0}=\"{1}\"", values.Keys[i], values[i]);
                        first = false;
                    }
                }
                sb.Append(" )");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Serves one registered arrange component: it holds the inner controllers for the advised
        /// nodes of a single tree and forwards every command to all of them.
        /// </summary>
        class Controller : IDisposable
        {
            private Ticker ticker;
            /// <summary>
            /// Public because GetVirtualPropertyNames walks this component's outgoing links.
            /// </summary>
            public IArrangeComponent ac;

            /// <summary>
            /// The tree that the current inner controllers belong to; advising a node from another
            /// tree discards them all.
            /// </summary>
            private AbsTree tree;
            private ArrayList innerList = new ArrayList();

            /// <summary>
            /// Drives one arrange node: it owns the active and available node lists, the data queue
            /// and the scroll offset that is passed to abs.SetShift.
            /// </summary>
            class InnerController : IArrangeController, IDisposable
            {
                private Controller ctrl;

                public IArrangeAbs abs;
                /// <summary>
                /// Offset along the axis of the direction. It falls for Left, Front and Down, and
                /// rises for Right, Back and Up.
                /// </summary>
                private float shift;

                /// <summary>
                /// The last non-empty data set received, kept so RepeatData can queue it again.
                /// </summary>
                private Ticker.TickerItem[] lastTis;

                /// <summary>
                /// Nodes and PauseItems in the index order that GetAbs serves them.
                /// </summary>
                private ArrayList active = new ArrayList();
                /// <summary>
                /// Idle nodes, each blocked, taken from the front when activated.
                /// </summary>
                private ArrayList available = new ArrayList();

                /// <summary>
                /// Remaining pause time. 0 means no pause, and NaN means halted until Continue.
                /// </summary>
                private double pauseEnds = 0;
                /// <summary>
                /// Uptime at the previous GenerateValue; NaN until the first call.
                /// </summary>
                private double lastTime = double.NaN;

                /// <summary>
                /// FIFO queue of TickerItems waiting to be shown.
                /// </summary>
                private ArrayList tickerItems = new ArrayList();

                /// <summary>
                /// Registers itself as the node's controller and starts with every item available,
                /// blocked and marked invalid.
                /// </summary>
                public InnerController(Controller ctrl, IArrangeAbs abs)
                {
                    this.ctrl = ctrl;
                    this.abs = abs;

                    abs.Controller = this;

                    available.AddRange(abs.GetAllItems());

                    foreach (AbsNodeBase a in available)
                    {
                        a.BlockedInternal = true;
                        a.InvalidGroups |= AbsGroup.Always;
                    }
                }

                /// <summary>
                /// SetShift negates the value, so the offset moves against the travel; for Left, an
                /// offset of 2 raises shift by 2.
                /// </summary>
                public void AdjustShift(float offset)
                {
                    SetShift(-offset);
                }

                /// <summary>
                /// A NaN duration leaves pauseEnds NaN, which halts movement until Continue. A
                /// positive duration counts down in GenerateValue, and zero or a negative value has
                /// no effect there.
                /// </summary>
                public void Pause(float duration)
                {
                    if (float.IsNaN(duration))
                        pauseEnds = double.NaN;

                    pauseEnds = duration;
                }

                /// <summary>
                /// Clears any pause, including the indefinite NaN one.
                /// </summary>
                public void Continue()
                {
                    pauseEnds = 0;
                }

                /// <summary>
                /// Places the offset one width before the travel starts. With width 10, Left, Front
                /// and Down start at 10 and move down; the other directions start at -10.
                /// </summary>
                public void Reset()
                {
                    switch (ctrl.ticker.direction)
                    {
                        case ControlDirection.Left:
                        case ControlDirection.Front:
                        case ControlDirection.Down:
                            shift = ctrl.ticker.width;
                            break;
                        default:
                            shift = -ctrl.ticker.width;
                            break;
                    }
                }

                /// <summary>
                /// First decides whether the node may move (not halted, no pause still running),
                /// then computes the step from the speed mode and applies it through SetShift.
                /// </summary>
                public void GenerateValue(VRenderer renderer, VDevice device)
                {
                    bool go = true;

                    // An indefinite pause blocks movement without counting down.
                    if (double.IsNaN(pauseEnds))
                    {
                        go = false;
                    }
                    else if (go && pauseEnds > 0 && !double.IsNaN(lastTime))
                    {
                        // Counts the pause down by the elapsed uptime. A pause of 2 with 0.5
                        // elapsed leaves 1.5 and no movement. The pass that takes it to 0 or below
                        // clears it and moves in the same pass. When lastTime is still NaN the
                        // countdown is skipped and the node moves.
                        double elapsed = VRenderer.RendererUpTime - lastTime;
                        pauseEnds -= elapsed;
                        if (pauseEnds > 0)
                        {
                            lastTime = VRenderer.RendererUpTime;
                            go = false;
                        }
                        else
                        {
                            pauseEnds = 0;
                        }
                    }

                    // Stays 0 while halted; SetShift still runs so the node keeps receiving its
                    // current offset.
                    float step = 0;
                    if (go)
                    {
                        switch (ctrl.ticker.speedMode)
                        {
                            case TickerSpeedMode.TimeBased:
                                // The first pass has no previous time and so moves nothing.
                                if (!double.IsNaN(lastTime))
                                {
                                    double elapsed = VRenderer.RendererUpTime - lastTime;

                                    // For example, speed 2 with 0.5 elapsed gives a step of 1.
                                    step = ctrl.ticker.speed * ((float)(elapsed));
                                }
                                break;
                            case TickerSpeedMode.FrameBased:

                                step = ctrl.ticker.speed / 10;

                                break;

                        }
                    }
                    // Refreshed on every pass, paused or not, so time spent paused is not turned
                    // into movement when the pause ends.
                    lastTime = VRenderer.RendererUpTime;

                    SetShift(step);
                }

                /// <summary>
                /// Applies the step in the travel sign of the direction and sends the offset on its
                /// axis: X for Left/Right, Y for Front/Back, Z for Down/Up.
                /// </summary>
                private void SetShift(float step)
                {
                    switch (ctrl.ticker.direction)
                    {
                        case ControlDirection.Left:
                            shift -= step;
                            abs.SetShift(shift, 0, 0);
                            break;
                        case ControlDirection.Right:
                            shift += step;
                            abs.SetShift(shift, 0, 0);
                            break;
                        case ControlDirection.Front:
                            shift -= step;
                            abs.SetShift(0, shift, 0);
                            break;
                        case ControlDirection.Back:
                            shift += step;
                            abs.SetShift(0, shift, 0);
                            break;
                        case ControlDirection.Down:
                            shift -= step;
                            abs.SetShift(0, 0, shift);
                            break;
                        case ControlDirection.Up:
                            shift += step;
                            abs.SetShift(0, 0, shift);
                            break;
                        // Any other direction keeps shift unchanged but sends a zero offset.
                        default:
                            abs.SetShift(0, 0, 0);
                            break;
                    }
                }

                ControlDirection IArrangeController.Direction
                {
                    get { return ctrl.ticker.direction; }
                }

                /// <summary>
                /// Number of entries in active, pause entries included.
                /// </summary>
                int IArrangeController.ActiveCount
                {
                    get
                    {
                        if (active == null)
                            return 0;

                        return active.Count;
                    }
                }

                ArrangeSorting IArrangeController.Sorting
                {
                    get { return ctrl.ticker.sorting; }
                }

                /// <summary>
                /// Moves the offset back against the travel by reduce; for Left, shift -12 with
                /// reduce 5 becomes -7. Other directions are left unchanged.
                /// </summary>
                public void Reduce(float reduce)
                {
                    switch (ctrl.ticker.direction)
                    {
                        case ControlDirection.Left:
                        case ControlDirection.Front:
                        case ControlDirection.Down:
                            shift += reduce;
                            break;
                        case ControlDirection.Right:
                        case ControlDirection.Back:
                        case ControlDirection.Up:
                            shift -= reduce;
                            break;
                    }
                }

                public float Width
                {
                    get { return ctrl.ticker.width; }
                }

                /// <summary>
                /// Only AbsNodeBase entries are drawn, so pause entries hold an index but render
                /// nothing. A sorting value other than Normal or Reversed draws nothing.
                /// </summary>
                public void RenderActive(VRenderer renderer, VDevice device, VRenderContext context)
                {
                    switch (ctrl.ticker.sorting)
                    {
                        case ArrangeSorting.Normal:
                            for (int i = 0; i < active.Count; i++)
                            {
                                if (active[i] is AbsNodeBase)
                                    ((AbsNodeBase)active[i]).Render(renderer, device, context);
                            }
                            break;
                        case ArrangeSorting.Reversed:
                            for (int i = active.Count - 1; i >= 0; i--)
                            {
                                if (active[i] is AbsNodeBase)
                                    ((AbsNodeBase)active[i]).Render(renderer, device, context);
                            }
                            break;
                    }
                }

                /// <summary>
                /// Takes an entry out of active. A node goes back to available, blocked; a pause
                /// entry is simply dropped.
                /// </summary>
                public void PutAbs(object abs)
                {
                    if (abs == null)
                        return;

                    active.Remove(abs);
                    if (abs is AbsNodeBase)
                    {
                        // Appended at the end, so a returned node is reused after the nodes
                        // already waiting.
                        available.Add(abs);
                        AbsNodeBase a = (AbsNodeBase)abs;
                        a.BlockedInternal = true;
                        a.InvalidGroups |= AbsGroup.Always;
                    }
                }

                /// <summary>
                /// Fills active until the index exists, then returns that entry, which may be a
                /// PauseItem. Returns null when there are no free nodes or no usable queued items.
                /// </summary>
                public object GetAbs(int index)
                {
                    while (index >= active.Count)
                    {
						// Without data, the next available node is activated as it is.
						if (ctrl.ticker.dataMode == TickerDataMode.None)
						{
							if (available.Count == 0)
								return null;

							AbsNodeBase an = (AbsNodeBase)available[0];
							available.RemoveAt(0);

							active.Add(an);
							an.BlockedInternal = false;
							an.InvalidGroups |= AbsGroup.Always;
						}
						else
						{
							// The data modes need both a free node and a queued item.
							if (available.Count == 0)
								return null;

							// With an empty queue, both flags are raised for the Ticker to read
							// after the process pass.
							if (tickerItems.Count == 0)
							{
								ctrl.ticker.underrun = true;
								ctrl.ticker.empty = true;

								return null;
							}

							ctrl.ticker.empty = false;

							bool found = false;

							// Dequeues items until one activates a node or the queue runs out.
							do
							{
								TickerItem ti = (TickerItem)tickerItems[0];
								tickerItems.RemoveAt(0);

								// With threshold 3 and 5 queued items, taking the third leaves 2,
								// which is below 3, so underrun is raised.
								if (tickerItems.Count < ctrl.ticker.threshold)
									ctrl.ticker.underrun = true;

								if (!ti.Pause)
								{
									// Uses the first available node whose target name matches the
									// item name. If none matches, the item is dropped and the next
									// one is tried.
									for (int i = 0; i < available.Count; i++)
									{
										AbsNodeBase an = (AbsNodeBase)available[i];
										IArrangeAbs arr = an as IArrangeAbs;

                                        if (arr != null && arr.Target.Name == ti.Name)
										{
											// item found

											bool firstIn = ((IArrangeController)this).ActiveCount == 0;

											// firstIn is computed before the node joins active, so
											// it is true only for the first entry.
											available.RemoveAt(i);

											active.Add(an);
											an.BlockedInternal = false;
											an.InvalidGroups |= AbsGroup.Always;

											found = true;

											// Properties are set before the events fire, so
											// handlers see the new values.
											ti.SetProperties(arr.Target);
											arr.FireEvent("TickerIn");

											if (firstIn)
												arr.FireEvent("TickerFirstIn");

											break;
										}
									}
								}
								else
								{
									// create and enqueue pause
									PauseItem pi = new PauseItem(ti.Duration, ti.Mode);
									// A pause takes a slot but does not end the loop, so a real
									// node is still sought. If none is found, the pause stays in
									// active and null is returned.
									active.Add(pi);
								}
							}
							while (!found && tickerItems.Count > 0);

							if (!found)
								return null;
						}
					}

					// Every entry up to the index now exists.
					return active[index];
                }

                /// <summary>
                /// Drops every entry from the index on. Nodes go to the front of available in their
                /// existing order, so they are reused first, and pause entries are discarded. With
                /// active [A, P, B] and index 0, available starts A, B.
                /// </summary>
                public void DeactivateFromIndex(int index)
                {
                    int insert = 0;
                    while (index < active.Count)
                    {
                        AbsNodeBase an = active[index] as AbsNodeBase;
                        if (an != null)
                        {
                            active.RemoveAt(index);
                            available.Insert(insert++, an);
                            an.BlockedInternal = true;
                            an.InvalidGroups |= AbsGroup.Always;
                        }
                        else
                        {
                            active.RemoveAt(index);
                        }
                    }
                }

                /// <summary>
                /// Does nothing in None mode. Otherwise it clears the queue and returns every
                /// active entry through PutAbs, leaving the shift unchanged.
                /// </summary>
                public void ResetByUser()
                {
                    if (ctrl.ticker.dataMode == TickerDataMode.None)
                        return;

                    tickerItems.Clear();

                    while (active.Count > 0)
                    {
                        PutAbs(active[0]);
                    }
                }

                
                /// <summary>
                /// Ignored in None mode and for null or empty input; otherwise the items are
                /// appended to the queue.
                /// </summary>
                public void NewData(TickerItem[] tis)
                {
                    if (ctrl.ticker.dataMode == TickerDataMode.None)
                        return;

                    if (tis == null || tis.Length == 0)
                        return;

                    tickerItems.AddRange(tis);

                    // Remembered for RepeatData.
                    lastTis = tis;
                }

				/// <summary>
				/// Has no effect before any data has been received.
				/// </summary>
				public void RepeatData()
				{
					if (lastTis != null)
					{
						tickerItems.AddRange(lastTis);
					}
				}

				/// <summary>
				/// Detaches from the node so it no longer calls back into this controller.
				/// </summary>
				public void Dispose()
                {
                    abs.Controller = null;
                }
            }

            public Controller(Ticker ticker, IArrangeComponent ac)
            {
                this.ticker = ticker;
                this.ac = ac;
            }

            /// <summary>
            /// Only nodes with Index -1 are taken. A node from a different tree first disposes all
            /// existing inner controllers, and a node that is already known is ignored.
            /// </summary>
            public void AdviseAbsNode(AbsTree tree, IArrangeAbs abs)
            {
                if (abs.Index == -1)
                {
                    if (this.tree != tree)
                    {
                        foreach (InnerController ic in innerList)
                        {
                            ic.Dispose();
                        }

                        innerList.Clear();

                        this.tree = tree;
                    }

                    foreach (InnerController ic in innerList)
                    {
                        if (ic.abs == abs)
                            return;
                    }

                    innerList.Add(new InnerController(this, abs));
                }
            }

            public void Continue()
            {
                foreach (InnerController ic in innerList)
                {
                    ic.Continue();
                }
            }


            /// <summary>
            /// Calls ResetByUser, which empties the data queues; it does not call
            /// InnerController.Reset, which moves the offset.
            /// </summary>
            public void Reset()
            {
                foreach (InnerController ic in innerList)
                {
                    ic.ResetByUser();
                }
            }

            public void NewData(TickerItem[] tis)
            {
                foreach (InnerController ic in innerList)
                {
                    ic.NewData(tis);
                }
            }

			public void RepeatData()
			{
				foreach (InnerController ic in innerList)
				{
					ic.RepeatData();
				}
			}

            /// <summary>
            /// All offsets are updated first, and then the component rearranges once.
            /// </summary>
            public void GenerateValue(VRenderer renderer, VDevice device)
            {
                foreach (InnerController ic in innerList)
                {
                    ic.GenerateValue(renderer, device);
                }

                ac.ReArrange();
            }

            /// <summary>
            /// Detaches every inner controller but leaves the list filled.
            /// </summary>
            public void Dispose()
            {
                if (innerList != null)
                {
                    foreach (InnerController ic in innerList)
                    {
                        ic.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Working copies written by the CFGRender pass of ValidateComponent2 and read by the
        /// controllers.
        /// </summary>
        private ControlDirection direction;
        private ArrangeSorting sorting;
        private float speed;
        private float width;

        private TickerSpeedMode speedMode;
        private TickerDataMode dataMode;

        /// <summary>
        /// Queue length below which taking an item raises underrun; always at least 1 after
        /// validation.
        /// </summary>
        private int threshold;

        /// <summary>
        /// The Data text last parsed, or the text captured at the first validation; the CFGData
        /// pass compares against it to detect changes.
        /// </summary>
        private string lastData;

        /// <summary>
        /// Set by inner controllers during the process pass and cleared by the Ticker at the end of
        /// that pass.
        /// </summary>
        private bool underrun;
        /// <summary>
        /// Raised when a data queue runs empty and cleared when an item is taken; published through
        /// _Empty.
        /// </summary>
        private bool empty;

        /// <summary>
        /// Becomes true at the end of the first ValidateComponent2.
        /// </summary>
        private bool after_first_validation;
        /// <summary>
        /// Keeps Underrun from firing on every pass of a continuous underrun.
        /// </summary>
        private bool underrun_fired;

        #region Properties

        protected VBoolean _Empty;
        [VBindable(VBindableSupport.Read), Category("Control")]
        public bool Empty { get { return _Empty.Value; } }

        /// <summary>
        /// Bound as read-only and set to this Ticker, so linked arrange components can reach it as
        /// IArrange.
        /// </summary>
        protected VArrangeControl _Control; 
        [VBindable(VBindableSupport.Read), Category("Control")]
        public IArrange Control { get { return _Control.Value; } }

        protected VInt32 _Direction; 
        [VBindable, Category("Control"), DefaultValue(ControlDirection.Left)]
        public ControlDirection Direction 
        { 
            get { return (ControlDirection)_Direction.Value; } 
            set { _Direction.SetValue((int)value); } 
        }

        protected VInt32 _SpeedMode; 
        [VBindable, Category("Control"), DefaultValue(TickerSpeedMode.FrameBased)]
        public TickerSpeedMode SpeedMode 
        { 
            get { return (TickerSpeedMode)_SpeedMode.Value; } 
            set { _SpeedMode.SetValue((int)value); } 
        }


        protected VInt32 _Sorting; 
        [VBindable, Category("Control"), DefaultValue(default(ArrangeSorting))]
        public ArrangeSorting Sorting 
        { 
            get { return (ArrangeSorting)_Sorting.Value; } 
            set { _Sorting.SetValue((int)value); } 
        }

        /// <summary>
        /// Negative values are treated as 0 during validation.
        /// </summary>
        protected VSingle _Speed; 
        [VBindable, Category("Control"), DefaultValue(1f)]
        [MinMax(0f)]
        public float Speed 
        { 
            get { return _Speed.Value; } 
            set { _Speed.SetValue(value); } 
        }

        /// <summary>
        /// Negative values are treated as 0 during validation; Reset uses it as the starting
        /// offset.
        /// </summary>
        protected VSingle _Width; 
        [VBindable, Category("Control"), DefaultValue(10f)]
        [MinMax(0f)]
        public float Width 
        { 
            get { return _Width.Value; } 
            set { _Width.SetValue(value); } 
        }

        /// <summary>
        /// XML whose elements become TickerItems.
        /// </summary>
        protected VString _Data;
        [VBindable, Category("Data"), DefaultValue("")]
        [TextEditor(VTextType.XML, false)]
		[TickerData]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Data
        {
            get { return _Data.Value; }
            set { _Data.SetValue(value); }
        }

        protected VInt32 _DataMode;
        [VBindable, Category("Data"), DefaultValue(TickerDataMode.None)]
        public TickerDataMode DataMode
        {
            get { return (TickerDataMode)_DataMode.Value; }
            set { _DataMode.SetValue((int)value); }
        }

        /// <summary>
        /// Values below 1 are treated as 1 during validation.
        /// </summary>
        protected VInt32 _Threshold;
        [VBindable, Category("Data"), DefaultValue(1)]
        [MinMax(1)]
        public int Threshold
        {
            get { return _Threshold.Value;  }
            set { _Threshold.SetValue(value); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds every bound value with its default. Data is in the CFGData group so edits reach
        /// the parse branch; the other settings are in CFGRender.
        /// </summary>
        public Ticker(VSite site, string name)
            : base(site, name)
        {
            _Control = new VArrangeControl(BGroup.None, this);
            _Control.Value = this;

            _Direction = new VInt32(BGroup.CFGRender, this, 0);
            _Direction.Favored = true;

            _Empty = new VBoolean(BGroup.Event, this, true);
            // Matches the initial Empty value of true.
            empty = true;

            _Sorting = new VInt32(BGroup.CFGRender, this, 0);

            _Speed = new VSingle(BGroup.CFGRender, this, 1f);
            _Speed.Favored = true;

            _SpeedMode = new VInt32(BGroup.CFGRender, this, (int)TickerSpeedMode.FrameBased);
            
            _Width = new VSingle(BGroup.CFGRender, this, 10f);
            _Width.Favored = true;
            
            _Data = new VString(BGroup.CFGData, this, "");

            _DataMode = new VInt32(BGroup.CFGRender, this, (int)TickerDataMode.None);
            _Threshold = new VInt32(BGroup.CFGRender, this, 1);

            _Underrun = new VStaticEvent(BGroup.AKTEvent, this, "Underrun", "Data");

            _Continue = new VStaticMethod(BGroup.CFGRender, this, "Continue", "Continue", false);
            _Reset = new VStaticMethod(BGroup.CFGRender, this, "Reset", "Reset", false);
        }

        /// <summary>
        /// Lifts pauses on every inner controller of every registered component; does nothing
        /// before the first Register.
        /// </summary>
        private void Continue(object sender, EventArgs e)
        {
            if (arrangeComponents != null)
            {
                foreach (Controller c in arrangeComponents.Values)
                {
                    c.Continue();
                }
            }
        }

        /// <summary>
        /// Empties queues and returns active nodes on every inner controller; does nothing before
        /// the first Register.
        /// </summary>
        private void Reset(object sender, EventArgs e)
        {
            if (arrangeComponents != null)
            {
                foreach (Controller c in arrangeComponents.Values)
                {
                    c.Reset();
                }
            }
        }


        #endregion

        #region Serialization

        /// <summary>
        /// Writes version 6; the member order must match the order Deserialize reads.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(6);

            serializer.Write(_Control);
            serializer.Write(_Direction);
            serializer.Write(_Speed);
            serializer.Write(_Width);
            serializer.Write(_Sorting);
            serializer.Write(_SpeedMode);

            serializer.Write(_Data);
            serializer.Write(_DataMode);
            serializer.Write(_Threshold);
            serializer.Write(_Underrun);
            serializer.Write(_Continue);
            serializer.Write(_Empty);
            serializer.Write(_Reset);
        }

        /// <summary>
        /// Reads members in the written order. Version 2 adds SpeedMode, 3 adds the data members, 4
        /// adds Continue, 5 adds Empty and 6 adds Reset; older streams get default values.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            short v = deserializer.ReadVersion(6);

            _Control = (VArrangeControl)deserializer.ReadObject();
            _Direction = (VInt32)deserializer.ReadObject();
            _Speed = (VSingle)deserializer.ReadObject();
            _Width = (VSingle)deserializer.ReadObject();
            _Sorting = (VInt32)deserializer.ReadObject();

            if (v >= 2)
            {
                _SpeedMode = (VInt32)deserializer.ReadObject();
            }
            else
            {
                _SpeedMode = new VInt32(BGroup.CFGRender, this, (int)TickerSpeedMode.FrameBased);
            }

            if (v >= 3)
            {
                _Data = (VString)deserializer.ReadObject();
                _DataMode = (VInt32)deserializer.ReadObject();
                _Threshold = (VInt32)deserializer.ReadObject();
                _Underrun = (VStaticEvent)deserializer.ReadObject();
            }
            else
            {
                _Data = new VString(BGroup.CFGData, this, "");
                _DataMode = new VInt32(BGroup.CFGRender, this, (int)TickerDataMode.None);
                _Threshold = new VInt32(BGroup.CFGRender, this, 1);
                _Underrun = new VStaticEvent(BGroup.AKTEvent, this, "Underrun", "Data");
            }
            // Streams older than version 4 leave _Continue unset here; OnDeserialization creates
            // it.
            if (v >= 4)
            {
                _Continue = (VStaticMethod)deserializer.ReadObject();
            }
            if (v >= 5)
            {
                _Empty = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Empty = new VBoolean(BGroup.Event, this, true);
            }
            // The runtime flag restarts as empty whatever the stream held.
            empty = true;

            // Streams older than version 6 leave _Reset unset here; OnDeserialization creates it.
            if (v >= 6)
            {
                _Reset = (VStaticMethod)deserializer.ReadObject();
            }
        }

        /// <summary>
        /// Creates the static methods missing from older streams and makes this Ticker the value of
        /// Control again before the base handling runs.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            if (_Continue == null)
            {
                _Continue = new VStaticMethod(BGroup.CFGRender, this, "Continue", "Continue", false);
            }

            if (_Reset == null)
            {
                _Reset = new VStaticMethod(BGroup.CFGRender, this, "Reset", "Reset", false);
            }

            _Control.SetValueByOwner(this);

            base.OnDeserialization(sender);
        }

        #endregion

        #region Implementation of VComponent (Validate)

        /// <summary>
        /// Handles the three input groups in a fixed order: settings, then data, then movement. It
        /// returns the incoming groups, adding Event when Empty changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.CFGRender) != 0)
            {
                direction = Direction;
                sorting = Sorting;

                speed = _Speed.Value;
                if (speed < 0)
                    speed = 0;

                speedMode = SpeedMode;

                width = _Width.Value;
                if (width < 0)
                    width = 0;

                dataMode = DataMode;

                // On the first validation with a data mode, the current text is recorded here, so
                // the CFGData branch finds no change for that text and does not queue it; only
                // later changes are queued.
                if (!after_first_validation && dataMode != TickerDataMode.None)
                    lastData = _Data.Value;

                threshold = _Threshold.Value;
                if (threshold < 1)
                    threshold = 1;
            }

            // Parses Data only when the text differs from lastData.
            if ((groups & BGroup.CFGData) != 0)
            {
                string newData = _Data.Value;

                // String comparison by value, so assigning the same text again queues nothing.
                if (newData != lastData)
                {
                    lastData = newData;

                    TickerItem[] tis = null;
                    try
                    {
                        tis = TickerItem.FromString(_Data.Value);
                    }
					catch
					{
					}

                    // distribute tis to active ics
                    if (arrangeComponents != null)
                        foreach (Controller c in arrangeComponents.Values)
                        {
                            // tis can be empty, and NewData ignores it in that case.
                            c.NewData(tis);
                        }
                }
            }

            // Moves every node, then reads the flags the controllers raised during that movement.
            if ((groups & BGroup.AKTProcess) != 0 && arrangeComponents != null)
            {
                foreach (Controller c in arrangeComponents.Values)
                {
                    c.GenerateValue(renderer, device);
                }

				// Consumes the flag so each pass reports only its own underrun.
				if (underrun)
				{
					underrun = false;

					// Fires once per unbroken run of underrun passes; a pass without underrun
					// re-arms it.
					if (!underrun_fired)
					{
						_Underrun.EnqueueFire(EventArgs.Empty);
						underrun_fired = true;
					}

					// Loop appends the last data set to every queue again.
					if (dataMode == TickerDataMode.Loop)
					{
						foreach (Controller c in arrangeComponents.Values)
						{
							c.RepeatData();
						}
					}
				}
				else
				{
					underrun_fired = false;
				}

                // When SetValue returns true, Event is added to the returned groups.
                if (_Empty.SetValue(empty))
                    groups |= BGroup.Event;
            }

            after_first_validation = true;

            return groups;
        }

        #endregion

        #region Arrange

        /// <summary>
        /// Maps each registered IArrangeComponent to its Controller; null until the first Register.
        /// </summary>
        Hashtable arrangeComponents;

        /// <summary>
        /// Calling Register again for the same component keeps the existing Controller.
        /// </summary>
        void IArrange.Register(IArrangeComponent ac)
        {
            if (ac == null)
                return;

            if (arrangeComponents == null)
                arrangeComponents = new Hashtable();

            Controller c = (Controller)arrangeComponents[ac];
            if (c == null)
            {
                c = new Controller(this, ac);
                arrangeComponents.Add(ac, c);
            }
        }

        /// <summary>
        /// Disposes the Controller of the component and removes its entry.
        /// </summary>
        void IArrange.Unregister(IArrangeComponent ac)
        {
            if (ac == null)
                return;

            Controller c = (Controller)arrangeComponents[ac];
            if (c != null)
            {
                c.Dispose();
            }

            arrangeComponents.Remove(ac);
        }

        /// <summary>
        /// Ignored for components that are not registered.
        /// </summary>
        void IArrange.AdviseAbsNode(AbsTree tree, IArrangeComponent ac, IArrangeAbs abs)
        {
            if (ac == null || abs == null)
                return;

            Controller c = (Controller)arrangeComponents[ac];
            if (c != null)
            {
                c.AdviseAbsNode(tree, abs);
            }
        }

        /// <summary>
        /// Maps each linked target name to a table of its browsable property descriptors by
        /// property name, across all registered components. Targets with an empty name are skipped,
        /// and targets sharing a name are merged into one table.
        /// </summary>
        public Hashtable GetVirtualPropertyNames()
        {
            Hashtable h = new Hashtable();

            if (arrangeComponents == null)
                return h;

            foreach (Controller c in arrangeComponents.Values)
            {
                foreach (VLink a in ((VSingleLinkable)c.ac).Out)
                {
                    string cname = a.Target.Name;

                    if (cname == null || cname == "")
                        continue;

                    Hashtable offset = (Hashtable)h[cname];
                    if (offset == null)
                    {
                        offset = new Hashtable();
                        h[cname] = offset;
                    }

                    foreach (PropertyDescriptor prop in a.Target.Properties)
                    {
                        VPropertyDescriptor vprop = prop as VPropertyDescriptor;
                        if (vprop != null && vprop.IsBrowsable)
                        {
                            offset[prop.Name] = vprop;
                        }
                    }
                }
            }

            return h;
        }

        #endregion


        protected override VEdition Edition
        {
            get
            {
                return VEdition.Standard;
            }
        }

        /// <summary>
        /// The groups ValidateComponent2 acts on.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.CFGRender | BGroup.CFGData | BGroup.AKTProcess;
            }
        }

    }
}
