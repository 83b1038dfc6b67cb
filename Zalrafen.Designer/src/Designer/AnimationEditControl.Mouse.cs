/*
 * Handles mouse input for the animation editor control, plus a few editing actions on its
 * selection. Mouse moves are routed to a pane by testing a series of screen rectangles in order.
 * Each pane handler updates the hovered element (mouseOver and the Over fields of the DT groups),
 * the cursor and the tooltip, and invalidates the control. A mouse down first replays the move
 * logic so the hover state matches the click point. It then switches on mouseOver to a pane
 * handler, which usually starts an action object that takes later mouse events until it is
 * cleared. State, slice and annotation renames open a LabelEdit, and callback handlers apply the
 * entered text.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer
{
	internal partial class AnimationEditControl : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
	{
        #region Actions

        /// <summary>
        /// Moves every selected keyframe to the current timeline position. Other selected objects,
        /// such as states, marks or connections, fail the KeyFrameBase cast and are left alone.
        /// Nothing happens without a slice or with a null selection.
        /// </summary>
        public void LineupControlPoints()
        {
            if (slice != null)
            {
                object[] sel = Selection;
                if (sel != null)
                {

                    // The action is announced by name before any keyframe position changes.
                    OnPerformingAction("Line-up Control Points");

                    foreach (object o in sel)
                    {
                        KeyFrameBase k = o as KeyFrameBase;
                        if (k != null)
                            k.Position = timeLine;
                    }

                    // Listeners are told through OnKeyframesMoved only after all selected
                    // keyframes have moved, so they see the final positions.
                    Invalidate();
                    OnKeyframesMoved();
                }
            }
        }

        #region Delete Selection
        /// <summary>
        /// True when anything at all is selected, whatever its type, so keyframes, states and marks
        /// all count.
        /// </summary>
        public bool CanDeleteSelection
        {
            get
            {
                return kfSelection.Count > 0;
            }
        }
        public void DeleteSelection()
        {
            if (CanDeleteSelection)
            {
                OnPerformingAction("Delete Animation Selection");

                // The items are read out before the selection is cleared, so the loop can still
                // dispose them while the selection no longer lists them.
                object[] items = kfSelection.Get();
                kfSelection.Clear();
                for (int n=0;n<items.Length;n++)
                {
                    if (items[n] is KeyFrameBase)
                    {
                        KeyFrameBase k = (KeyFrameBase)items[n];
                        // Glued keyframes are skipped, so they stay alive even though they were
                        // selected and the selection is now empty.
                        if (k.IsGlued == false) k.Dispose();
                    }
                    if (items[n] is State)
                    {
                        ((State)items[n]).Dispose();
                    }
                    if (items[n] is StateMark)
                    {
                        ((StateMark)items[n]).Dispose();
                    }
                }
                // Both display groups are reset only after all disposals are done.
                stateDTGroup.ClearAll();
                keyFrameDTGroup.ClearAll();

                // Unlike LineupControlPoints, deletion only repaints and does not call
                // OnKeyframesMoved.
                Invalidate();
            }
        }
        #endregion

        #region Selection

        /// <summary>
        /// Relays the selection object's Changed notification as this control's SelectionChanged
        /// event.
        /// </summary>
        private void kfSelection_Changed(object sender, EventArgs e)
        {
            OnSelectionChanged();
        }

        /// <summary>
        /// Fires the SelectionChanged event
        /// </summary>
        private void OnSelectionChanged()
        {
            // The event is raised with null EventArgs, so handlers must not use the second
            // argument.
            if (SelectionChanged != null) SelectionChanged(this, null);
        }


        /// <summary>
        ///  event that is fired when the selection changes
        /// </summary>
        public event EventHandler SelectionChanged;
        
        
        /// <summary>
        /// Return the currently selected objects
        /// </summary>
        public object[] Selection
        {
            get
            {
                return kfSelection.Get();
            }
        }
        

        /// <summary>
        /// Clear the current selection
        /// </summary>
        public void ClearSelection()
        {
            kfSelection.Clear();
        }

        /// <summary>
        /// Force refresh of selection min/max
        /// </summary>
        public void UpdateSelectionMinMax()
        {
            // The selection's min/max is what OnDiagramMouseMove and OnDiagramMouseDown read
            // through MinMaxHasRange, MinKFpixel and MaxKFpixel to find the scale edges.
            kfSelection.UpdateMinMax();
        }

        #endregion // selectino and misc actions
        #endregion // actions

        #region Mouse Move

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // While the control is flagged tooSmall, all hover tracking is skipped.
            if (tooSmall) return;

            // An action that asks for mouse moves gets them exclusively, so hover state, cursor
            // and tooltips are frozen while it runs.
            if (action != null && action.NeedMouseMove)
            {
                action.OnMouseMove(e);
                return;
            }

            Point p = new Point(e.X, e.Y);

            // The first rectangle that contains the point wins, so the order matters. The tree
            // area, including its bar, is tested before the diagram, and diagramArea is split by
            // view mode between the key-frame diagram and the logic graph.
            if (treeAreaWithBar.Contains(p))         OnTreeMouseMove(e);
            else if (viewMode != AnimEditViewMode.Logic && diagramArea.Contains(p))     OnDiagramMouseMove(e);
            else if (viewMode == AnimEditViewMode.Logic && diagramArea.Contains(p))     OnLogicMouseMove(e);
            else if (splitterLArea.Contains(p))         OnSplitterLMouseMove(e);
            else if (splitterRArea.Contains(p))         OnSplitterRMouseMove(e);
            else if (arrowArea.Contains(p))             OnArrowMouseMove(e);
            else if (statusArea.Contains(p))            OnStatusMouseMove(e);
            else if (scaleArea.Contains(p))             OnScaleMouseMove(e);
            else if (sliceArea.Contains(p))             OnSliceMouseMove(e);
            else if (stateArea.Contains(p))             OnStateMouseMove(e);
            else if (propTitleArea.Contains(p))         OnValuesTitleMouseMove(e);
            else if (propArea.Contains(p))              OnValuesMouseMove(e);
            else
            {
                // Outside every area, hover is reset only when no action is active, so an action
                // that does not take moves keeps its state.
                if (action == null)
                {
                    SetMouseOver(MouseOver.None);
                    Cursor.Current = Cursors.Default;
                }
            }

        }

        /// <summary>
        /// Hit-tests the logic graph in priority order: states first, then connections, then
        /// annotations. Once found is set, the later searches are skipped. changed records whether
        /// any hover field changed, and the tooltip and repaint are only touched then.
        /// duringDragDrop stops cursor and tooltip changes and leaves only the hover fields and
        /// repaint.
        /// </summary>
        private void DoLogicMouseOver(int x, int y, bool duringDragDrop)
        {
            SetMouseOver(MouseOver.Logic);
            
            bool changed = false;
            bool found = false;
            string toolTip = null;

			#region search for a state

            if (!found)
            {
                bool lab;
                // lab tells whether the hit was on the state's label rather than its box, which
                // OnLogicMouseDown uses to choose between rename/label move and select/state move.
                StateDT s = stateDTGroup.Find(x, y, out lab);
                found = s != null;
                // A change is either a different hovered state, or the same state with the pointer
                // moving between its label and its box. Two null results in a row count as no
                // change.
                if (s != stateDTGroup.Over || (s != null && lab != stateDTGroup.OverLabel))
                {
                    changed = true;
                    stateDTGroup.Over = s;
                    stateDTGroup.OverLabel = lab;
                    // Hovering a state clears annotation and connection hover, so only one kind of
                    // element is highlighted and acted on by a click.
                    if (s != null)
                    {
                        toolTip = null;
                        stateDTGroup.OverAnnotation = null;
                        connectionDTGroup.Over = null;
                    }
                }
            }

			#endregion // search for a state

			#region search for a connection

            int cHandle;
            if (!found)
            {
                // cHandle selects the tooltip below: 0 describes the connection with its slice and
                // the two mark times, 1 shows the begin rule and 2 the end rule. Any other index
                // shows no tip.
                ConnectionDT connection = connectionDTGroup.Find(x, y, out cHandle);

                found = connection != null;

                // This also resets a stale connection hover to null when the pointer leaves all
                // connections, because Find then returns null.
                if (connection != connectionDTGroup.Over || connectionDTGroup.OverHandleIndex != cHandle)
                {
                    changed = true;
                    connectionDTGroup.Over = connection;
                    connectionDTGroup.OverHandleIndex = cHandle;
                    if (connection != null)
                    {
                        stateDTGroup.Over = null;
                        stateDTGroup.OverAnnotation = null;
                        switch (cHandle)
                        {
                            case 0:
                                toolTip = string.Format("Slice {0}\n{1} to {2}", connection.connection.Slice.Name, FormatTime(connection.connection.Mark1.Position, false), FormatTime(connection.connection.Mark2.Position, false));
                                break;
                            case 1:
                                // A null rule set is shown as the text "no rule applied" rather
                                // than left blank.
                                toolTip = connection.connection.RulesBegin == null ? "no rule applied" : connection.connection.RulesBegin.ToString();
                                break;
                            case 2:
                                toolTip = connection.connection.RulesEnd == null ? "no rule applied" : connection.connection.RulesEnd.ToString();
                                break;
                            default:
                                toolTip = null;
                                break;
                        }
                    }
                }
            }

			#endregion // search for a connection

			#region search for an Annotation

            AnnotationHandle annoHandle;
            if (!found)
            {
                Annotation a = stateDTGroup.FindAnnotation(x, y, out annoHandle);
                found = a != null;
                // The hover is updated when either the annotation or the handle under the pointer
                // differs, so moving from an edge to a corner of the same annotation also counts
                // as a change.
                if (a != stateDTGroup.OverAnnotation || annoHandle != stateDTGroup.OverAnnotationHandle)
                {
                    changed = true;
                    stateDTGroup.OverAnnotation = a;
                    stateDTGroup.OverAnnotationHandle = annoHandle;
                    if (a != null)
                    {
                        stateDTGroup.Over = null;
                        connectionDTGroup.Over = null;
                        toolTip = a.Text;
                    }
                }
                // The resize cursor is set on every move over an annotation, not only when the
                // hover changes.
                if (a != null && !duringDragDrop)
                {
                    switch (annoHandle)
                    {
                        // Side handles get single-axis cursors. Corners get diagonal cursors:
                        // TopLeft and BottomRight share NWSE, and BottomLeft and TopRight share
                        // NESW.
                        case AnnotationHandle.Left:
                        case AnnotationHandle.Right:
                            Cursor.Current = Cursors.SizeWE; break;
                        case AnnotationHandle.Top:
                        case AnnotationHandle.Bottom:
                            Cursor.Current = Cursors.SizeNS; break;
                        case AnnotationHandle.TopLeft:
                        case AnnotationHandle.BottomRight:
                            Cursor.Current = Cursors.SizeNWSE; break;
                        case AnnotationHandle.BottomLeft:
                        case AnnotationHandle.TopRight:
                            Cursor.Current = Cursors.SizeNESW; break;
                        case AnnotationHandle.None:
                        default:
                            Cursor.Current = Cursors.Default; break;
                    }
                }
            }

			#endregion // search for an Annotation

			#region clear mouse cursor

            // With nothing under the pointer and no drag in progress, the cursor reverts to the
            // default.
            if (!found && !duringDragDrop)
            {
                Cursor.Current = Cursors.Default;
            }

			#endregion // clear mouse cursor

			#region invalidate

            if (changed)
            {
                // When nothing was hit, toolTip is still null here, so a change to "nothing
                // hovered" clears the tip.
                if (duringDragDrop == false) SetToolTip(toolTip);
                Invalidate();
            }

			#endregion // invalidate
		}

        private void OnLogicMouseMove(MouseEventArgs e)
        {
            DoLogicMouseOver(e.X, e.Y, false);
        }

        /// <summary>
        /// With the property pane hidden, the title area neither sets mouseOver nor changes the
        /// cursor.
        /// </summary>
        private void OnValuesTitleMouseMove(MouseEventArgs e)
        {
            if (showPropertyPane)
            {
                SetMouseOver(MouseOver.ValueTitle);
                Cursor.Current = Cursors.Default;
            }
        }

        private void OnValuesMouseMove(MouseEventArgs e)
        {
            if (showPropertyPane)
            {
                SetMouseOver(MouseOver.Values);
                Cursor.Current = Cursors.Default;
                // Only the values area is repainted when the hovered channel changes.
                ChannelDT c = channelDTGroup.Find(e.X, e.Y);
                if (c != channelDTGroup.Over)
                {
                    channelDTGroup.Over = c;
                    Invalidate(propArea);
                }
            }
        }

        private void OnTreeMouseWheel(MouseEventArgs e)
        {
            // Half the wheel delta scrolls the tree. One standard notch of 120 shifts treePos.Y by
            // 60, and a positive delta increases Y.
            SetTreePos(new Point(treePos.X, treePos.Y + e.Delta / 2));
        }

        private void OnTreeMouseMove(MouseEventArgs e)
        {
            SetMouseOver(MouseOver.Tree);
            Cursor.Current = Cursors.Default;
            TreeNodeDT nodeDT = treeNodeDTGroup.Find(e.X, e.Y);
            if (nodeDT != treeNodeDTGroup.Over)
            {
                treeNodeDTGroup.Over = nodeDT;
                Invalidate();
            }
            // An empty treeBarRect means no bar is present, so the pointer can never be over it.
            bool newState = !treeBarRect.IsEmpty ? treeBarRect.Contains(e.X, e.Y) : false;
            if (newState != treeBarOver)
            {
                treeBarOver = newState;
                Invalidate();
            }
        }

        private void OnDiagramMouseMove(MouseEventArgs e)
        {
            SetMouseOver(MouseOver.Diagram);

            CPOver cpOver;
            // cpOver reports which part of the keyframe is under the pointer. It is stored with
            // the keyframe, and either one changing triggers a repaint.
            KeyFrameDT kfDT = keyFrameDTGroup.Find(e.X, e.Y, out cpOver);
            
            if (kfDT != keyFrameDTGroup.Over || cpOver != keyFrameDTGroup.CPOver)
            {
                keyFrameDTGroup.Over = kfDT;
                keyFrameDTGroup.CPOver = cpOver;
                // The tree area is repainted along with the diagram whenever the hovered keyframe
                // or control point changes.
                Invalidate(diagramArea);
                Invalidate(treeArea);
                if (kfDT != null && kfDT.kf != null)
                {
                    // The tooltip text is "(null)" for a null value and "(no value)" for the
                    // KeyFrameBase.NOVALUE marker, otherwise the value's ToString, followed by " @
                    // " and the formatted key time.
                    string x = kfDT.kf.GetValue() == null ? "(null)" : (kfDT.kf.GetValue() == KeyFrameBase.NOVALUE) ? "(no value)" : kfDT.kf.GetValue().ToString();
                    SetToolTip(string.Format("{0} @ {1}", x, FormatTime(kfDT.kf.Position, false)));
                    Cursor.Current = Cursors.Cross;
                }
                else
                {
                    SetToolTip(null);
                    Cursor.Current = null;
                }
            }

            // Over a keyframe, the selection-edge test is skipped and the cursor set above stays.
            if (keyFrameDTGroup.Over != null) return;

            if (kfSelection.MinMaxHasRange)
            {
                // The time under the mouse is mapped back to a pixel column: (time -
                // timeRange.Start) / timeRangePerPixel + diagramArea.Left. For example, start 0,
                // 0.01 per pixel, time 1.0 and left 100 give pixel 200. Within one pixel of the
                // selection's min or max column, the horizontal resize cursor shows, matching the
                // test in OnDiagramMouseDown that starts ScaleKFAction.
                int pos = (int)((GetTimeForMouse(e.X) - timeRange.Start) / timeRangePerPixel) + diagramArea.Left;
                if (Math.Abs(pos - kfSelection.MinKFpixel) <= 1)
                {
                    Cursor.Current = Cursors.SizeWE;
                    return;
                }
                else if (Math.Abs(pos - kfSelection.MaxKFpixel) <= 1)
                {
                    Cursor.Current = Cursors.SizeWE;
                    return;
                }
            }

            Cursor.Current = Cursors.Default;
        }

        private void OnSplitterLMouseMove(MouseEventArgs e)
        {
            // The split cursor is set only when SetMouseOver returns true.
            if ((SetMouseOver(MouseOver.SplitterL))) Cursor.Current = Cursors.VSplit;
        }

        private void OnSplitterRMouseMove(MouseEventArgs e)
        {
            // The right splitter reacts only while the property pane is shown.
            if (showPropertyPane && SetMouseOver(MouseOver.SplitterR)) Cursor.Current = Cursors.VSplit;
        }

        private void OnArrowMouseMove(MouseEventArgs e)
        {
            if (SetMouseOver(MouseOver.Arrow))
            {
                // The tooltip names what a click on the arrow will do, depending on whether the
                // values pane is currently shown.
                SetToolTip(!showPropertyPane ? "Show Values" : "Hide Values");
                Cursor.Current = Cursors.Default;
            }
        }

        private void OnScaleMouseMove(MouseEventArgs e)
        {
            // timeBarOver feeds the painting of the scale area and OnScaleMouseDown's choice
            // between dragging the time bar and moving the timeline.
            bool newState = timeBar.Contains(e.X, e.Y);
            if (newState != timeBarOver) 
            {
                timeBarOver = newState;
                Invalidate(scaleArea);
            }
            SetMouseOver(MouseOver.Scale);
            Cursor.Current = Cursors.Default;
        }

        private void OnStatusMouseMove(MouseEventArgs e)
        {
            SetMouseOver(MouseOver.Status);
            SetToolTip("TimeLine Position");
            Cursor.Current = Cursors.Default;
        }

        private void OnSliceMouseMove(MouseEventArgs e)
        {
            SetMouseOver(MouseOver.Slice);
            Cursor.Current = Cursors.Default;
            // mouseOverSlice is set to Name only here, and OnSliceMouseDown checks it before
            // opening the slice rename box.
            if (sliceNameArea.Contains(e.X, e.Y))
            {
                SetMouseOverSlice(MouseOverSlice.Name);
            }
        }

        private void OnStateMouseMove(MouseEventArgs e)
        {
            SetMouseOver(MouseOver.State);
            Cursor.Current = Cursors.Default;

            // Only a change of hovered marker updates the tooltip and repaints, so resting on one
            // marker does not refresh the tip.
            MarkerDT newOver = markerDTGroup.Find(e.X, e.Y);
            if (newOver != markerDTGroup.Over)
            {
                markerDTGroup.Over = newOver;
                if (newOver != null)
                {
                    SetToolTip(MakeMarkerTooltip(newOver.mark));
                }
                else
                {
                    SetToolTip(null);
                }
                Invalidate();
            }
        }

        private string MakeMarkerTooltip(StateMark mark)
        {
            // Builds "StateName @ formatted time" from the mark's state name and its position.
            return string.Format("{0} @ {1}", mark.State.Name, FormatTime(mark.Position, false));
        }
        #endregion

        #region Mouse Down

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken before the tooSmall check, so even a too-small control gets keyboard
            // focus on click.
            if (!Focused)
                Focus();

            if (tooSmall) return;

            // A running action receives the press instead of the pane handlers, for example a
            // second button pressed during a drag.
            if (action != null)
            {
                action.OnMouseDown(e);
                return;
            }

            // The move logic is replayed so mouseOver and every Over field describe the click
            // point even if no move event came first. The switch below depends on this.
            OnMouseMove(e);
            TreeHasFocus = null;
            // The edit menu is refreshed before dispatch, after TreeHasFocus is cleared, and again
            // after the handler runs, so it reflects any selection or focus change the handler
            // made.
            VDesigner.ZalrafenDesigner.UpdateEditMenu(null);

            switch (mouseOver)
            {
                case MouseOver.SplitterL: OnSplitterLMouseDown(e); break;
                case MouseOver.SplitterR: OnSplitterRMouseDown(e); break;
                case MouseOver.Arrow: OnArrowMouseDown(e); break;
                case MouseOver.Tree: OnTreeMouseDown(e); break;
                case MouseOver.Diagram: OnDiagramMouseDown(e); break;
                case MouseOver.Scale: OnScaleMouseDown(e); break;
                case MouseOver.Status: OnStatusMouseDown(e); break;
                case MouseOver.Slice: OnSliceMouseDown(e); break;
                case MouseOver.State: OnStateMouseDown(e); break;
                case MouseOver.Values: OnValuesMouseDown(e); break;
                case MouseOver.ValueTitle: OnValueTitleMouseDown(e); break;
                case MouseOver.Logic: OnLogicMouseDown(e); break;
            }

            VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
        }

        /// <summary>
        /// Opens an in-place rename box over a state's label in the logic view. The label rectangle
        /// is moved from logic space to control space: offset by logicPos, position scaled by
        /// logicScale, then offset by diagramArea. For example, a label at (10,20) with logicPos
        /// (5,5), scale 2 and the diagram at (200,30) ends at (230,80). Width and height are not
        /// scaled.
        /// </summary>
        private void EditStateName(State state)
        {
            if (state != null)
            {
                StateDT stateDT = stateDTGroup.Get(state);
                if (stateDT != null)
                {
                    Rectangle rect = stateDT.LabelRectangle;
                    rect.Offset(logicPos);
                    rect.X = (int)(rect.X * logicScale);
                    rect.Y = (int)(rect.Y * logicScale);
                    rect.Offset(diagramArea.Location);
                    // The editor is kept in logicStateNameEdit, and StateNameEditDone sets it back
                    // to null.
                    logicStateNameEdit = new LabelEdit(this, this.ForeColor, this.BackColor, rect, state.Name, new LabelEditHandler(StateNameEditDone), state, HorizontalAlignment.Center, true);
                }
            }
        }

        /// <summary>
        /// Left button acts on whichever state, connection or annotation is hovered. The three
        /// tests are independent, but DoLogicMouseOver normally leaves only one of them non-null.
        /// Middle pans or zooms, and right drags a new connection from a state.
        /// </summary>
        private void OnLogicMouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // clicked on a state?

                bool clicked = false;

                if (stateDTGroup.Over != null)
                {
                    clicked = true;
                    // did the click hit the label or the box of a state?
                    if (stateDTGroup.OverLabel)
                    {
                        // Double-clicking a label renames the state, while a single click starts
                        // dragging the label.
                        if (e.Clicks == 2)
                        {
                            EditStateName(stateDTGroup.Over.state);
                        }
                        else
                        {
                            action = new StateLabelMoveAction(this, e, stateDTGroup.Over.state);
                        }
                    }
                    else
                    {
                        if (e.Clicks == 2)
                        {
                            SelectState(stateDTGroup.Over.state, true, true);
                        }
                        else
                        {
                            // The selection update is batched. Without Shift the selection is
                            // replaced, and with Shift the state is added to it. A StateMoveAction
                            // then starts for the clicked state.
                            this.kfSelection.BeginUpdate();
                            if ((ModifierKeys & Keys.Shift) == 0)
                            {
                                this.kfSelection.Clear();
                            }
                            this.kfSelection.Add(stateDTGroup.Over.state);
                            SelectState(stateDTGroup.Over.state, false, true);
                            this.kfSelection.EndUpdate();
                            action = new StateMoveAction(this, e, stateDTGroup.Over.state);
                        }
                    }
                }
                
                // clicked on a connection?
                if (connectionDTGroup.Over != null)
                {
                    clicked = true;
                    if (e.Clicks == 2)
                    {
                        // Double-clicking a connection switches to its slice and frames its two
                        // marks with 10% of their distance as margin on each side. For example,
                        // marks at 2 and 4 give a range of 1.8 to 4.2. The view then returns to
                        // the previous mode, and return skips the rest of the handler.
                        StateConnection connection = connectionDTGroup.Over.connection;
                        this.Slice = connection.Slice;
                        double t1 = connection.Mark1.Position;
                        double t2 = connection.Mark2.Position;
                        double fade = Math.Abs(t1 - t2);
                        TimeRange = new DisplayRange(Math.Min(t1, t2) - fade * 0.1, Math.Max(t1, t2) + fade * 0.1);
                        ViewMode = prevViewMode;
                        return;
                    }
                    else
                    {
                        this.kfSelection.BeginUpdate();
                        // For connections the additive modifier is Control, whereas states use
                        // Shift.
                        if ((ModifierKeys & Keys.Control) == 0)
                        {
                            this.kfSelection.Clear();
                        }
                        this.kfSelection.Add(connectionDTGroup.Over.connection);
                        this.kfSelection.EndUpdate();

                        action = new ConnectionMoveAction(this, e, connectionDTGroup.Over);
                    }
                }

                // clicked on an annotation?
                if (stateDTGroup.OverAnnotation != null)
                {
                    clicked = true;
                    if (e.Clicks == 2)
                    {
                        // The annotation rectangle is shrunk by one pixel, then mapped to control
                        // space like EditStateName. The editor uses the annotation's own back
                        // color and is not stored in a field.
                        Rectangle r = stateDTGroup.OverAnnotation.Rectangle;
                        r.Inflate(-1, -1);
                        r.Offset(logicPos);
                        r.X = (int)(r.X * logicScale);
                        r.Y = (int)(r.Y * logicScale);
                        r.Offset(diagramArea.Location);
                        new LabelEdit(this, this.ForeColor, this.stateDTGroup.OverAnnotation.BackColor, r, stateDTGroup.OverAnnotation.Text, new LabelEditHandler(annoEditDone), stateDTGroup.OverAnnotation, HorizontalAlignment.Center, false, true);
                    }
                    else
                    {
                        action = new AnnotationEditAction(this, e, stateDTGroup.OverAnnotation, stateDTGroup.OverAnnotationHandle);
                    }
                }


                // if not clicked on anything, all selection is cleared
                if (!clicked)
                {
                    // A left click on empty space clears the selection.
                    this.kfSelection.Clear();
                }

                // A double click on empty space calls FreeLogicDoubleClick's handlers when it is set.
                if (stateDTGroup.Over == null && stateDTGroup.OverAnnotation == null && this.connectionDTGroup.Over == null && e.Clicks == 2)
                {
                    if (connectionDTGroup.Over == null && freeLogicDoubleClickHandler != null) freeLogicDoubleClickHandler(this, e);
                }

            }

            // middel button used to pan
            if (e.Button == System.Windows.Forms.MouseButtons.Middle)
            {
                // A middle double-click zooms the view and a single middle press starts panning
                // the logic graph.
                if (e.Clicks == 2)
                {
                    ZoomView();
                }
                else
                {
                    action = new LogicPanAction(this, e.X, e.Y);
                }
            }

            // right button to create connections
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // A right press on a state starts creating a connection from it. Elsewhere, the
                // right button does nothing in this handler.
                if (stateDTGroup.Over != null)
                {
                    action = new CreateConnectionAction(this, e, stateDTGroup.Over.state);
                }
            }
        }

        /// <summary>
        /// Shared by the logic-view label edit and the values-pane title edit. It releases
        /// logicStateNameEdit on every outcome. A rename that throws is logged instead of
        /// propagating, and the control repaints whether or not the edit was accepted.
        /// </summary>
        private void StateNameEditDone(object sender, LabelEditEventArgs e)
        {
            this.logicStateNameEdit = null;
            try
            {
                if (e.Result == DialogResult.OK)
                {
                    ((State)e.StateObject).Name = e.LabelText;
                }
            }
            catch (Exception x)
            { 
                VLog.Error("AE", "Error Renaming State", x, VPopup.DesignOnly);
            }
            Invalidate();
        }

        /// <summary>
        /// On OK, an annotation whose text is empty after trimming is removed from the logic's
        /// annotations. Otherwise the untrimmed text is stored. Cancel changes nothing and does not
        /// repaint.
        /// </summary>
        private void annoEditDone(object sender, LabelEditEventArgs e)
        {
            if (e.Result == DialogResult.OK)
            {
                Annotation a = (Annotation)e.StateObject;
                string t = e.LabelText.Trim();
                if (t != "")
                {
                    a.Text = e.LabelText;
                }
                else
                {
                    animation.Logic.Annotations.Remove(a);
                }
                Invalidate();
            }
        }

        private void OnValueTitleMouseDown(MouseEventArgs e)
        { 
            if (slice != null && selectedState != null)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left && e.Clicks == 2)
                {
                    // Double-clicking the values-pane title renames the selected state in place,
                    // inside propTitleArea, with a blue text color.
                    new LabelEdit(this, Color.FromArgb(0x40, 0x40, 0xFF), BackColor, propTitleArea, selectedState.Name, new LabelEditHandler(StateNameEditDone), selectedState, HorizontalAlignment.Left, false);
                }
            }
        }

        /// <summary>
        /// A middle press starts panning the values pane. The channel test comes after it, so when
        /// the pointer is on a channel whose editor paints, the editor's MouseDown result replaces
        /// any pan action, whatever the button.
        /// </summary>
        private void OnValuesMouseDown(MouseEventArgs e)
        {
            if (slice != null) 
            {
                // middel button used to pan
                if (e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    action = new ValuesPanAction(this, e.X, e.Y);
                }
                if (channelDTGroup.Over != null)
                {
                    ValueEditor ed = channelDTGroup.Over.GetEditor(this);
                    if (ed.ShouldPaint())
                    {
                        action = ed.MouseDown(e);
                    }
                }
            }
        }
    
        private void OnTreeMouseDown(MouseEventArgs e)
        {
            if (slice != null)
            {
                // middel button used to pan
                if (e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    action = new TreePanAction(this, e.X, e.Y);
                }

                // right button collapses/expands tree nodes 
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    // A right press on a node starts collapsing or expanding it. On empty tree
                    // space it only drops tree focus and refreshes the edit menu.
                    if (treeNodeDTGroup.Over != null)
                    {
                        action = new TreeCollapseAction(this, e);
                    }
                    else
                    {
                        TreeHasFocus = null;
                        VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
                        this.Invalidate();
                    }
                }

                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // A left press on a node starts selection, a press on the tree bar drags it,
                    // and anywhere else drops tree focus.
                    if (treeNodeDTGroup.Over != null)
                    {
                        action = new TreeSelectAction(this, e);
                    }
                    else if (treeBarOver)
                    {
                        action = new TreeScrollBarAction(this, e);
                    }
                    else
                    {
                        TreeHasFocus = null;
                        VDesigner.ZalrafenDesigner.UpdateEditMenu(null);
                        this.Invalidate();
                    }
                }
            }
        }
    
        private void OnDiagramMouseDown(MouseEventArgs e)
        {
            if (slice != null)
            {
                // middel button used to pan
                if (e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    // Middle button: a double-click zooms, Control starts a zoom box, and a plain
                    // press pans.
                    if (e.Clicks == 2)
                    {
                        ZoomView();
                    }
                    else if ((ModifierKeys & Keys.Control) != 0)
                    {
                        action = new ZoomBoxAction(this, e);
                    }
                    else
                    {
                        action = new DiagramPanAction(this, e.X, e.Y);
                    }
                }

                // left button moves/creates/selects keyframes
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // Left button priority: a hovered keyframe edits its control point, Shift
                    // starts a selection box, a press within one pixel of the selection's min or
                    // max column scales the keys, and anything else moves the timeline. The pixel
                    // test is the same formula as in OnDiagramMouseMove, so the cursor shown
                    // predicts the action.
                    if (keyFrameDTGroup.Over != null)
                    {
                        action = new EditControlPointAction(this, e, keyFrameDTGroup.Over, keyFrameDTGroup.CPOver);
                    }
                    else if ((ModifierKeys & Keys.Shift) != 0)
                    {
                        action = new SelectionBoxAction(this, e);
                    }
                    else
                    {
                        int pos = (int)((GetTimeForMouse(e.X) - timeRange.Start) / timeRangePerPixel) + diagramArea.Left;
                        if (kfSelection.MinMaxHasRange && Math.Abs(pos - kfSelection.MinKFpixel) <= 1)
                        {
                            // false picks the minimum edge and true the maximum edge of the
                            // selected range.
                            action = new ScaleKFAction(this, e, false);
                        }
                        else if (kfSelection.MinMaxHasRange && Math.Abs(pos - kfSelection.MaxKFpixel) <= 1)
                        {
                            action = new ScaleKFAction(this, e, true);
                        }
                        else
                        {
                            action = new TimeLineMoveAction(this, e, TLM.Diagram);
                        }
                    }
                }
                         
                // right button move timeline position
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    // A single right click on a keyframe edits its control point, like the left
                    // button.
                    if (e.Clicks == 1)
                    {
                        if (keyFrameDTGroup.Over != null)
                        {
                            action = new EditControlPointAction(this, e, keyFrameDTGroup.Over, keyFrameDTGroup.CPOver);
                        }
                    }
                    else if (e.Clicks == 2)
                    {
                        // A right double-click with Control toggles between the logic view and the
                        // previous mode. Without Control it toggles Time and Diagram, and any mode
                        // other than Time, Logic included, goes to Time.
                        if ((ModifierKeys & Keys.Control) != 0)
                        {
                            if (viewMode == AnimEditViewMode.Logic)
                                ViewMode = prevViewMode;
                            else
                                ViewMode = AnimEditViewMode.Logic;
                        }
                        else
                        {
                            if (viewMode == AnimEditViewMode.Time)
                                ViewMode = AnimEditViewMode.Diagram;
                            else
                                ViewMode = AnimEditViewMode.Time;
                        }
                    }
                }

            }
        }
    
        private void OnSplitterLMouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // The bool tells the splitter action which splitter is dragged: false for the left
                // one here and true for the right one in OnSplitterRMouseDown.
                action = new SplitterLRMoveAction(this, e.X, false);
            }
        }

        private void OnSplitterRMouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                action = new SplitterLRMoveAction(this, e.X, true);
            }
        }

        private void OnArrowMouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                action = new ArrowClickAction(this);
            }
        }

        private void OnStatusMouseDown(MouseEventArgs e)
        {
            // In the logic view the status area ignores clicks. Otherwise the left or middle
            // button drags the timeline.
            if (viewMode != AnimEditViewMode.Logic)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left || e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    action = new TimeLineMoveAction(this, e, TLM.Status);
                }
            }
        }

        private void OnScaleMouseDown(MouseEventArgs e)
        {
            if (slice != null && ViewMode != AnimEditViewMode.Logic)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // A left press on the time bar drags the bar and elsewhere moves the timeline,
                    // while the middle button always drags the bar.
                    if (timeBarOver)
                    {
                        action = new TimeBarMoveAction(this, e);
                    }
                    else
                    {
                        action = new TimeLineMoveAction(this, e, TLM.Scale);
                    }
                }
                if (e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    action = new TimeBarMoveAction(this, e);
                }
            }
        }
        
        private void OnSliceMouseDown(MouseEventArgs e)
        {
            if (slice != null)
            {
                // A left double-click on the slice's name area opens an in-place rename with the
                // slice as the edit's state object.
                if (e.Button == System.Windows.Forms.MouseButtons.Left && e.Clicks == 2)
                {
                    if (mouseOverSlice == MouseOverSlice.Name)
                    {
                        new LabelEdit(this, this.ForeColor, BackColor, sliceNameArea, slice.Name, new LabelEditHandler(SliceNameEdit_Done), this.slice, HorizontalAlignment.Left, true);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a slice rename only when the text differs from the old name. If Name still reads
        /// the old value after the assignment, the new name was not taken and "invalid name" is
        /// shown. Exceptions from the rename are shown to the user in a message box.
        /// </summary>
        private void SliceNameEdit_Done(object sender, LabelEditEventArgs e)
        {
            if (e.Result == DialogResult.OK)
            {
                try
                {
                    Slice s = e.StateObject as Slice;
                    if (s != null)
                    {
                        string o = s.Name;
                        if (o != e.LabelText)
                        {
                            s.Name = e.LabelText;
                            if (o == s.Name) MessageBox.Show("invalid name");
                        }
                    }
                }
                catch (Exception x)
                {
                    MessageBox.Show(x.Message);
                }
            }
            Invalidate();
        }

        /// <summary>
        /// In time-based views, a left press on a marker starts dragging it. On a double-click, the
        /// timeline first jumps to the marker and its state is applied, and the drag action is
        /// still created. A right press on a marker only repaints.
        /// </summary>
        private void OnStateMouseDown(MouseEventArgs e)
        {
            if (slice != null)
            {
                if (viewMode != AnimEditViewMode.Logic)
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        if (markerDTGroup.Over != null)
                        {
                            if (e.Clicks == 2)
                            {
                                TimeLine = markerDTGroup.Over.mark.Position;
                                animation.ApplyState(markerDTGroup.Over.mark.State, true);
                            }
                            action = new MarkerMoveAction(this, e, markerDTGroup.Over.mark);
                        }
                    }
                    if (e.Button == System.Windows.Forms.MouseButtons.Right)
                    {
                        if (markerDTGroup.Over != null)
                        {
                            Invalidate();
                        }
                    }
                }
            }
        }

        public bool CanCreateMarker
        {
            get
            {
                // A marker can be created whenever a slice is loaded.
                return (slice != null);
            }
        }

        public bool CanCreateMarkerWithNewState
        {
            get
            {
                // The timeline is snapped with AlignToTimeGrid before comparing. The result is
                // false when any mark of the current slice sits exactly at the snapped time. For
                // example, if the timeline snaps to 1.0 and a mark is at 1.0, no marker with a new
                // state can be created there.
                double t = AlignToTimeGrid(timeLine);

                if (CanCreateMarker)
                {
                    IEnumerator e = animation.Logic.Marks.Enumerate(slice);
                    while (e.MoveNext())
                    {
                        StateMark mark = (StateMark)e.Current;
                        // The comparison is exact equality of doubles, so only a mark at precisely
                        // the snapped time blocks creation.
                        if (mark.Position == t) return false;
                    }
                    return true;
                }
                return false;
            }
        }

        #endregion

    }
}
