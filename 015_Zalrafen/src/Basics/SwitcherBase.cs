/*
 * A base for nodes whose outputs form separate branches of the abstract tree, with one abstract
 * node per output plus a master node. The first visit for a tree scans the switcher once per
 * output; each later visit advances an index and scans the targets linked to that output. The
 * index and the tree being scanned are shared state, which AbsScanDown resets once all outputs are
 * done. Each per-output node blocks itself unless its index equals GetActiveOutput, which
 * subclasses supply.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Native;
using Zalrafen.ONL;

namespace Zalrafen.Basics
{
  [VToolBoxItem("Switch", "", "Icons.Switch.png", "Zalrafen.Nodes.Design")]
  [ClassIcon("Icons.Switch.png", "Zalrafen.Nodes.Design")]
	[Sort(100)]
  [System.ComponentModel.Category("World")]
  public abstract class SwitcherBase : VLinkable, ISingleLinkable
	{
    protected override BGroup InputGroups { get { return BGroup.None; } }

    #region Runtime

    /// <summary>
    /// The new node takes the current index: -1 outside a scan gives the master node, otherwise it
    /// gets the output position being scanned.
    /// </summary>
    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this, index);
    }

    #region ABS

    private class ABS : AbsNodeBase
    {
      private SwitcherBase swBase;
      int index;
      bool master;

      /// <summary>
      /// Only the master node, which has a negative index, is not artificial.
      /// </summary>
      public override bool Artificial { get { return !master; } }

      public ABS(SwitcherBase swBase, int index)
        : base(swBase)
      {
        this.swBase = swBase;
        this.index = index;
        master = index < 0;
      }

      public override string ToString()
      {
        return string.Format("#{0} {1}", index, base.ToString());
      }

      public override void Validate(VRenderer renderer, VDevice device)
      {
        if ((InvalidGroups & (AbsGroup.LocalData | AbsGroup.Blocking)) != 0)
        {
          // Blocking starts from the inherited flags, and LocalTrue is added when this node must
          // be cut off.
          AbsBlocked bf = Blocking.BlockFlags;

          // The master node, or an index greater than the output count, follows only the
          // switcher's own blocked and inactive flags.
          if ((index < 0) || (index > swBase.LinkLists.Count))
          {
            if (Linkable.__blocked) bf |= AbsBlocked.LocalTrue;

            // InvalidateBlocking is raised only when the flags actually change.
            if (blockFlags != bf)
            {
              blockFlags = bf;
              InvalidateBlocking();
            }
            Inactive = Linkable.__inactive;
          }
          else
          {
            // A per-output node is blocked when the switcher is blocked or its output is not the
            // active one. With an active output of -1, every per-output node is blocked.
            if (Linkable.__blocked || (swBase.GetActiveOutput() != index)) bf |= AbsBlocked.LocalTrue;

            if (blockFlags != bf)
            {
              blockFlags = bf;
              InvalidateBlocking();
            }
          }
        }

        // The groups are cleared even when nothing needed rechecking.
        InvalidGroups = AbsGroup.None;
      }

      protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
      {
        return base.Setup(renderer, device, context);
      }

      protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
      {
        base.Restore(renderer, device, context);
      }
    }

    #endregion


    protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
    {
      // A new tree starts the per-output pass: index is set to 0 and the switcher is scanned once
      // per output, using that output's number. With no outputs, the state is reset at once.
      if (lastAbsTreeSwitcher != tree)
      {
        lastAbsTreeSwitcher = tree;

        index = 0;

        for (int i = 0; i < LinkLists.Count; i++)
        {
          _AbsScan(tree, context, i, depth + 1);
        }

        if (LinkLists.Count == 0)
        {
          index = -1;
          lastAbsTreeSwitcher = null;
        }

        return true;
      }

      // Each later visit within the same tree advances index and scans every target of output
      // index-1, so the first such visit handles output 0. ret is true only if that output has a
      // link.
      index++;

      bool ret = false;

      ILinkList list = LinkLists[index - 1];
      int cnt = list.Count;
      if (cnt > 0)
      {
        for (int i = 0; i < cnt; i++)
        {
          ret = true;
          list[i].Target._AbsScan(tree, context, index - 1, depth + 1);
        }
      }

      // After the last output, the index and the tree are reset so the next tree starts a fresh
      // pass.
      if (index >= LinkLists.Count)
      {
        index = -1;
        lastAbsTreeSwitcher = null;
      }

      return ret;
    }

    protected abstract int GetActiveOutput();

    #endregion

    int index = -1;
      AbsTree lastAbsTreeSwitcher;


    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      // A loaded node starts outside any scan.
      index = -1;
    }

    public SwitcherBase(VSite site, string name)
      : base(site, name)
    {
    }

    /// <summary>
    /// Returns the first output, or null when there is none.
    /// </summary>
    public ILinkList Out { get { return (LinkLists.Count > 0) ? LinkLists[0] : null; } }
	}
}
