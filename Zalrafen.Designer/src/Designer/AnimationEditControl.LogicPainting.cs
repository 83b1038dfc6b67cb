/*
 * Paints the animation editor's logic diagram and single timeline key frame bars. In the logic
 * view, connections are drawn as straight lines, curves or self-loops with a drag handle and rule
 * markers, then state icons with labels, then annotations. Everything is drawn in diagram
 * coordinates under a pan-and-zoom transform. While drawing, each connection and state is
 * registered in its hit-test group with rectangles for the handle, rule markers, icon and label.
 * The bounding box of all drawn items is collected so the scroll position can be re-adjusted
 * whenever the diagram's extent changes.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.WinControls;
using SlimDX;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Animation = Zalrafen.Kernel.Animation.Animation;

namespace Zalrafen.Designer
{
  partial class AnimationEditControl : Control, ISupportInitialize
  {
    #region -- Back Logic --
    /// <summary>
    /// Clears both hit-test groups before the view-mode check, so outside the logic view no stale
    /// connection or state targets remain for mouse handling.
    /// </summary>
    private void PaintLogic(Graphics g, bool forPrinting)
    {
      connectionDTGroup.Clear();
      stateDTGroup.Clear();

      if (viewMode != AnimEditViewMode.Logic) return;
      if (animation != null)
      {
        // The extent starts inverted so the first rectangle drawn sets both corners; if nothing is
        // drawn it keeps these extreme values.
        Point logicMin = new Point(Int32.MaxValue, Int32.MaxValue);
        Point logicMax = new Point(Int32.MinValue, Int32.MinValue);

        Pen pen = new Pen(this.ForeColor);
        Pen penC = new Pen(this.ForeColor, 3);
        Pen penCHL = new Pen(foreColorHL, 3);
        Pen penCDN = new Pen(Color.Red, 3);
        Brush brushLabelBG = new SolidBrush(Color.FromArgb(128, this.BackColor));

        if (!forPrinting) g.DrawLine(pen, 0, 0, Width, 0);
        Region regOld = g.Clip;
        Rectangle area = this.diagramArea;
        g.SetClip(area);
        // With Prepend, a diagram point is first shifted by logicPos, then scaled, then moved to
        // the diagram area's origin; e.g. logicPos.X 10, scale 2, area X 5 maps x 0 to (0+10)*2+5
        // = 25.
        g.TranslateTransform(diagramArea.X, diagramArea.Y);
        g.ScaleTransform((float)this.logicScale, (float)this.logicScale, MatrixOrder.Prepend);
        g.TranslateTransform(logicPos.X, logicPos.Y, MatrixOrder.Prepend);

        // Paint draggable
        foreach (StateConnection connection in this.animation.Logic.Connections)
        {
          // Each connection is re-added to the cleared group on every paint, which is what makes
          // it hit-testable this frame.
          ConnectionDT dt = this.connectionDTGroup.Get(connection);
          this.connectionDTGroup.Add(dt);
          bool over = !forPrinting && this.connectionDTGroup.Over == dt;
          bool loop = connection.IsLoop;

          StateDT dt1 = stateDTGroup.Get(connection.Mark1.State);
          StateDT dt2 = stateDTGroup.Get(connection.Mark2.State);

          Rectangle r1 = dt1.Rectangle;
          Rectangle r2 = dt2.Rectangle;

          // A connection is skipped while either state has no rectangle yet; the states loop below
          // places such states and invalidates, so the connection appears on the next paint.
          if (!r1.IsEmpty && !r2.IsEmpty)
          {
            Point p1 = new Point(r1.X + r1.Width / 2, r1.Y + r1.Height / 2);
            Point p2 = new Point(r2.X + r2.Width / 2, r2.Y + r2.Height / 2);
            if (loop)
            {
              // A loop with no stored point defaults to 64 pixels below its state's centre, with a
              // sideways handle shift of 8 so it takes the curved branch and is drawn as a loop.
              if (dt.loopPoint.IsEmpty)
              {
                dt.loopPoint = new Point(0, 64);
                dt.HandleShiftX = 8;
                dt.HandleShiftY = 0;
              }
              // loopPoint is relative to the state centre, so adding p1 turns it into an absolute
              // diagram point.
              p2 = dt.loopPoint;
              p2.Offset(p1);
            }

            // Coincident endpoints give a zero vector that cannot be normalized, so nothing is
            // drawn or registered for them.
            if (!p1.Equals(p2))
            {
              double sx = dt.HandleShiftX;
              double sy = dt.HandleShiftY;
              Point p;
              // v1 runs from p1 to the default handle position: halfway for normal connections,
              // three quarters of the way for loops; e.g. p1 (0,0), p2 (100,0) gives v1 (50,0).
              Vector2 v1 = new Vector2(p2.X - p1.X, p2.Y - p1.Y);
              v1 = Vector2.Multiply(v1, loop ? 0.75f : 0.5f);

              Pen thePen = penC;

              // Hover takes precedence over selection, which takes precedence over the normal pen.
              thePen = over ? penCHL :
                              (dt.Selected ? penCDN : thePen);

              if (sx != 0)
              {
                // The handle offset is HandleShiftX along the perpendicular of v1 plus
                // HandleShiftY along v1; for v1 (50,0), sx 8, sy 0 the perpendicular is (0,-1),
                // giving v2 (0,-8) and a handle at (50,-8).
                Vector2 v2 = new Vector2(v1.Y, -v1.X);
                v2.Normalize();
                v2 = Vector2.Multiply(v2, (float)sx);
                Vector2 v3 = v1;
                v3.Normalize();
                v3 = Vector2.Multiply(v3, (float)sy);
                v2 += v3;

                g.SmoothingMode = SmoothingMode.AntiAlias;

                if (loop)
                {
                  // The loop is a closed-looking curve a1, p, loop point, c, a2, where p and c
                  // mirror the handle offset on both sides of v1. Atan2 takes (dx, dy), so the
                  // angle is measured from the Y axis and Sin gives X, Cos gives Y. a1 and a2 sit
                  // CONNECTION_DIST from the centre at 30 degrees on either side of the loop
                  // direction.
                  p = new Point(p1.X + (int)v1.X + (int)v2.X, p1.Y + (int)v1.Y + (int)v2.Y);
                  double angle = Math.Atan2(p2.X - p1.X, p2.Y - p1.Y);

                  Point a1 = p1;
                  Point a2 = p1;

                  a1.X = a1.X + (int)(Math.Sin(angle + Math.PI / 6) * CONNECTION_DIST);
                  a1.Y = a1.Y + (int)(Math.Cos(angle + Math.PI / 6) * CONNECTION_DIST);
                  a2.X = a2.X + (int)(Math.Sin(angle - Math.PI / 6) * CONNECTION_DIST);
                  a2.Y = a2.Y + (int)(Math.Cos(angle - Math.PI / 6) * CONNECTION_DIST);

                  Point c = new Point(p1.X + (int)v1.X - (int)v2.X, p1.Y + (int)v1.Y - (int)v2.Y);

                  // A hovered connection is lifted one pixel up-left, the same offset used for
                  // hovered state icons.
                  if (over)
                  {
                    a1.Offset(-1, -1);
                    p.Offset(-1, -1);
                    p2.Offset(-1, -1);
                    c.Offset(-1, -1);
                    a2.Offset(-1, -1);
                  }
                  g.DrawCurve(thePen, new Point[] { a1, p, p2, c, a2 }, (float)dt.Tension);
                  // After drawing, the loop apex becomes the handle position and the two start
                  // points become the rule marker positions used below.
                  p = p2; 
                  p1 = a1; 
                  p2 = a2;
                }
                else
                {
                  // Both ends are pulled CONNECTION_DIST from their state centres toward the
                  // handle, so the curve starts at the icon edge instead of its centre.
                  p = new Point(p1.X + (int)v1.X + (int)v2.X, p1.Y + (int)v1.Y + (int)v2.Y);
                  double angle = Math.Atan2(p.X - p1.X, p.Y - p1.Y);
                  p1.X = p1.X + (int)(Math.Sin(angle) * CONNECTION_DIST);
                  p1.Y = p1.Y + (int)(Math.Cos(angle) * CONNECTION_DIST);

                  angle = Math.Atan2(p.X - p2.X, p.Y - p2.Y);
                  p2.X = p2.X + (int)(Math.Sin(angle) * CONNECTION_DIST);
                  p2.Y = p2.Y + (int)(Math.Cos(angle) * CONNECTION_DIST);


                  if (over)
                  {
                    p1.Offset(-1, -1);
                    p.Offset(-1, -1);
                    p2.Offset(-1, -1);
                  }
                  g.DrawCurve(thePen, new Point[] { p1, p, p2 }, (float)dt.Tension);
                }
                g.SmoothingMode = SmoothingMode.Default;
              }
              else
              {
                // Without a side shift the handle sits at the midpoint. Both ends move
                // CONNECTION_DIST toward each other, with the second direction reversed by adding
                // pi.
                p = new Point(p1.X + (int)v1.X, p1.Y + (int)v1.Y);
                double angle = Math.Atan2(p2.X - p1.X, p2.Y - p1.Y);
                p1.X = p1.X + (int)(Math.Sin(angle) * CONNECTION_DIST);
                p1.Y = p1.Y + (int)(Math.Cos(angle) * CONNECTION_DIST);

                angle += Math.PI;
                p2.X = p2.X + (int)(Math.Sin(angle) * CONNECTION_DIST);
                p2.Y = p2.Y + (int)(Math.Cos(angle) * CONNECTION_DIST);

                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (over)
                {
                  p1.Offset(-1, -1);
                  p2.Offset(-1, -1);
                }
                g.DrawLine(thePen, p1, p2);
                g.SmoothingMode = SmoothingMode.Default;
              }

              // The handle is a 7x7 square centred on p and becomes the connection's hit
              // rectangle; it also widens the diagram extent.
              Rectangle rC = new Rectangle(p.X - 3, p.Y - 3, 7, 7);
              dt.Rectangle = rC;

              if (rC.Left < logicMin.X) logicMin.X = rC.Left;
              if (rC.Top < logicMin.Y) logicMin.Y = rC.Top;
              if (rC.Right > logicMax.X) logicMax.X = rC.Right;
              if (rC.Bottom > logicMax.Y) logicMax.Y = rC.Bottom;

              // Rule marker squares span from 5 pixels before to 7 pixels after each endpoint and
              // serve as hit areas for the begin and end rules.
              dt.Rule1Rect = new Rectangle(p1.X - 5, p1.Y - 5, 12, 12);
              dt.Rule2Rect = new Rectangle(p2.X - 5, p2.Y - 5, 12, 12);

              Brush brush = new SolidBrush(over ? foreColorHL :
                                         (dt.Selected ? Color.Red : this.ForeColor));

              // A rule with an image shows that image and a rule without one shows a filled
              // square. With no rule, a 4x4 dot appears only when hovered or selected, and never
              // when printing.
              if (connection.RulesBegin != null)
              {
                Image img = connection.RulesBegin.Image;
                if (img != null)
                {
                  Rectangle rr = dt.Rule1Rect;
                  rr.Offset(over ? -1 : 0, over ? -1 : 0);
                  g.DrawImage(img, rr);
                }
                else
                {
                  g.FillRectangle(new SolidBrush(pen.Color), dt.Rule1Rect);
                }
              }
              else if (!forPrinting)
              {
                if (over || dt.Selected)
                {
                  Rectangle rr = dt.Rule1Rect;
                  rr.Inflate(-4, -4);
                  g.SmoothingMode = SmoothingMode.AntiAlias;
                  g.FillEllipse(brush, rr);
                  g.SmoothingMode = SmoothingMode.Default;
                }
              }

              if (connection.RulesEnd != null)
              {
                Image img = connection.RulesEnd.Image;
                if (img != null)
                {
                  Rectangle rr = dt.Rule2Rect;
                  rr.Offset(over ? -1 : 0, over ? -1 : 0);
                  g.DrawImage(img, rr);
                }
                else
                {
                  g.FillRectangle(new SolidBrush(pen.Color), dt.Rule2Rect);
                }
              }
              else if (!forPrinting)
              {
                if (over || dt.Selected)
                {
                  Rectangle rr = dt.Rule2Rect;
                  rr.Inflate(-4, -4);
                  g.SmoothingMode = SmoothingMode.AntiAlias;
                  g.FillEllipse(brush, rr);
                  g.SmoothingMode = SmoothingMode.Default;
                }
              }

              // The handle is a full coloured square when hovered or selected, otherwise a 3x3
              // black dot.
              if (!forPrinting)
              {
                if (over || dt.Selected) g.FillRectangle(brush, dt.Rectangle);
                else
                {
                  Rectangle rr = dt.Rectangle;
                  rr.Inflate(-2, -2);
                  g.FillRectangle(Brushes.Black, rr);
                }
              }
            }
          }
        }

        // While a connection is being created, a highlighted arrow is drawn between the action's
        // start and current points over the connections but under the states.
        if (this.action is CreateConnectionAction)
        {
          CreateConnectionAction a = (CreateConnectionAction)this.action;

          g.SmoothingMode = SmoothingMode.AntiAlias;
          Pen p = penCHL;
          p.CustomEndCap = arrowCap;
          g.DrawLine(p, a.X1, a.Y1, a.X2, a.Y2);
          g.SmoothingMode = SmoothingMode.Default;
        }


        foreach (State state in animation.Logic.States)
        {
          StateDT dt = this.stateDTGroup.Get(state);

          Rectangle r = dt.Rectangle;
          // Position state
          if (r.IsEmpty)
          {
            // A new state starts at the origin and is pushed right in 8-pixel steps past every
            // placed state grown by 32 pixels on all sides. The sweep repeats until a full pass
            // moves nothing, because clearing one state can land on another earlier in the list.
            // For example, with another state at (0,0,32,32) the inflated area ends at x 64, so
            // the new state moves from x 0 to x 64.
            r = new Rectangle(0,0, 32, 32);
            bool collosion;
            do
            {
              collosion = false;
              foreach (State st in this.animation.Logic.States)
              {
                if (state == st) continue;
                StateDT d = this.stateDTGroup.Get(st);
                Rectangle rect = d.Rectangle;

                if (!rect.IsEmpty)
                {
                  rect.Inflate(32, 32);
                  while (rect.IntersectsWith(r))
                  {
                    r.X += 8;
                    collosion = true;
                  }
                }
              }
            } while (collosion);

            // The repaint lets connections that were skipped for lack of this state's rectangle be
            // drawn next time.
            this.Invalidate();
            dt.Rectangle = r;
          }

          this.stateDTGroup.Add(dt);

          bool over = !forPrinting && this.stateDTGroup.Over == dt;
          bool overLabel = over && this.stateDTGroup.OverLabel;

          // The label size gets one extra pixel each way. It is then placed by LabelPos, centred
          // above or below the icon, or 2 pixels left or 3 pixels right of it; an unknown position
          // leaves it empty.
          Size sLabel = g.MeasureString(state.Name, this.Font, 0, fmtCenter).ToSize();
          sLabel.Width = sLabel.Width + 1;
          sLabel.Height = sLabel.Height + 1;
          Rectangle rLabel = Rectangle.Empty;
          switch (dt.LabelPos)
          {
            case StateLabelPos.Bottom: rLabel = new Rectangle(r.X + r.Width / 2 - sLabel.Width / 2, r.Bottom, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.Top: rLabel = new Rectangle(r.X + r.Width / 2 - sLabel.Width / 2, r.Top - sLabel.Height, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.Left: rLabel = new Rectangle(r.Left - sLabel.Width - 2, r.Top + r.Height / 2 - sLabel.Height / 2, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.Right: rLabel = new Rectangle(r.Right + 3, r.Top + r.Height / 2 - sLabel.Height / 2, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.TopLeft: rLabel = new Rectangle(r.Left - sLabel.Width - 2, r.Top - sLabel.Height, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.TopRight: rLabel = new Rectangle(r.Right + 3, r.Top - sLabel.Height, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.BottomLeft: rLabel = new Rectangle(r.Left - sLabel.Width - 2, r.Bottom, sLabel.Width, sLabel.Height); break;
            case StateLabelPos.BottomRight: rLabel = new Rectangle(r.Right + 3, r.Bottom, sLabel.Width, sLabel.Height); break;
          }
          // The stored label rectangle lets the group report a hover over the label separately
          // from the icon.
          dt.LabelRectangle = rLabel;

          if (!forPrinting)
            g.FillRectangle(brushLabelBG, rLabel);
          g.DrawString(state.Name, this.Font, new SolidBrush(overLabel ? this.foreColorHL : this.ForeColor), rLabel, fmtCenter);

          g.CompositingQuality = CompositingQuality.HighQuality;
          // Hard and soft states use separate icon sets; the state type picks a specific icon and
          // any other type keeps the plain one.
          Image imgState = !state.IsSoftState ? stateIcon : SstateIcon;
          Image imgStateSh = !state.IsSoftState ? stateIconSh : SstateIconSh;
          if (!state.IsSoftState)
          {
            switch (state.StateType)
            {
              case StateType.Begin: imgState = stateIconB; break;
              case StateType.BeginDefault: imgState = stateIconBD; break;
              case StateType.End: imgState = stateIconE; break;
              case StateType.EndDefault: imgState = stateIconED; break;
              case StateType.Presented: imgState = stateIconP; break;
            }
          }
          else
          {
            switch (state.StateType)
            {
              case StateType.Begin: imgState = SstateIconB; break;
              case StateType.BeginDefault: imgState = SstateIconBD; break;
              case StateType.End: imgState = SstateIconE; break;
              case StateType.EndDefault: imgState = SstateIconED; break;
              case StateType.Presented: imgState = SstateIconP; break;
            }
          }

          // A hovered icon is drawn over its shadow, offset one pixel down-right, with the icon
          // itself one pixel up-left, so it looks lifted two pixels.
          if (over && !forPrinting)
          {

            Rectangle rr = r;
            rr.Offset(1, 1);
            g.DrawImage(imgStateSh, rr);
            rr.Offset(-2, -2);
            g.DrawImage(imgState, rr);

            if (!forPrinting && dt.Selected)
            {
              g.DrawImage(stateIconSel, rr);
            }
          }
          else
          {
            g.DrawImage(imgState, r);
            if (!forPrinting && dt.Selected)
            {
              g.DrawImage(stateIconSel, r);
            }
          }
          if (state.Rule != null)
          {
            Rectangle rr = r;
            // Shrinks the icon rectangle to a centred 16x16 square for the rule image; a 32x32
            // icon is inflated by -8 on each side.
            rr.Inflate(-(r.Width - 16) / 2, -(r.Height - 16) / 2);
            if (over && !forPrinting) rr.Offset(-1, -1);
            if (state.Rule.Image != null)
              g.DrawImage(state.Rule.Image, rr);
          }
          g.CompositingQuality = CompositingQuality.Default;

          // Both the icon and its label count toward the diagram extent.
          if (r.Left < logicMin.X) logicMin.X = r.Left;
          if (r.Top < logicMin.Y) logicMin.Y = r.Top;
          if (r.Right > logicMax.X) logicMax.X = r.Right;
          if (r.Bottom > logicMax.Y) logicMax.Y = r.Bottom;

          if (rLabel.Left < logicMin.X) logicMin.X = rLabel.Left;
          if (rLabel.Top < logicMin.Y) logicMin.Y = rLabel.Top;
          if (rLabel.Right > logicMax.X) logicMax.X = rLabel.Right;
          if (rLabel.Bottom > logicMax.Y) logicMax.Y = rLabel.Bottom;
        }

        foreach (Annotation ann in this.animation.Logic.Annotations)
        {
          // Each annotation is drawn as a filled, bordered, shadowed text box; its hover highlight
          // does not depend on forPrinting.
          bool over = this.stateDTGroup.OverAnnotation == ann;
          Color c = over ? foreColorHL : ForeColor;

          Rectangle r = ann.Rectangle;
          g.FillRectangle(new SolidBrush(ann.BackColor), r);
          g.DrawRectangle(new Pen(c), r);
          g.DrawString(ann.Text, this.Font, new SolidBrush(c), r, fmtCenter);
          PaintHelper.DrawShadow(g, r);

          if (r.Left < logicMin.X) logicMin.X = r.Left;
          if (r.Top < logicMin.Y) logicMin.Y = r.Top;
          if (r.Right > logicMax.X) logicMax.X = r.Right;
          if (r.Bottom > logicMax.Y) logicMax.Y = r.Bottom;
        }


        // The transform and clip are restored for later painting. AdjustLogicPos runs only when
        // the extent actually changed, not on every paint.
        g.ResetTransform();
        g.Clip = regOld;
        if (logicMin != this.logicMin || logicMax != this.logicMax)
        {
          this.logicMin = logicMin;
          this.logicMax = logicMax;
          AdjustLogicPos(false);
        }
      }
    }
    #endregion

    #region -- Draw Animation Bar --

    /// <summary>
    /// Draws one key frame bar in r, styled by its type: connection bars are an outline only, state
    /// bars blue and raw data bars green, both with the value as label. Other types and a null key
    /// frame draw nothing.
    /// </summary>
    void DrawAnimBar(Graphics g, Rectangle r, ControllerKeyFrame ckf)
    {
      if (ckf == null) return;
      CKF_Type type = ckf.Type;

      Color border = Color.Empty;
      Color back = Color.Empty;
      Color text = this.ForeColor;
      string label = null;
      bool draw = false;

      switch (type)
      {
        case CKF_Type.Connection:
          border = ZalrafenStyle.DefaultForeColor;
          back = Color.Empty;
          label = null;
          draw = true;

          // Connection bars are drawn two pixels shorter at the top and bottom and have no fill
          // or label.
          r.Inflate(0, -2);

          break;

        case CKF_Type.State:
          border = Color.FromArgb(0, 116, 255);
          back = Color.FromArgb(191, 214, 255);
          label = ckf.Value.ToString();
          draw = true;
          break;

        case CKF_Type.RawData:
          border = Color.FromArgb(0, 204, 0);
          back = Color.FromArgb(191, 242, 191);
          label = ckf.Value.ToString();
          draw = true;
          break;
      }

      if (draw)
      {
        // r2 keeps the full bar, because FitLabel receives r by reference and may shrink it before
        // the label is drawn.
        Rectangle r2 = r;
        if (back != Color.Empty)
          g.FillRectangle(new SolidBrush(back), r);
        if (border != Color.Empty) g.DrawRectangle(new Pen(border), r);

        // The label is drawn only when FitLabel reports that it fits.
        if ((label != null) && FitLabel(ref r))
          g.DrawString(label, this.Font, new SolidBrush(text), r, fmtCenterTrimmed);

        // Raster über die Keyframes ziehen, falls keine Verbindung besteht
        if (ckf.Value.Disconnected != null)
        {
          // DrawRectangle covers one pixel beyond the width and height, so the half-transparent
          // overlay is enlarged by one pixel to cover the border as well.
          r2.Width = r2.Width + 1;
          r2.Height = r2.Height + 1;
          g.FillRectangle(new SolidBrush(Color.FromArgb(128, this.BackColor)), r2);
        }
      }
    }
    #endregion
  }
}
