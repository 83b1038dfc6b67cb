/*
 * Draws the key frame diagram of the animation editor and records where each key frame landed on
 * screen. PaintDiagram clears keyFrameDTGroup, then walks every channel's key frames in the
 * visible time range, adding each frame's display object back into the group. Every frame passes
 * through PaintControlPoint twice: first with justCalc set, which stores its marker position,
 * handle positions and rectangles in the KeyFrameDT, and then in draw mode, which reads those
 * stored values. Segments and bars between a pair of frames use both stored positions, so the
 * calculation pass has to run before any drawing. The Time view stacks channels as rows, while the
 * other non-Logic view plots spline values as curves.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Properties;
namespace Zalrafen.Designer {
	partial class AnimationEditControl : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize {

		#region DrawToDisplayRange

		/// <summary>
		/// Nothing is drawn in Logic view, but keyFrameDTGroup is still emptied first, so no key
		/// frame positions from an earlier paint survive.
		/// </summary>
		void PaintDiagram(Graphics g) {

			keyFrameDTGroup.Clear();

			if (viewMode == AnimEditViewMode.Logic) {
				return;
			}

			// The caller's clip is saved here and put back at the end, so everything below, the
			// selection boxes included, stays inside diagramArea.
			Region oldClip = g.Clip;

			Rectangle daRect = diagramArea;
			g.SetClip(daRect);

			if (viewMode == AnimEditViewMode.Time) {

				// Rows are laid out in tree coordinates, so the vertical tree scroll offset is
				// folded into the transform. Because of this, the row mode of PaintControlPoint
				// leaves treePos.Y out of y.
				g.TranslateTransform(daRect.X, daRect.Y + treePos.Y);

				if (channelDTGroup.Count > 0) {
					double tstart = timeRange.Start;

					foreach (ChannelDT cdt in channelDTGroup) {
						// Rows scrolled out of view are skipped entirely. Their frames are neither
						// drawn nor added to keyFrameDTGroup.
						if (!cdt.InViewY) continue;
					
						TreeNodeDT nodeDT = treeNodeDTGroup.Get(cdt.Channel.TreeNode);
						bool selected = nodeDT.Selection == TreeNodeSelection.Yes;

						// In this view Event channels count as having no Y value. The curve view
						// below leaves them out of that set.
						bool NonYValue = cdt.Channel.Style==ChannelStyle.Boolean || cdt.Channel.Style==ChannelStyle.Data|| cdt.Channel.Style==ChannelStyle.Event || cdt.Channel.Style==ChannelStyle.GraphController;
						bool IsAnim = cdt.Channel.Style==ChannelStyle.Animation;
						bool IsEvent = cdt.Channel.Style==ChannelStyle.Event;
						bool IsGraph = cdt.Channel.Style==ChannelStyle.GraphController;

						KeyFrameCollection col = slice[cdt.Channel];

						// Graph controller channels are enumerated from time 0 instead of the view
						// start, so a Play frame that starts before the view can still draw its
						// bar into it. The enumerator may be null, which the loop treats as no
						// frames.
						IEnumerator iEnum = col.GetEnumerator(IsGraph ? 0 : timeRange.Start, timeRange.End);
						KeyFrameDT prevDT = null;
						int colorCount = 0;
						while (iEnum != null && iEnum.MoveNext()) {
							KeyFrameBase kf = (KeyFrameBase)iEnum.Current;
							KeyFrameDT curDT = keyFrameDTGroup.Get(kf);
							keyFrameDTGroup.Add(curDT);

							// Calculation pass only: it sets curDT.ScreenPos and Rectangle so the
							// span to the next frame can be measured before anything is drawn.
							PaintControlPoint(g, curDT, cdt, false, true, false, false, NonYValue, IsAnim, IsEvent, IsGraph);

							// A span is drawn only once there is a previous frame. After each span
							// both end markers are drawn again so they sit on top of it.
							if (colorCount > 0) {
								Rectangle r1 = prevDT.Rectangle;
								Rectangle r2 = curDT.Rectangle;

								bool hasVisualValue = prevDT.kf.HasVisualValue;

								if (IsAnim) {
									// The marker rectangle is x-3..x+3, so r1.Right is x1+4 and
									// r2.Left is x2-3. The bar starts at x1 and its width is
									// (x2-3)-(x1+4)+7 = x2-x1, which spans marker centre to marker
									// centre, from y-7 to y+7.
									Rectangle r = new Rectangle(r1.Right-4, r1.Top - 4, r2.Left - r1.Right+7, 14);
									DrawAnimBar(g, r, prevDT.kf as ControllerKeyFrame);
									
								}
								else if (IsGraph && ((GraphControllerKeyFrame)prevDT.kf).Value.Type == GCKFType.Play) {
									PaintGraphBar(g, prevDT, curDT);
								}
								else if (!IsEvent) {
									// Only LeftGlue set on the current frame (RightGlue clear)
									// is drawn as a glued span: a thinner 3-pixel bar inset 2
									// pixels from the 7-pixel marker height.
									if (((int)curDT.kf.Flags & (int)(KeyFrameFlags.LeftGlue | KeyFrameFlags.RightGlue)) == (int)KeyFrameFlags.LeftGlue) {
										g.FillRectangle(
											!hasVisualValue ? new SolidBrush(thickPenNull.Color) : (!selected ? timeBrushGluedUnselected : timeBrushGlued),
											r1.Right,
											r1.Top + 2,
											r2.Left - r1.Right,
											3 //7 - 2 * 2
											);
									} else {										
										g.FillRectangle(
											!hasVisualValue ? new SolidBrush(thickPenNull.Color) : (!selected ? timeBrushUnselected : timeBrush),
											r1.Right,
											r1.Top + 1,
											r2.Left - r1.Right,
											5	//7 - 1 * 2
											);

										// Channels without a Y value also get dark edge lines on
										// the bar, one along the marker top (y-3) and one along
										// its bottom (y+3).
										if (NonYValue) {

											g.DrawLine(new Pen(ForeColor), r1.Right, r1.Top, r2.Left, r2.Top);
											g.DrawLine(new Pen(ForeColor), r1.Right, r1.Top+6, r2.Left, r2.Top + 6);
										}
									}
								}
								PaintControlPoint(g, prevDT, cdt, false, false, false, false, NonYValue, IsAnim, IsEvent, IsGraph);
								PaintControlPoint(g, curDT, cdt, false, false, false, false, NonYValue, IsAnim, IsEvent, IsGraph);
							}
							prevDT = curDT;
							colorCount++;
						}
						// A last Play frame has no following frame, so its bar runs to its own
						// duration and its marker is drawn again over the bar.
						if (colorCount > 0 && IsGraph && ((GraphControllerKeyFrame)prevDT.kf).Value.Type == GCKFType.Play) {
							PaintGraphBar(g, prevDT, null);
							PaintControlPoint(g, prevDT, cdt, false, false, false, false, NonYValue, IsAnim, IsEvent, IsGraph);
						}
						// With exactly one frame no span is ever drawn, so its marker would
						// otherwise only have been calculated. This is the only place it gets
						// drawn.
						if (colorCount ==1) {
							PaintControlPoint(g, prevDT, cdt, false, false, false, false, NonYValue, IsAnim, IsEvent, IsGraph);
						}
					}
				}
			} else {

				// Curve view: the diagram is not scrolled with the tree. Rows of non-spline frames
				// add treePos.Y themselves inside PaintControlPoint.
				g.TranslateTransform(daRect.X, daRect.Y);
				int allVisible = 0;
				if (channelDTGroup.Count > 0) {
					double tstart = timeRange.Start;
					foreach (ChannelDT cdt in channelDTGroup) {

						// Unlike the Time view, Event is not in this set, so event channels here
						// skip the bar code and draw nothing between frames.
						bool NonYValue = cdt.Channel.Style==ChannelStyle.Boolean || cdt.Channel.Style==ChannelStyle.Data|| cdt.Channel.Style==ChannelStyle.GraphController;
						bool IsAnim = cdt.Channel.Style==ChannelStyle.Animation;
						bool IsEvent = cdt.Channel.Style==ChannelStyle.Event;
						bool IsGraph = cdt.Channel.Style==ChannelStyle.GraphController;

						TreeNodeDT nodeDT = treeNodeDTGroup.Get(cdt.Channel.TreeNode);
						// Only channels whose tree node is selected or partly selected are
						// plotted. allVisible counts them for the empty-view message.
						if (nodeDT.Selection != TreeNodeSelection.No) {
							// The curve is drawn with the highlight pen when the tree node under
							// the mouse belongs to this channel.
							Pen selPen = treeNodeDTGroup.Over!=null && treeNodeDTGroup.Over.TreeNode.Channel == cdt.Channel ? thickPenHL : thickPen;
							allVisible++;

							bool channelIsSelected = kfSelection.Contains(cdt.Channel);

							KeyFrameCollection col = slice[cdt.Channel];
							IEnumerator iEnum = col.GetEnumerator(IsGraph ? 0 : timeRange.Start, timeRange.End);
							KeyFrameDT prevDT = null;
							bool prevBezier = false;
							SplineKeyFrameBase prevKF = null;
							int colorCount = 0;
							while (iEnum != null && iEnum.MoveNext()) {
								KeyFrameBase kf = (KeyFrameBase)iEnum.Current;
								SplineKeyFrameBase kfSpline = kf as SplineKeyFrameBase;
								KeyFrameDT curDT = keyFrameDTGroup.Get(kf);

								keyFrameDTGroup.Add(curDT);
                            
								// prevBezier tells the calculation whether the segment arriving at
								// this frame is cubic, which is what makes it compute the frame's
								// left handle.
								PaintControlPoint(g, curDT, cdt, true, true, prevBezier, channelIsSelected, NonYValue, IsAnim, IsEvent, IsGraph);

								if (colorCount > 0) {
									Rectangle r1 = prevDT.Rectangle;
									Rectangle r2 = curDT.Rectangle;
									if (IsAnim) {
										Rectangle r = new Rectangle(r1.Right-4, r1.Top - 4, r2.Left - r1.Right+7, 14);
										DrawAnimBar(g, r, prevDT.kf as ControllerKeyFrame);
									}
									else if (IsGraph && ((GraphControllerKeyFrame)prevDT.kf).Value.Type == GCKFType.Play) {
										PaintGraphBar(g, prevDT, curDT);
									}
									else if (!IsEvent) {
									
										// ScreenPos holds the marker centres just computed by the
										// calculation pass, in diagram coordinates.
										Point p1 = prevDT.ScreenPos;
										Point p2 = curDT.ScreenPos;

										g.SmoothingMode = SmoothingMode.AntiAlias;
										// A segment's shape follows the earlier frame's
										// interpolation. Non-spline frames fall back to ConstGlued, which
										// draws a right-angle step.
										SplineInterpolationMode mode = prevKF==null ? SplineInterpolationMode.ConstGlued : prevKF.Interpolation;

										switch (mode) {
											case SplineInterpolationMode.ConstGlued:
											case SplineInterpolationMode.Const: {
																				   if (NonYValue) {
																					   // Bars for value-less channels in this view are 5
																					   // pixels tall, centred on p1.Y (y-2 to y+2), and
																					   // inset 2 pixels at each end.
																					   bool hasVisualValue = prevDT!=null && prevDT.kf.HasVisualValue;
																					   g.SmoothingMode = SmoothingMode.Default;



																					   // Unlike the tree view, glued here means the
																					   // previous frame has only RightGlue set.
																					   bool glued = ((int)prevDT.kf.Flags & (int)(KeyFrameFlags.LeftGlue | KeyFrameFlags.RightGlue)) == (int)KeyFrameFlags.RightGlue;
																					   if (glued) {
																						   g.FillRectangle(
																							   !hasVisualValue ? new SolidBrush(thickPenNull.Color) : timeBrushGlued,
																							   p1.X+2, p1.Y-2, p2.X - p1.X-4, 5);

																					   }
																					   if (!glued) {
																						   g.FillRectangle(
																							   !hasVisualValue ? new SolidBrush(thickPenNull.Color) : timeBrush,
																							   p1.X+2, p1.Y-2, p2.X - p1.X-4, 5);

																						   g.DrawLine(new Pen(ForeColor), p1.X+2, p1.Y - 3, p2.X-2, p2.Y - 3);
																						   g.DrawLine(new Pen(ForeColor), p1.X+2, p1.Y + 3, p2.X-2, p2.Y + 3);
																					   }
																					   g.SmoothingMode = SmoothingMode.AntiAlias;

																				 
																				   } else if (mode==SplineInterpolationMode.Const) {
																					   // Const on a value channel draws only the horizontal
																					   // hold at the earlier value. The jump to the next
																					   // value is left out.
																					   g.DrawLine(thickPenGlued, p1.X, p1.Y, p2.X, p1.Y);
																				   } else {
																					   g.DrawLine(selPen, p1.X, p1.Y, p2.X, p1.Y);
																					   g.DrawLine(selPen, p2.X, p1.Y, p2.X, p2.Y);
																				   }
																				   break;
																			   }
											case SplineInterpolationMode.Linear:
												g.DrawLine(selPen, p1, p2);
												break;

											// pr and pl are the visible handle ends, taken from
											// HandleRight/HandleLeft. The curve itself is shaped
											// by the separate Param points.
											case SplineInterpolationMode.Bezier:
												Point pr = prevDT.RightPos;
												Point pl = curDT.LeftPos;

												g.DrawBezier(selPen, p1, prevDT.RightPosBezier, curDT.LeftPosBezier, p2);

												if (channelIsSelected) {
													g.DrawLine(System.Drawing.Pens.Gray, p1, pr);
													g.DrawLine(System.Drawing.Pens.Gray, p2, pl);
												}
												break;
										}
										g.SmoothingMode = SmoothingMode.Default;
									}
									// Both end markers are drawn after the segment so the curve
									// passes beneath them.
									PaintControlPoint(g, prevDT, cdt, true, false, prevBezier, channelIsSelected, NonYValue, IsAnim, IsEvent, IsGraph);
									PaintControlPoint(g, curDT, cdt, true, false, prevBezier, channelIsSelected, NonYValue, IsAnim, IsEvent, IsGraph);
								}
								prevDT = curDT;
								// Non-spline frames reset prevBezier and prevKF, so the following
								// segment is drawn as a ConstGlued step.
								prevBezier = kfSpline!=null && kfSpline.Interpolation == SplineInterpolationMode.Bezier;
								prevKF = kfSpline;
								colorCount++;						
							}
							if (colorCount > 0 && IsGraph && ((GraphControllerKeyFrame)prevDT.kf).Value.Type == GCKFType.Play) {
								PaintGraphBar(g, prevDT, null);
								PaintControlPoint(g, prevDT, cdt, false, false, false, false, NonYValue, IsAnim, IsEvent, IsGraph);
							}
							if (colorCount ==1) {
								PaintControlPoint(g, prevDT, cdt, true, false, false, channelIsSelected, NonYValue, IsAnim, IsEvent, IsGraph);
							}
						}
					}
				}	
			
				// With every channel deselected the diagram would be blank, so a bordered message
				// box is centred in the diagram area instead, padded 10 pixels beyond the measured
				// text.
				if (allVisible == 0) {
					SizeF textSize = g.MeasureString("No Channels Selected", Font, 0, fmtCenter);
					Size txtSize = textSize.ToSize();
					txtSize.Width+=10;
					txtSize.Height+=10;
					Rectangle r2 = new Rectangle(
						(daRect.Width - txtSize.Width) / 2,
						(daRect.Height - txtSize.Height) / 2,
						txtSize.Width,
						txtSize.Height
						);
					g.FillRectangle(new SolidBrush(BackColor), r2);
					g.DrawRectangle(new Pen(ForeColor), r2);
					g.DrawString("No Channels Selected", Font, new SolidBrush(ForeColor), r2, fmtCenter);
				}
			}
			// The selection and zoom boxes are drawn after the transform is reset, so their
			// rectangles are in control coordinates.
			g.ResetTransform();

			if (action is SelectionBoxAction)
			{
				SelectionBoxAction sAction = (SelectionBoxAction)action;
				g.DrawRectangle(Pens.Black, sAction.selectionBox);
			}

			if (action is ZoomBoxAction)
			{
				ZoomBoxAction zAction = (ZoomBoxAction)action;
				g.DrawRectangle(Pens.Blue, zAction.selectionBox);
			}

			g.Clip = oldClip;
		}

		/// <summary>
		/// Draws the bar of a graph controller Play frame. Its right end is the frame's effective
		/// duration minus its offset, cut off at the next frame's marker when there is one.
		/// Example: Position 100, Duration 5 and Offset 1 give dur 4 and an end time of 100 + 4*10
		/// = 140. With a view start of 0 and 2 time units per pixel that is x 70, and a next frame
		/// at x 60 pulls it back to 60.
		/// </summary>
		void PaintGraphBar(Graphics g, KeyFrameDT kfDT, KeyFrameDT kfDTnext)
		{
			GraphControllerKeyFrame gckf = kfDT.kf as GraphControllerKeyFrame;

			float? duration = gckf?.Duration;
			string name = gckf?.DisplayName;

			// A missing frame or duration gives 0, and a negative result after subtracting the
			// offset is clamped to 0, so the bar never extends left of the frame.
			double dur = duration ?? 0;
			if (gckf != null)
				dur -= gckf.Value.Offset; // Makes it easier to view offsets!

			if (dur < 0) dur = 0;

			// width holds the bar's right edge as an x coordinate, not a width. The rectangle
			// below subtracts the start x from it.
			int width = (int)((kfDT.kf.Position + (dur * 10) - timeRange.Start) / timeRangePerPixel); // TimeBase!

			if (kfDTnext != null)
				width = Math.Min(width, kfDTnext.ScreenPos.X);

			Rectangle r = new Rectangle(kfDT.ScreenPos.X, kfDT.Rectangle.Top - 4, width - kfDT.ScreenPos.X, 14);
			if (kfDTnext != null)
			{
				// With a next frame, a lower 8-pixel strip (y-4 to y+3) fills the whole gap up to
				// it, even when the taller bar ends sooner.
				Rectangle r2 = new Rectangle(kfDT.ScreenPos.X, kfDT.Rectangle.Top - 1, 
					kfDTnext.ScreenPos.X - kfDT.ScreenPos.X, 14 - 6);
				g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(242, 242, 191)), r2);
			}
			g.FillRectangle(new SolidBrush(System.Drawing.Color.FromArgb(242, 242, 191)), r);
			g.DrawRectangle(new Pen(System.Drawing.Color.FromArgb(204, 204, 0)), r);
		
			// FitLabel shrinks r in place, so the name is drawn only in the part of the bar that
			// lies inside the diagram.
			if (name != null && FitLabel(ref r))
				g.DrawString(name, Font, new SolidBrush(ForeColor), r, fmtCenterTrimmed);
			
		}

		/// <summary>
		/// Narrows a label rectangle to the visible diagram width and reports whether enough
		/// remains to hold text. Example: X -20, Width 100 becomes X -14, Width 88 after the
		/// 6-pixel inset on each side, then X 0, Width 74 after clipping to the left edge. The
		/// result is true because 74 &gt; 5.
		/// </summary>
		bool FitLabel(ref Rectangle r)
		{
			r.Inflate(-6, 0);

			if (r.X < 0)
			{
				r.Width += r.X;
				r.X = 0;
			}
			if (r.Right > diagramArea.Width)
				r.Width -= (r.Right - diagramArea.Width);

			// Five pixels or less counts as too narrow, and the caller then skips the label.
			return r.Width > 5;
		}

		/// <summary>
		/// In calculation mode (justCalc) it only stores positions in kfDT. Otherwise it draws the
		/// marker from those stored values. forDiagram selects between curve layout and row layout,
		/// and prevBezier and selectedChannel only matter for curve layout.
		/// </summary>
		void PaintControlPoint(Graphics g, KeyFrameDT kfDT, ChannelDT dt, bool forDiagram, bool justCalc, bool prevBezier, bool selectedChannel, bool isNonYValue, bool isAnim, bool isEvent, bool isGraph) {
			int x = 0;
			int y = 0;

			if (justCalc) {
				if (forDiagram) {
					// Time maps to x as offset over time per pixel. Example: Position 50, view
					// start 10 and 0.5 per pixel give x 80.
					x = (int)((kfDT.kf.Position - timeRange.Start) / timeRangePerPixel);
					if (kfDT.kf is SplineKeyFrameBase) {
						SplineKeyFrameBase kf = kfDT.kf as SplineKeyFrameBase;
						// The y axis is flipped so larger values sit higher. Example: height 200,
						// ValueY 3, range start -1 and 0.1 per pixel give 200 - 40 = 160.
						y = diagramArea.Height - (int)((kf.ValueY - yRange.Start) / yRangePerPixel);
					} else {
						// Non-spline frames sit on the middle of their channel row. treePos.Y is
						// added here because the curve view's transform does not include it.
						y = dt.Y + dt.Rectangle.Height/2 + treePos.Y;
					}
					if (kfDT.kf is SplineKeyFrameBase) {
						SplineKeyFrameBase kf = kfDT.kf as SplineKeyFrameBase;

						// The right handle exists only for cubic frames on value channels that
						// are not Last. The handle stays hidden unless the channel is
						// selected, but its position is still computed.
						if (!isNonYValue && kf.Interpolation == SplineInterpolationMode.Bezier && (kf.Flags & KeyFrameFlags.Last)==0) {
							kfDT.HasRight = selectedChannel;
							// Handles are stored relative to their frame, so the frame's time and
							// value are added before the result is mapped to pixels.
							DVector	d = kf.HandleRight;
							d.X += kf.Position;
							d.Y += kf.ValueY;
							Point p = new Point((int)((d.X - timeRange.Start) / timeRangePerPixel), diagramArea.Height - (int)((d.Y - yRange.Start) / yRangePerPixel));
							kfDT.RightPos = p;
							kfDT.RightRectangle = new Rectangle(p.X - 2, p.Y - 2, 5, 5);
							// ParamRight is mapped without adding the frame position, so it is
							// used as an absolute time/value point. That point becomes the Bezier
							// control point.
							d = kf.ParamRight;
							kfDT.RightPosBezier = new Point((int)((d.X - timeRange.Start) / timeRangePerPixel), diagramArea.Height - (int)((d.Y - yRange.Start) / yRangePerPixel));
						} else {
							kfDT.HasRight = false; 
						}

						// A left handle exists only when the segment arriving from the previous
						// frame is cubic. Like the right one, it is shown only on a selected
						// channel.
						if (prevBezier) {
							kfDT.HasLeft = selectedChannel;
							DVector	d = kf.HandleLeft;
							d.X += kf.Position;
							d.Y += kf.ValueY;
							Point p = new Point((int)((d.X - timeRange.Start) / timeRangePerPixel), diagramArea.Height - (int)((d.Y - yRange.Start) / yRangePerPixel));
							kfDT.LeftPos = p;
							kfDT.LeftRectangle = new Rectangle(p.X - 2, p.Y - 2, 5, 5);
							d = kf.ParamLeft;
							kfDT.LeftPosBezier = new Point((int)((d.X - timeRange.Start) / timeRangePerPixel), diagramArea.Height - (int)((d.Y - yRange.Start) / yRangePerPixel));
						} else {
							kfDT.HasLeft = false;
						}
					} else {
						kfDT.LeftPos = Point.Empty;
						kfDT.RightPos = Point.Empty;
					}
				} else {
					// Row layout never shows handles, so both flags are cleared here. Stale
					// handles would otherwise be drawn and hit-tested.
					kfDT.HasLeft = false;
					kfDT.HasRight = false;
					x = (int)((kfDT.kf.Position - timeRange.Start) / timeRangePerPixel);
					y = dt.Y + dt.Rectangle.Height/2;
				}

				// Every marker is a 7 by 7 square centred on its point, covering x-3 to x+3 and
				// y-3 to y+3.
				Rectangle rect=new Rectangle(x - 3, y - 3, 7, 7);
				kfDT.ScreenPos = new Point(x, y);
				kfDT.Rectangle = rect;
			} else {
				x = kfDT.ScreenPos.X;
				y = kfDT.ScreenPos.Y;
				Rectangle rect = kfDT.Rectangle;
				bool	over = keyFrameDTGroup.Over==kfDT;
				bool isOverPoint = over && keyFrameDTGroup.CPOver==CPOver.CP;
				bool isOverLeft = kfDT.HasLeft && over && keyFrameDTGroup.CPOver==CPOver.Left;
				bool isOverRight = kfDT.HasRight && over && keyFrameDTGroup.CPOver==CPOver.Right;
				bool selected = kfDT.Selected;

				if (!isAnim)
				{
					// Non-animation markers get an 11-pixel vertical tick through the centre, and
					// in the curve view also a base line along the square's bottom edge.
					g.DrawLine(cpBorderPen, x, y-5, x, y+5);
					if (forDiagram)
						g.DrawLine(cpBorderPen, x - 3, y + 3, x + 3, y + 3);
				}
				else {
					ControllerKeyFrame aKF = kfDT.kf as ControllerKeyFrame;
					// A jump frame gets a red bar 3 pixels wide and 17 tall, running from x-1 to
					// x+1 and from y-8 to y+8, behind the square.
					if (aKF.IsJump())
						g.FillRectangle(Brushes.Red, kfDT.Rectangle.X + 2, kfDT.Rectangle.Y - 5, 3, 17);
				}

				if (kfDT.HasLeft)
					g.FillRectangle(Brushes.Gray, kfDT.LeftRectangle);

				if (kfDT.HasRight)
					g.FillRectangle(Brushes.Gray, kfDT.RightRectangle);

				KeyFrameBase kf = kfDT.kf;
				// Glued and selected states choose between four brushes. The square is filled
				// after the handles and tick so it sits over them.
				if (kf.IsGlued)
				{
					g.FillRectangle(!selected ? cpBrushGlued : cpBrushSelGlued, rect);
				}
				else
					g.FillRectangle(!selected ? cpBrush : cpBrushSel, rect);
						
				if (!isEvent)
				{
					// Side borders mark the ends of a sequence: the left edge is drawn only on a
					// first frame and the right edge only on a last frame, though animation and
					// graph markers always get both. Event markers get neither.
					if (isAnim || isGraph || kf.IsFirst)
						g.DrawLine(cpBorderPen, x-3, y-3, x-3, y+3);
	
					if (isAnim || isGraph || kf.IsLast)
						g.DrawLine(cpBorderPen, x+3, y-3, x+3, y+3);
				}
	
				g.DrawLine(cpBorderPen, x-3, y-3, x+3, y-3);
				g.DrawLine(cpBorderPen, x-3, y+3, x+3, y+3);
					
				
				if (isEvent)
				{
					// Event directions are flags. Right draws a right-pointing arrow and Left a
					// left-pointing one, and both can appear together.
					AKFValueDirection v = ((AKFValue)kf.GetValue()).Direction;
					if ((v & AKFValueDirection.Right) != 0)
					{
						g.FillPolygon(!selected ? cpBrush : cpBrushSel, new Point[] { new Point(x+5, y-3), new Point(x+8,y), new Point(x+5,y+3) } );
						g.DrawLines(Pens.Black, new Point[] { new Point(x+5, y-3), new Point(x+8,y), new Point(x+5,y+3) } );
					}

					if ((v & AKFValueDirection.Left) != 0)
					{
						g.FillPolygon(!selected ? cpBrush : cpBrushSel, new Point[] { new Point(x-4, y-3), new Point(x-7,y), new Point(x-4,y+3) } );
						g.DrawLines(Pens.Black, new Point[] { new Point(x-5, y-3), new Point(x-8,y), new Point(x-5,y+3) } );
					}
				}
				
				// Hover outlines grow the rectangle 2 pixels up and left and 3 in size. For a
				// 7-pixel marker at x that gives an outline from x-5 to x+5.
				if (isOverPoint) {
					Rectangle r2 = rect;
					r2.X -= 2;
					r2.Y -= 2;
					r2.Width += 3;
					r2.Height += 3;
					g.DrawRectangle(new Pen(foreColorHL), r2);
				}
				if (isOverLeft) {
					Rectangle r2 = kfDT.LeftRectangle;
					r2.X -= 2;
					r2.Y -= 2;
					r2.Width += 3;
					r2.Height += 3;
					g.DrawRectangle(new Pen(foreColorHL), r2);
				}
				if (isOverRight) {
					Rectangle r2 = kfDT.RightRectangle;
					r2.X -= 2;
					r2.Y -= 2;
					r2.Width += 3;
					r2.Height += 3;
					g.DrawRectangle(new Pen(foreColorHL), r2);
				}
			}
		}
#endregion

	}
}
