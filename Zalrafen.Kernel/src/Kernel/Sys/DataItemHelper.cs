/*
 * Bridges remoting scene-model items to kernel objects through a DataItemTag kept in each item's
 * Tag, which is created on first access. Property reads and writes, animation commands and trigger
 * invocations each fetch that tag. They then act on its Channel, on its External object, or on
 * both, depending on which of them has the expected type.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using HashSet = System.Collections.Generic.HashSet<object>;

namespace Zalrafen.Kernel.Sys
{
  public static class DataItemHelper
  {
    /// <summary>
    /// Lazily attaches the tag: any Tag that is not a DataItemTag is replaced by a new one, so
    /// later calls on the same item get the same instance.
    /// </summary>
    internal static DataItemTag GetDataItemTag(this Zalrafen.Remoting4.SceneModel.DataItem dataItem)
    {
      var tag = dataItem.Tag as DataItemTag;
      if (tag == null) dataItem.Tag = (tag = new DataItemTag());
      return tag;
    }


    public static IDataChannel GetChannel(this Zalrafen.Remoting4.SceneModel.DataItem dataItem)
    {
      var tag = GetDataItemTag(dataItem);
      if (tag == null) return null;
      return tag.Channel;
    }

    public static ChannelTreeNode GetTreeNode(this Zalrafen.Remoting4.SceneModel.DataItem dataItem)
    {
      var tag = GetDataItemTag(dataItem);
      if (tag == null) return null;
      return tag.TreeNode;
    }



    #region Property
    internal static object GetValueRemoting(this Zalrafen.Remoting4.SceneModel.Property property)
    {
      var ch = GetDataItemTag(property).Channel as PropertyChannel;
      if (ch != null)
      {
        // The read goes through SetValue with the NOVALUE marker, and whatever that call returns
        // is taken as the property's value.
        return ch.SetValue(KeyFrameBase.NOVALUE);
      }

      return (GetDataItemTag(property).External as VExternalProperty)?.GetValue();
    }

    internal static void SetValueRemoting(this Zalrafen.Remoting4.SceneModel.Property property, object value)
    {
      var ch = GetDataItemTag(property).Channel as PropertyChannel;
      if (ch != null)
      {
        // all integer types may need explicit conversion
        ch.SetValue(VConvert.ChangeType(value, ch.PropertyType, CultureInfo.InvariantCulture));
      }
      // This is not an else branch: when the tag holds both a channel and an external property,
      // both receive the value, each converted to its own type using the invariant culture.
      var ext = GetDataItemTag(property).External as VExternalProperty;
      if (ext != null)
        ext.SetValue(VConvert.ChangeType(value, ext.DataType, CultureInfo.InvariantCulture));
    }
    #endregion

    #region Animation


    internal static void SetAnimationRemoting(this Zalrafen.Remoting4.SceneModel.Animation property, object value)
    {
      var ac = GetDataItemTag(property).Channel as IAnimationController;
      if (ac != null)
      {
        var anim = ac.ControlledAnimation;
        if (anim != null)
        {
          // A command batch replaces the animation's batch. Otherwise only a string equal to
          // PROCEED, ignoring case, advances the batch, and any other value is ignored.
          var b = value as Zalrafen.Remoting4.AnimCmdBatch;
          if (b != null)
          {
            anim.SetCmdBatch(b);
            return;
          }

          var s = value as string;
          if (string.Equals(s, Zalrafen.Remoting4.AnimCmdBatch.PROCEED, StringComparison.InvariantCultureIgnoreCase))
          {
            anim.ProceedBatch();
          }
        }
      }
    }

    #endregion

    #region Trigger

    internal static void InvokeRemoting(this Zalrafen.Remoting4.SceneModel.Trigger trigger, object arg)
    {
      var dt = GetDataItemTag(trigger).Channel as EventChannel;
      // The channel's method takes precedence; the external method is used only when the channel
      // is not an EventChannel.
      VMethod method = dt != null ? dt.Method : (GetDataItemTag(trigger).External as VExternalMethod)?.Method;
      if (method != null)
      {
        if (arg != null)
        {
          try
          {
            // A non-null argument such as "7" becomes VEventArgsInt32(7). If the conversion
            // throws, the error is logged and execution falls through to the parameterless call
            // below.
            var i = Convert.ToInt32(arg, System.Globalization.CultureInfo.InvariantCulture);
            method.EnqueueCall(null, new VEventArgsInt32(i), 0);
            return;
          }
          catch (Exception ex)
          {
            // Try calling without any parameter
            VLog.Error("Scene", "Invalid Trigger argument", ex, VPopup.Never);
          }
        }
        method.EnqueueCall(null, System.EventArgs.Empty, 0);
      }
    }

    #endregion
  }
}
