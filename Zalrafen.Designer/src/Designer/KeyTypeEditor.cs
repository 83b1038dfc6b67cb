/*
 * Provides two drop-down property editors for key values, one for Windows Forms Keys and one for
 * SlimDX DirectInput Key, which work the same way. On first edit each editor builds a popup
 * container holding its key-input control, then reuses both for later edits. EditValue puts the
 * current key into the control, shows the popup at the mouse position, and pumps application
 * events until the popup closes. It then returns whatever key the control holds. The DirectInput
 * variant also switches DirectInput listening on before showing the popup and off after it closes.
 */
namespace Zalrafen.Designer
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Drawing;

    using System.Drawing.Design;

    using Syncfusion.Drawing;
    using Syncfusion.Windows.Forms;
    using Syncfusion.Windows.Forms.Design;
    using Syncfusion.Windows.Forms.Grid;

    using Zalrafen.Designer.Shared;

    public sealed class KeyTypeEditor : UITypeEditor
    {
        /// <summary>
        /// Both fields are created together by InitPopup on the first edit and kept for every later
        /// edit of this editor instance.
        /// </summary>
        PopupControlContainer popup = null;
        KeyTypeEditorPopup keyPopup = null;

        public KeyTypeEditor()
            : base()
        {
        }


        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        private void InitPopup()
        {
            if (popup == null)
            {
                keyPopup = new KeyTypeEditorPopup();

                popup = new PopupControlContainer();
                popup.Controls.Add(keyPopup);
                // The container takes the control's own size before the control is docked to fill
                // it, so the popup opens at the control's size.
                popup.Size = keyPopup.Size;

                keyPopup.Dock = DockStyle.Fill;
            }
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (value is Keys)
            {
                InitPopup();
                // Seeding the control means that closing the popup without pressing a key returns
                // the original value unchanged.
                keyPopup.keyInput.Key = (Keys)value;

                popup.ShowPopup(Control.MousePosition);
                keyPopup.Focus();

                // EditValue does not return while the popup is showing; pumping events here keeps
                // the popup responsive until it hides.
                while (popup.IsShowing())
                {
                    Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                }

                return keyPopup.keyInput.Key;
            }

            // Values of any other type are left to the base editor.
            return base.EditValue(context, provider, value);
        }
    }

    public sealed class DxKeyTypeEditor : UITypeEditor
    {
        PopupControlContainer popup = null;
        DxKeyTypeEditorPopup keyPopup = null;

        public DxKeyTypeEditor()
            : base()
        {
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        private void InitPopup()
        {
            if (popup == null)
            {
                keyPopup = new DxKeyTypeEditorPopup();

                popup = new PopupControlContainer();
                popup.Controls.Add(keyPopup);
                popup.Size = keyPopup.Size;

                keyPopup.Dock = DockStyle.Fill;
            }
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (value is SlimDX.DirectInput.Key)
            {
                InitPopup();
                keyPopup.keyInput.Key = (SlimDX.DirectInput.Key)value;
                // Listening is switched on only for the time the popup is open and is switched off
                // again once the loop ends.
                keyPopup.ListenDX(true);

                popup.ShowPopup(Control.MousePosition);
                keyPopup.Focus();

                while (popup.IsShowing())
                {
                    Zalrafen.Designer.Shared.VDesigner.ZalrafenDesigner.DoApplicationEvents();
                }

                keyPopup.ListenDX(false);
                return keyPopup.keyInput.Key;
            }

            return base.EditValue(context, provider, value);
        }
    }
}
