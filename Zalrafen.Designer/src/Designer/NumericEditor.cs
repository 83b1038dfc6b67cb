/*
 * Holds the state and setup of the numeric value editor inside a property node. The constructor
 * keeps the owning node and reads the min/max display mode from its property target. It then
 * computes the initial display string. A static constructor builds one shared string format that
 * centers text and does not wrap it. The hover hint adds usage instructions to the current value
 * text only when the value can be edited.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
  partial class PropertyEditor
  {
    private partial class PropertyNode : TreeNode, IContextSender
    {
      private partial class NumericEditor : IPropTypeEditor
      {
        PropertyNode propNode;
				string stringValue;
				object paintValue;
				bool canResetNow;
				MinMaxDisplayMode displayMode;
				Rectangle editRect;
				bool moving;
				int moved;
				object[] startValues;
				object relChange;

				public string GetHint()
				{
					string s = GetString();
					// A null value string becomes empty so the instruction text can still be
					// appended to it.
					if (s == null) s = "";
					if (CanEdit)
						s += "\n\nDouble click to edit value by keyboard.\nClick and move left/right to edit value interactively.\nUse modifier keys CTRL, SHIFT and ALT to change edit speed.\nCancel interactive editing with right mouse click";
					return s;
				}

				static NumericEditor()
				{
					stringFormat = new StringFormat();
					stringFormat.Alignment      = StringAlignment.Center;
					stringFormat.LineAlignment  = StringAlignment.Center;
					stringFormat.Trimming       = StringTrimming.None;
					stringFormat.FormatFlags    = StringFormatFlags.NoWrap;
				}

				double displayPercent = double.NaN;

				public NumericEditor(PropertyNode propNode)
        {
        	this.propNode = propNode;
					displayMode = this.propNode.pt.GetDisplayMode();
					UpdateStringValue();
        }

				public static bool IsSupportedType(Type type)
				{
					return MinMaxAttribute.IsSupportedType(type);
				}

				private static StringFormat stringFormat;
      }

    }
  }
}
