/*
 * Reads, compares, writes and resets one property across an array of target instances, and builds
 * the node tree the property editor paints and hit-tests. PropTarget caches the last value read,
 * or a sentinel for "values differ" or "read failed", and GetStringValue formats that cached
 * value. Writes go through an animation channel when the property is bound to one. Any change ends
 * in OnChanged, which sends repaint or refresh notices, marks the document as needing save and
 * raises Changed. The tree nodes lay themselves out during Paint by moving a shared position and
 * the graphics translation, and store an absolute rectangle that GetTreeNode later uses for hit
 * testing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Diagnostics;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	///////////////////////////////////////////////////////////////
	
	internal partial class PropertyEditor : PanControl, System.IServiceProvider, IWindowsFormsEditorService
	{
		//////////////////////////////////////////////////////

		internal partial class PropTarget
		{
			//////////////////////////////////////////////////
			// Static stuff

			private static Hashtable typeEditors = new Hashtable();
			/// <summary>
			/// Sentinel meaning "no single value": the instances disagree or there are none. It is
			/// compared by reference, so it cannot clash with any real property value, null
			/// included.
			/// </summary>
			public static object NoValue = new object();
			/// <summary>
			/// Sentinel for a failed read; lastError holds the exception whose message
			/// GetStringValue shows in its place.
			/// </summary>
			public static object ErrValue = new object();

			/// <summary>
			/// Resets the property on each instance. For a channel-bound property, the plain
			/// property's default is found with the binding removed, and that default is then
			/// written into the channel. Any exception ends the loop and skips OnChanged, so
			/// instances handled before the failure stay reset.
			/// </summary>
			public void Reset()
			{
				try
				{
					if (Instances != null)
					{
						Zalrafen.Kernel.Animation.Animation anim = null;

						for (int i = 0; i < Instances.Length; ++i) 
						{
							// using animation handling here
							if (IsBoundAnimation)
							{
								// Get Channel
								Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD cPD = (VPDS[i].VProperty.Binding.SourceP.PropertyDescriptor as Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD);

								if (cPD != null)
								{
									anim = cPD.Channel.Animation;

									// Get default value
									object def;
									// TempUnbind returns the binding so the finally block can
									// restore it even if ResetValue or GetValue throws; without
									// the rebind the property would stay cut off from its channel.
									VPropertyBinding ub = VPDS[i].VProperty.TempUnbind();
									try
									{
										VPDS[i].ResetValue(Instances[i]);
										def = VPDS[i].GetValue(Instances[i]);
									}
									finally
									{
										VPDS[i].VProperty.TempRebind(ub);
									}
									// restore channel
									cPD.Channel.SetAndConvertValue(def);
								}
							}
							else
							{
								PDS[i].ResetValue(Instances[i]);
							}
						}

						// anim keeps the animation of the last instance whose channel was found,
						// so at most one RefreshAnimValues notice goes out per call.
						if (anim != null)
						{
							VDesigner.NotifyEditors(this, EditorServiceType.RefreshAnimValues, anim);
						}
					}
					// Called whether or not any value actually changed, unlike SetValue, which
					// checks first.
					OnChanged();
				}
				catch
				{
				}
			}

			/// <summary>
			/// Returns one value per instance in the same order, with no exception handling;
			/// Instances must not be null.
			/// </summary>
			public object[] ReadValues()
			{
				object[] vals = new object[Instances.Length];
				for (int i = 0; i<Instances.Length; ++i)
				{
					vals[i] = PDS[i].GetValue(Instances[i]);
				}
				return vals;
			}

			/// <summary>
			/// Returns the value the instances share and caches it in lastValue and lastError for
			/// GetStringValue. For instance values 5 and 5 it returns 5. For 5 and 7 it returns
			/// NoValue. With justFirst it returns instance 0's value without comparing. With null
			/// Instances it returns NoValue.
			/// </summary>
			public object ReadValue(bool justFirst)
			{
				object ret;
				try
				{
					ret = NoValue;
					if (this.Instances != null)
					{
						object temp;
						for (int i = 0; i<Instances.Length; ++i)
						{
							if (i == 0)
							{
								ret = PDS[i].GetValue(Instances[i]);

								if (justFirst)
									break;
							}
							else
							{
								temp = PDS[i].GetValue(Instances[i]);

								// Null-aware mismatch test: it is true when exactly one side is
								// null (5 vs null) or when both are non-null and Equals fails (5
								// vs 7); two nulls count as equal.
								if (((temp == null) != (ret == null)) || ((temp != null) && !temp.Equals(ret)))
								{
									lastError = null;
									lastValue = PropTarget.NoValue;
									return PropTarget.NoValue;
								}
							}
						}
					}
					lastError = null;
					lastValue = ret;
					return ret;
				}
				catch (Exception ex)
				{
					// Any getter exception makes the whole read an error, even if other instances
					// could be read.
					lastError = ex;
					lastValue = PropTarget.ErrValue;
					return PropTarget.ErrValue;					
				}
			}

			/// <summary>
			/// Reads only on the first call; later calls format the cached lastValue, so callers
			/// must call ReadValue to see new values. Converters are resolved while needConverter
			/// is set.
			/// </summary>
			public string GetStringValue()
			{
				if (first)
				{
					first = false;
					ReadValue(false);
				}

				if (needConverter)
				{
					needConverter = true;		

					TypeConverter c = VTypeDescriptor.GetConverter(PD.PropertyType);
					// Enum converters are swapped for translated ones. A ReferenceConverter is
					// dropped so the property falls through to the custom converter lookup.
					if (c is EnumConverter)
						c = EnumEx.TranslateConverter(c, PD.PropertyType);
                    else if (c is System.ComponentModel.ReferenceConverter)
                        c = null;
					// A bare TypeConverter counts as having no real converter, so a custom one is
					// looked up.
					if (c == null || c.GetType() == typeof(TypeConverter))
						c = GetCustomConverter(c, PD.PropertyType);
					
					// Each direction is stored on its own. A converter that can only format leaves
					// fromStringConverter null, and SetValueFromString then ignores typed input.
					if (c != null && c.CanConvertTo(typeof(string)))
						toStringConverter = c;
					if (c != null && c.CanConvertFrom(typeof(string)))
						fromStringConverter = c;
				}

				if (lastValue == NoValue)
					return null;
				if (lastValue == ErrValue)
				{
					if (lastError == null)
						return "<ERROR>";
					else
						return lastError.Message;
				}

				try
				{
					// A font reference is shown by its name only if that name exists in the
					// project's preset table for the attribute's preset type. Any failure in that
					// lookup is treated as "not a preset" and the converter is used.
					if (fontPresetTypeAttribute != null && lastValue is Zalrafen.Fonts.VFontPropertiesRef)
					{
						Zalrafen.Fonts.VFontPropertiesRef fr = (Zalrafen.Fonts.VFontPropertiesRef)lastValue;
						bool isName = false;
						try
						{
							if (fr.HasName)
							{
								isName = null != VDesigner.ZalrafenDesigner.UriManager.ProjectFile.Config.Fonts.FontPresets[fontPresetTypeAttribute.PresetType][fr.Name];
							}
						}
						catch { }

						if (isName)
						{
							return fr.ToString();
						}
						else
						{
							return (string)toStringConverter.ConvertTo(lastValue, typeof(string));
						}						
					}
					else if (toStringConverter != null)
					{
						string str = (string)toStringConverter.ConvertTo(lastValue, typeof(string));
						// The suffix added here is stripped again by SetValueFromString, so "50%"
						// round-trips as 50.
						if (Percentage)
							str += "%";
						
						return str;
					}
					else
						return lastValue == null ? null : lastValue.ToString();
				}
				catch (Exception ex)
				{
					// A conversion failure is shown as the value text instead of being thrown to
					// the painter.
					return ex.Message;
				}
			}

			/// <summary>
			/// Turns typed text into a value and writes it to all instances: "50%" becomes "50" for
			/// percentage properties before conversion. GetStringValue is called only to make sure
			/// the converters are resolved.
			/// </summary>
			public void SetValueFromString(string str)
			{
				if (Percentage)
					str = str.Replace("%", "");

				if (needConverter)
					GetStringValue();
				if (fromStringConverter == null)
					return;

				SetValue(fromStringConverter.ConvertFromString(new SimpleTypeDescriptorContext(null, this), str));
			}

			/// <summary>
			/// Writes one instance only. An out-of-range index or null Instances does nothing.
			/// OnChanged fires only when the value differs, and exceptions are swallowed.
			/// </summary>
			public void SetValueIndexed(int index, object value)
			{
				try
				{
					Zalrafen.Kernel.Animation.Animation anim = null;
					bool changed = false;

					if (Instances != null && index >= 0 && index < Instances.Length)
					{
						// using animation handling here
						if (IsBoundAnimation)
						{
							Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD cPD = (VPDS[index].VProperty.Binding.SourceP.PropertyDescriptor as Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD);

							if (cPD != null)
							{
								anim = cPD.Channel.Animation;

								object old = PDS[index].GetValue(Instances[index]);
								object val = cPD.Channel.SetAndConvertValue(value);
								// For channels, change is judged by comparing the converted value
								// the channel returns against the value read before writing.
								if (!Equals(old, val))
									changed = true;
							}
						}
						else
						{
							// The old value is compared with the value requested rather than a
							// re-read. If the setter adjusts the value, the change test still uses
							// what was asked for.
							object old = PDS[index].GetValue(Instances[index]);
							PDS[index].SetValue(Instances[index], value);
							if (!Equals(old, value))
								changed = true;
						}
					}

					if (anim != null)
					{
						VDesigner.NotifyEditors(this, EditorServiceType.RefreshAnimValues, anim);
					}

					if (changed)
						OnChanged();
				}
				catch
				{
				}
			}

			/// <summary>
			/// Writes the same value to every instance and calls OnChanged once if any of them
			/// differed. For example, setting 1 on instances holding 1, 2 and 1 changes only the
			/// second, and that is enough to raise one change.
			/// </summary>
			public void SetValue(object value)
			{
				try
				{
					if (Instances != null)
					{
						Zalrafen.Kernel.Animation.Animation anim = null;
						bool changed = false;

						for (int i = 0; i < Instances.Length; ++i) 
						{
							// using animation handling here
							if (IsBoundAnimation)
							{
								Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD cPD = (VPDS[i].VProperty.Binding.SourceP.PropertyDescriptor as Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD);

								if (cPD != null)
								{
									anim = cPD.Channel.Animation;

									object old = PDS[i].GetValue(Instances[i]);
									object val = cPD.Channel.SetAndConvertValue(value);
									if (!Equals(old, val))
										changed = true;
								}
							}
							else
							{
								object old = PDS[i].GetValue(Instances[i]);
								PDS[i].SetValue(Instances[i], value);
								if (!Equals(old, value))
									changed = true;
							}
						}

						if (anim != null)
						{
							VDesigner.NotifyEditors(this, EditorServiceType.RefreshAnimValues, anim);
						}

						if (changed)
							OnChanged();
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Steps one instance by diff using the min/max rules, starting from startValue;
			/// relChange receives the step's relative change from the attribute. With no min/max
			/// information nothing is written and relChange stays null.
			/// </summary>
			public void MoveIndexed(int index, object startValue, int diff, out object relChange)
			{
				relChange = null;
                if (needMinMax)
                    GetDisplayMode();

				if (minMax != null)
					try
					{
						object val = minMax.Move(startValue, diff, null, out relChange);
						SetValueIndexed(index, val);
					}	
					catch
					{
					}
			}

			/// <summary>
			/// All instances get the value computed from the single startValue, so they end up
			/// equal even if they differed before.
			/// </summary>
			public void Move(object startValue, int diff)
			{
                if (needMinMax)
                    GetDisplayMode();

				if (minMax != null)
					try
					{
						object val = minMax.Move(startValue, diff, null);
						SetValue(val);
					}
					catch
					{
					}
			}

			/// <summary>
			/// NaN tells callers no range is known, for example when building the min/max attribute
			/// failed.
			/// </summary>
			public double GetPercentage(object value)
			{
                if (needMinMax)
                    GetDisplayMode();

				if (minMax == null)
					return Double.NaN;

				return minMax.GetPercentage(value);
			}

            /// <summary>
            /// Resolves the min/max attribute once. The descriptor's own attribute is used first;
            /// otherwise a default is built from the property type. needMinMax is cleared before
            /// the attempt, so a failure leaves minMax null for good, and the display falls back to
            /// a spinner.
            /// </summary>
            public MinMaxDisplayMode GetDisplayMode()
            {
                if (needMinMax)
                {
                    needMinMax = false;
                    try
                    {
                        minMax = (MinMaxAttribute)PD.Attributes[typeof(MinMaxAttribute)];
                        if (minMax == null)
                            minMax = new MinMaxAttribute(PD.PropertyType);
                    }
                    catch
                    {
                        minMax = null;
                    }
                }
                if (minMax == null)
                    return MinMaxDisplayMode.Spinner;

                return minMax.DisplayMode;
            }

			/// <summary>
			/// Runs after a change in a fixed order: editor notices for the owning container, then
			/// SetNeedSave, then the Changed subscribers. Which notices are sent depends on the
			/// visual flags.
			/// </summary>
			private void OnChanged()
			{
				if (visual != VisualFlag.None)
				{
					IVContainer p = null;
					try
					{
						// If the owner or parent cannot be reached, p stays null and the notices
						// are still sent with null.
						if (VPD != null)
							p = VPD.VProperty.Owner.Parent;
					}
					catch
					{
					}

					if ((visual & VisualFlag.Repaint) != VisualFlag.None)
						VDesigner.NotifyEditors(this, EditorServiceType.Repaint, p);

					if ((visual & VisualFlag.Refresh) != VisualFlag.None)
						VDesigner.NotifyEditors(this, EditorServiceType.Refresh, p);
				}

				SetNeedSave();

				if (changedHandler != null)
					changedHandler(this, null);
			}

			/// <summary>
			/// Backing delegate for Changed; add and remove are synchronized on the instance so
			/// concurrent subscriptions do not lose handlers.
			/// </summary>
			EventHandler changedHandler;
			public event EventHandler Changed
			{
				[MethodImpl(MethodImplOptions.Synchronized)]
				add
				{
					changedHandler = (EventHandler)Delegate.Combine(changedHandler, value);
				}
				[MethodImpl(MethodImplOptions.Synchronized)]
				remove
				{
					changedHandler = (EventHandler)Delegate.Remove(changedHandler, value);
				}
			}
		}

		//////////////////////////////////////////////////
		// Implementation of the TreeView
		//////////////////////////////////////////////////

		private class TreeNodeCollection : ICollection
		{
			/// <summary>
			/// Created on first Add, Insert or ChangeRange; null means empty. Count, ToArray,
			/// CopyTo and GetEnumerator treat null as empty.
			/// </summary>
			ArrayList nodes;
			TreeNode owner;

			public TreeNode[] ToArray()
			{
				if (nodes != null)
					return (TreeNode[])nodes.ToArray(typeof(TreeNode));
				else
					return new TreeNode[0];
			}

			/// <summary>
			/// Replaces the whole content with range, reusing the list if it exists.
			/// </summary>
			public void ChangeRange(TreeNode[] range)
			{
				if (nodes != null)
					nodes.Clear();
				else
					nodes = new ArrayList();

				nodes.AddRange(range);
			}

			public TreeNodeCollection(TreeNode owner)
			{
				this.owner = owner;
			}

			public void Add(TreeNode node)
			{
				if (nodes == null)
					nodes = new ArrayList();
				nodes.Add(node);
			}

			public void Insert(int index, TreeNode node)
			{
				if (nodes == null)
					nodes = new ArrayList();
				nodes.Insert(index, node);
			}

			public int IndexOf(TreeNode node)
			{
				return nodes.IndexOf(node);
			}

			public TreeNode this[int index]
			{
				get
				{
					return (nodes[index]) as TreeNode;
				}
			}

			/// <summary>
			/// Returns the sibling before node. With 3 nodes and node at index 0, wrap gives index
			/// 2 and no wrap gives null. A node not in the collection gives null.
			/// </summary>
			public TreeNode GetPrev(TreeNode node, bool wrap)
			{
				int index = IndexOf(node);
				if (index < 0)
					return null;
				
				index--;
				if (index < 0)
				{
					if (!wrap)
						return null;

					index = Count - 1;
				}

				return this[index];
			}

			/// <summary>
			/// Mirror of GetPrev: from the last of 3 nodes, index 3 reaches Count and becomes 0
			/// with wrap, or null without.
			/// </summary>
			public TreeNode GetNext(TreeNode node, bool wrap)
			{
				int index = IndexOf(node);
				if (index < 0)
					return null;

				index++;
				if (index >= Count)
				{
					if (!wrap)
						return null;

					index = 0;
				}

				return this[index];
			}			

			#region ICollection Members

			public bool IsSynchronized
			{
				get 
				{
					return false;
				}
			}

			public int Count
			{
				get 
				{
					if (nodes == null)
						return 0;
					else
						return nodes.Count;
				}
			}

			public void CopyTo(Array array, int index)
			{
				if (nodes != null)
					nodes.CopyTo(array, index);
			}

			public object SyncRoot
			{
				get 
				{
					// The collection itself serves as the lock object.
					return this;
				}
			}

			#endregion

			#region IEnumerable Member

			public IEnumerator GetEnumerator()
			{
				if (nodes == null)
					return new object[0].GetEnumerator();
				else
					return nodes.GetEnumerator();
			}

			#endregion
		}

		//////////////////////////////////////////////////

		private abstract class TreeNode
		{
			//--------------------------------------------//

			protected PropertyEditor propertyEditor;
			/// <summary>
			/// collapsed can only be true while expandable is true; the Collapsed setter keeps this
			/// rule.
			/// </summary>
			protected bool collapsed;
			protected bool expandable;
			protected TreeNodeCollection nodes;
			protected TreeNode parent;

			/// <summary>
			/// Absolute panel rectangle set by the last Paint; GetTreeNode hit-tests against it.
			/// </summary>
			protected Rectangle absRect;

			//--------------------------------------------//

			public abstract bool Exposable { get; }
			public abstract bool IsExposed { get; }

			//--------------------------------------------//

			public virtual bool Collapsed
			{
				get
				{
					return collapsed;
				}
				set
				{
					// A non-expandable node is always expanded. Every set that leaves it expanded
					// calls OnExpand again, even if it was already expanded.
					collapsed = expandable && value;					

					if (!collapsed)
						OnExpand();
				}
			}

			protected virtual void OnExpand()
			{
			}

			public bool Expandable
			{
				get
				{
					return expandable;
				}
			}

			public virtual void Expose(bool exposeDialog, bool allowInterfacePopup)
			{
			}

			public virtual void EditInterface()
			{
			}

			public virtual void Extern(bool externDialog)
			{
			}

			/// <summary>
			/// justTest asks whether there is an exposure or externalization to undo without
			/// undoing it; the base node has none.
			/// </summary>
			public virtual bool UnExpose_or_UnExternalize(bool justTest)
			{
				return false;
			}

			public virtual void OnDragDrop(DragEventArgs e, bool doDrop)
			{
				// By default nodes refuse drops, both on the drag-over test and on the drop.
				e.Effect = DragDropEffects.None;
			}

			public virtual Zalrafen.Kernel.CModel.IMember[] GetMembers()
			{
				return null;
			}
			

			public TreeNodeCollection Nodes
			{
				get
				{
					return nodes;
				}
			}

			public TreeNode Parent
			{
				get
				{
					return parent;
				}
			}

			public Rectangle AbsRect
			{
				get
				{
					return absRect;
				}
			}

			//--------------------------------------------//

			public TreeNode(PropertyEditor propertyEditor, TreeNode parent)
			{
				this.propertyEditor = propertyEditor;
				this.parent = parent;
				this.nodes = new TreeNodeCollection(this);
			}

			[Conditional("DEBUG")]
			public virtual void Dump(string indent)
			{
				IEnumerator ie = nodes.GetEnumerator();
				while (ie.MoveNext())
				{
					TreeNode o = (TreeNode)ie.Current;
				}
			}

			/// <summary>
			/// Depth-first refresh: a property node updates itself before its children, and
			/// collapsed children are updated too.
			/// </summary>
			public virtual void UpdateRecursive()
			{
				PropertyNode pn = this as PropertyNode;
				if (pn != null)
					pn.Update();

				IEnumerator ie = nodes.GetEnumerator();
				while (ie.MoveNext())
				{
					TreeNode o = (TreeNode)ie.Current;
					o.UpdateRecursive();
				}
			}

			/// <summary>
			/// Layout contract shown by the subclasses: pos holds the absolute top of the next node
			/// and moves with the graphics translation, max collects the widest right edge, and
			/// justMeasure lays out without drawing.
			/// </summary>
			public virtual void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
			{
			}

			public virtual string GetHint(string tag)
			{
				return null;
			}

			public virtual string GetHintTag(out string customDescription)
			{
				customDescription = null;
				return null;
			}

			/// <summary>
			/// Hit test against the rectangles from the last Paint. The node itself is checked
			/// first, and GetTag gets coordinates relative to its rectangle. Children are searched
			/// only when expanded, which skips the stale rectangles of hidden children. The first
			/// match wins.
			/// </summary>
			public TreeNode GetTreeNode(int x, int y, out string tag)
			{
				tag = null;
				TreeNode ret = null;

				if (absRect.Contains(x, y))
				{	
					tag = GetTag(x - absRect.X, y - absRect.Y);
					ret = this;
				}
				else if (!collapsed && nodes != null)
				{
					TreeNode node;
					IEnumerator ie = nodes.GetEnumerator();
					while (ie.MoveNext())
					{
						node = (TreeNode)ie.Current;

						ret = node.GetTreeNode(x, y, out tag);
						if (ret != null)
							break;
					}
				}

				return ret;
			}

			public virtual bool PopupContextMenu(Point at)
			{
				return false;
			}

			public virtual string GetTag(int x, int y)
			{
				return null;
			}

			public virtual void OnUpDownTimer()
			{
			}

			public virtual bool OnMouseDown(MouseEventArgs e)
			{
				return false;
			}

			public virtual bool OnMouseUp(MouseEventArgs e)
			{
				return false;
			}

			public virtual void OnMouseMove(MouseEventArgs e)
			{
				// Makes this node the hint object; the hint text then comes from GetHint or
				// GetHintTag.
				VDesigner.DynamicHint.SetHintObject(this);
			}
		}

		//////////////////////////////////////////////////

		private class RootNode : TreeNode
		{
			//--------------------------------------------//

			public RootNode(PropertyEditor propertyEditor) : base(propertyEditor, null)
			{
			}

			public override bool Exposable
			{
				get
				{
					return false;
				}
			}
			public override bool IsExposed
			{
				get
				{
					return false;
				}
			}

			public override void Dump(string indent)
			{
			}

			/// <summary>
			/// The root draws nothing itself; it paints its children in order, so they stack using
			/// the shared pos.
			/// </summary>
			public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
			{
				TreeNode node;
				IEnumerator ie = nodes.GetEnumerator();
				while (ie.MoveNext())
				{
					node = (TreeNode)ie.Current;
					node.Paint(height, e, ref pos, ref max, justMeasure);
				}
			}
		}

		//////////////////////////////////////////////////

		[DynamicHintTag("PropertyEditor.LabelNode")]
		private class LabelNode : TreeNode
		{
			private object forComponent;
			private string label;
			private Image icon;
			private string tbName;

			public string Label
			{
				get
				{
					return label;
				}
			}

			public override bool Exposable
			{
				get
				{
					return false;
				}
			}
			public override bool IsExposed
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Cached text width; -1 means not measured yet. It is measured on the first Paint and
			/// not redone when the label changes.
			/// </summary>
			private int w = -1;

			public LabelNode(PropertyEditor propertyEditor, TreeNode parent, string fixLabel) : base (propertyEditor, parent)
			{
				forComponent = null;
				expandable = false;
				label = fixLabel;
				icon = null;
			}

			public LabelNode(PropertyEditor propertyEditor, TreeNode parent, VComponent forComponent) : base (propertyEditor, parent)
			{
				this.forComponent = forComponent;
				expandable = false;

				// A component label takes its name at paint time; tbName is the component's
				// toolbox item name, drawn as a second line.
				tbName = VToolBox.GetItemName(forComponent);
			}

			public override bool OnMouseDown(MouseEventArgs e)
			{
				// A left double-click selects the component in the scene document that owns its
				// site; it returns false either way.
				if (e.Button == MouseButtons.Left && e.Clicks == 2 && forComponent is VComponent)
				{
					SceneDocument2 doc = Global.Mainform.DocumentManager.GetDocument(((VComponent)forComponent).Site) as SceneDocument2;
					if (doc != null)
						doc.SetSelection(forComponent);
				}
				return false;
			}

			public override void Dump(string indent)
			{
			}

			public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
			{
				// The label is refreshed from the component's current name on every paint so
				// renames show up.
				if (forComponent is Zalrafen.Kernel.CModel.IVComponent)
					this.label = ((Zalrafen.Kernel.CModel.IVComponent)forComponent).Name;
				label = label ?? "";

				VComponentDT dt = VComponentDT.Get(forComponent as VComponent);

				Image icon = (forComponent is VComponent) ? ((VComponent)forComponent).Icon : this.icon;

				if (w < 0)
					w = propertyEditor.GetCategoryWidth(e.Graphics, label) + 8 + 110;

				bool hot = (forComponent != null && propertyEditor.hotComponent == forComponent) || (propertyEditor.hotNode == this);

				Brush brush = propertyEditor.GetForeBrush(hot, false);
				
				Rectangle r = new Rectangle(36, 2, w + 36, height);
				Rectangle rr = r;
				rr.Offset(0, 16);

				// The hit rectangle starts at x 0 to cover the icon column, and is 16 taller to
				// include the toolbox-name line.
				absRect = r;
				absRect.X -= 36;
				absRect.Width += 36;
				absRect.Height += 16;
				absRect.Offset(pos);
				
				if (absRect.Right > max)
					max = absRect.Right;

				if (!justMeasure)
				{
					e.Graphics.DrawString(label, propertyEditor.boldFont, brush, r, nearFormat);

					if (tbName != null)
					{
						e.Graphics.DrawString(tbName, propertyEditor.Font, brush, rr, nearFormat);
					}

					if (icon != null)
					{
						// The icon is limited to 32x32 and right-aligned in the first 32 pixels: a
						// 16-wide icon is drawn at x 16.
						r.Width = Math.Min(32, icon.Width);
						r.Height = Math.Min(32, icon.Height);
						r.X = 32 - r.Width;

						e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
						System.Drawing.Drawing2D.InterpolationMode m = e.Graphics.InterpolationMode;
						e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
						
						e.Graphics.DrawImage(icon, r);

						e.Graphics.InterpolationMode = m;

						// When hot, non-linkable components get vertical braces, linkables with a
						// parent get plain braces, and linkables without a parent get none.
						if (hot)
						{
							Pen pen = propertyEditor.GetForePen(hot, false);
							r.Inflate(2, 2);
							if (forComponent is VLinkable)
							{
							if (((VLinkable)forComponent).Parent != null)
								PaintHelper.DrawBraces(e.Graphics, pen, r);
							}
							else
							PaintHelper.DrawBracesVertical(e.Graphics, pen, r);
						}
					}
				}

				// Example: height 16, expanded, with no children gives 16 + 16 + 2 + 0 + 1 + 1 + 4
				// = 40.
				int offset = height + 16 + 2 + (collapsed ? 1 : 0) + 1 + 1;
				if (nodes == null || nodes.Count == 0)
					offset += 4;

				// Translating the graphics lets the next node draw at local coordinates while pos
				// keeps the absolute position for hit testing.
				e.Graphics.TranslateTransform(0, offset);
				pos.Y += offset;
			}

			public override string GetHint(string tag)
			{
				return "Double Click to navigate to this node";
			}
			
			public override string ToString()
			{
				return label;
			}
		}

		//////////////////////////////////////////////////

		[DynamicHintTag("PropertyEditor.CategoryNode")]
		private class CategoryNode : TreeNode
		{
			private string category;
			private object [] instances;

			public string Category
			{
				get
				{
					return category;
				}
			}

			public override bool Exposable
			{
				get
				{
					return false;
				}
			}
			public override bool IsExposed
			{
				get
				{
					return false;
				}
			}

			public override bool Collapsed
			{
				get
				{
					return base.Collapsed;
				}
				set
				{
					// The new state is stored per category name in the design-time data of each
					// instance that is an IVComponent, so it survives rebuilding the tree.
					base.Collapsed = value;
					
					foreach (object o in instances)
					{
						IVComponent comp = o as IVComponent;

						if (comp != null)
							VComponentDT.Get(comp).SetCategoryCollapsed(category, collapsed);

					}
				}
			}

			private int w = -1;

			public CategoryNode(PropertyEditor propertyEditor, TreeNode parent, string category, object [] instances) : base (propertyEditor, parent)
			{
				this.category = category;
				this.instances = instances;
				this.expandable = true;

				// The initial state comes from the first instance only.
				if (instances != null && instances.Length > 0 && instances[0] is IVComponent)
				{
					VComponentDT dt = VComponentDT.Get((IVComponent)instances[0]);
					this.collapsed = dt.GetCategoryCollapsed(this.category);
				}
				else
					this.collapsed = false;
			}

			public override void Dump(string indent)
			{
			}

			public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
			{
				if (w < 0)
					w = propertyEditor.GetCategoryWidth(e.Graphics, category) + 8;
					
				bool hot = (propertyEditor.hotNode == this);
				Pen pen = propertyEditor.GetForePen(hot, false);
				Brush brush = propertyEditor.GetForeBrush(hot, false);

				// absRect covers only the header text and braces, not the spacing added below.
				Rectangle r = new Rectangle(16, 5, w, height);
				absRect = r;
				absRect.Offset(pos);

				if (absRect.Right > max)
					max = absRect.Right;
				
				if (!justMeasure)
				{
					e.Graphics.DrawString(category, propertyEditor.Font, brush, r, categoryFormat);
					r.Width -= 1;
					PaintHelper.DrawBracesWithCollapsed(e.Graphics, pen, r, collapsed, 1);
				}

				// Example: height 16 gives 16 + 2 + 0 + 5 + 2 = 25 when expanded and 23 when
				// collapsed.
				int offset = (height) + 2 + (collapsed ? -2 : 0) + 5 + 2;

				e.Graphics.TranslateTransform(0, offset);
				pos.Y += offset;

				// Collapsed categories skip their children, so those keep old rectangles;
				// GetTreeNode also skips them.
				if (!collapsed && nodes != null)
				{
					TreeNode node;
					IEnumerator ie = nodes.GetEnumerator();
					while (ie.MoveNext())
					{
						node = (TreeNode)ie.Current;
						node.Paint(height, e, ref pos, ref max, justMeasure);
					}
				}
			}

			public override string GetHint(string tag)
			{
				return category;
			}
			
			public override string ToString()
			{
				return category;
			}
		}

		//////////////////////////////////////////////////

		[DynamicHintTag("PropertyEditor.PropertyNode")]
		private partial class PropertyNode : TreeNode, IContextSender
		{
			private IPropTypeEditor editor;
			private PropTarget pt;
			private bool inhibitReset;
			private bool isFurtherAppearance;
			private bool exposable;
			private bool wasExpanedBefore;
			private string displayName;
			private bool markAsSource;

			private Rectangle rPB;
			private Rectangle rLabel;
			private Rectangle rWidth;
			private Rectangle rWidth2;
			private Rectangle rEdit;
			private Rectangle rrEdit;

			private Rectangle rUp;
			private Rectangle rDown;
			private Rectangle rReset;

			//////////////////////////////////////////

			private bool upDownActive;
			private object upDownOldValue;
			private int upDownCount;
			private int upDownDirection;
			private int upDownFactor;
			private int upDownFactorCount;
			private int upDownSpeedDouble;

			//////////////////////////////////////////
			
			private int mayExpose;
			private TreeNode mayExposeNode;

			private bool mayStartDragDrop;
			private bool mayStartDragDropRightMouse;
			private Point mayStartDragDropPos;

			private bool dragWidth;
			private bool dragWidth2;
			private Point dragWidthStartPos;
			private int dragWidthStart;

			private object [] startValues;

			//////////////////////////////////////////

			internal IPropTypeEditor Editor
			{
				get
				{
					return editor;
				}
			}

			public PropTarget PropTarget
			{
				get
				{
					return pt;
				}
			}

			public bool InhibitReset
			{
				get
				{
					return inhibitReset;
				}
				set
				{
					inhibitReset = value;
				}
			}

			public override bool Collapsed
			{
				get
				{
					return base.Collapsed;
				}
				set
				{
					base.Collapsed = value;

					// For a bound property, the expanded state is written into the binding's
					// DesignExpanded so it persists with the binding. Further-appearance nodes do
					// not write it.
					if (!isFurtherAppearance && pt.IsBound)
						pt.VPD.VProperty.Binding.DesignExpanded = !collapsed;
				}
			}

			public override bool Exposable
			{
				get
				{
					return exposable;
				}
			}
			public override bool IsExposed
			{
				get
				{
					return pt.IsExposed;
				}
			}

			public override bool UnExpose_or_UnExternalize(bool justTest)
			{	
				// Undoes whichever of exposure or externalization applies; with justTest it only
				// reports whether one applies.
				switch (pt.ExposedState)
				{
					case ExposedState.Exposed:
						if (!justTest)
							pt.VPD.VProperty.Unexpose(true);
						return true;

					case ExposedState.Extern:
						if (!justTest)
							pt.VPD.VProperty.UnmakeExternal();
						return true;
					
					default:
						return false;
				}
			}

			protected override void OnExpand()
			{				
				// For a bound property that is not an animation binding, the first expansion scans
				// the bound source component's properties as children of this node. The flag is
				// set even when the source is not a VComponent, so the scan is never retried.
				// Other properties let their type editor handle expansion.
				if (pt.IsBound && !pt.IsBoundAnimation)
				{
					if (!wasExpanedBefore)
					{
						wasExpanedBefore = true;
						VComponent c = pt.BoundSource as VComponent;
						if (c != null)
							propertyEditor.ScanProperties(this, new object[] {c}, propertyEditor.defaultWithCategories, propertyEditor.defaultWithLabels, pt.VPD.VProperty.Binding.SourceP);
					}
				}
				else
					editor.OnExpand();
			}
		}
	}
}
