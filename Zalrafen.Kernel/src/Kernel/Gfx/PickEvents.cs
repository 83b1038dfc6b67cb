/*
 * Holds the event arguments for picking. One type carries the picked linkable, the link that was
 * hit and the chain of links leading to it. Another carries a modification request with its kind,
 * amount and hovered link, and a third carries an on/off flag for a render point. Each type only
 * stores its constructor values and exposes them read-only.
 */
using System.Collections.Generic;
using System;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Gfx
{
  public class PickEventArgs : EventArgs
  {
    VLink link;
    VLinkable linkable;
    List<VLink> linkPath;

    public VLink Link
    {
      get { return link; }
    }

    public VLinkable Linkable
    {
      get { return linkable; }
    }

    public List<VLink> LinkPath
    {
      get { return linkPath; }
    }

    public PickEventArgs(VLinkable linkable, VLink link, List<VLink> linkPath)
    {
      this.linkable = linkable;
      this.link = link;
      // The list is kept by reference, so later changes the caller makes to it show through
      // LinkPath.
      this.linkPath = linkPath;
    }
  }

  public class PickModifyEventArgs : EventArgs
  {
    ModificationType m_type;
    float m_value;
    VLink m_link;

    public enum ModificationType
    {
      /// <summary>
      /// Grow is the only member, so every Type value names a grow request.
      /// </summary>
      Grow
    }

    public ModificationType Type
    {
      get { return this.m_type; }
    }

    public float Value
    {
      get { return this.m_value; }
    }

    /// <summary>
    /// This is the link inside the pick group that he user hovers over.
    /// E.g. -  (vertex 2 of linestrip) 
    /// This link can be a choice (open/closed linestrip)
    /// </summary>
    public VLink Link
    {
      get { return this.m_link; }
    }

    public PickModifyEventArgs(ModificationType type, float value, VLink link)
    {
      this.m_type = type;
      this.m_value = value;
      this.m_link = link;
    }
  }


  public class SetRenderPointEventArgs : EventArgs
  {
    bool m_enable;

    public bool Enable
    {
      get { return this.m_enable; }
    }

    public SetRenderPointEventArgs(bool enable)
    {
      this.m_enable = enable;
    }
  }
}
