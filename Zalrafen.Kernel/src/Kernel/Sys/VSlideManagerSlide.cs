/*
 * Represents one slide of a slide manager: it binds a pivot and a state taken from that manager,
 * carries ease-in, ease-out and active settings, and forwards the events of the first Animation
 * among its components to the manager. The owning manager is found from the links that refer to
 * the slide, re-evaluated whenever a referer is added or removed and after deserialization.
 * SetSlideManager keeps the pivot and state consistent with that manager, carrying them across by
 * name when the slide moves between managers. Transition settings are copied during validation,
 * and those copies, not the live properties, are what the manager reads through
 * ISlideManagerSlide.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using Zalrafen.Designer.Shared;
using System.Drawing.Design;
using System.Text;

namespace Zalrafen.Kernel.Sys
{
  // Nodes: the kernel's node resource strings, not the namespace Zalrafen.Kernel.Nodes.
  using Nodes = Zalrafen.Kernel.MetaData.Nodes;
  using Animation = Zalrafen.Kernel.Animation.Animation;

  [MetaData]
  public class VSlideManagerSlide : VLinkableContainer, ISlideManagerSlide, IManagedCategories
  {
    SlideManager slideManager;
    Animation animation;

    VSlideManagerPivot pivot;
    string pivotName;

    State state;
    string stateName;

    Animation ISlideManagerSlide.Animation { get { return animation; } }

    VObject _Pivot;
    VObject _State;

    #region
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.A | BGroup.B;
      }
    }

    [Localizable(false)]
    public override string HeDisplayName
    {
      get
      {
        // Shown as the base name followed by "@ pivot,state", with "-" for each one not set, e.g.
        // "Slide1 @ -,Idle".
        return base.HeDisplayName + " @ " + (pivot != null ? pivot.Name : "-") + "," + (state != null ? state.Name : "-");
      }
    }

    [
    VCategory("Animation"),
    VBindable(VBindableSupport.None),
    Visual(VisualFlag.Repaint),
    DefaultValue(null),
    Editor("Zalrafen.Designer.Wizards.PivotTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)),
    ]
    public VSlideManagerPivot Pivot
    {
      get
      {
        return pivot;
      }
      set
      {
        if (this.pivot != value)
        {
          this.pivot = value;

          // Group A invalidation makes ValidateComponent2 request an abs tree rebuild, and the
          // manager is told to update.
          Invalidate(BGroup.A);
          if (this.slideManager != null)
          {
            this.slideManager.Update();
          }
        }
      }
    }

    [
    VCategory("Animation"),
    VBindable(VBindableSupport.None),
    Visual(VisualFlag.Repaint),
    DefaultValue(null),
    Editor("Zalrafen.Designer.Wizards.StateTypeEditor, Zalrafen.Designer", typeof(UITypeEditor)),
    ]
    public State State
    {
      get
      {
        return state;
      }
      set
      {
        if (this.state != value)
        {
          this.state = value;

          Invalidate(BGroup.A);
          if (this.slideManager != null)
          {
            this.slideManager.Update();
          }
        }
      }
    }

    [Browsable(false)]
    public SlideManager SlideManager { get { return slideManager; } }

    private void SetSlideManager(SlideManager slideManager)
    {
      if (this.slideManager != slideManager)
      {
        // Leaving a manager stores the pivot and state by name and drops the references, since
        // they were looked up in the old manager's Pivots and States.
        if (this.slideManager != null)
        {
          // reset Pivot
          if (pivot != null)
            pivotName = pivot.Name;
          pivot = null;

          // reset State
          if (state != null)
            stateName = state.Name;
          state = null;
        }

        this.slideManager = slideManager;

        if (this.slideManager != null)
        {
          // A stored name is matched against the new manager's pivots, e.g. "P2" picks the pivot
          // named P2; with no stored name the pivot stays null and no default is chosen.
          if (pivotName != null)
          {
            foreach (VSlideManagerPivot p in this.slideManager.Pivots)
              if (p.Name == pivotName)
              {
                pivotName = null;
                pivot = p;
                break;
              }

            // pivot not found by name, try to select the first 
            // one as default pivot
            if ((pivot == null) && (this.slideManager.Pivots.Length > 0))
            {
              // The first pivot is the fallback; the name is then cleared either way, so it
              // carries over one switch only, and with no pivots at all the slide ends up without
              // one.
              pivotName = null;
              pivot = this.slideManager.Pivots[0];
            }

            // reset serialization for size
            pivotName = null;
          }

          if (stateName != null)
          {
            foreach (State s in this.slideManager.States)
              if (s.Name == stateName)
              {
                stateName = null;
                state = s;
                break;
              }

            // state not found by name, try to select the first 
            // one as default one 
            if ((state == null) && (this.slideManager.States.Length > 0))
            {
              stateName = null;
              state = this.slideManager.States[0];
            }

            // reset serialization for size
            stateName = null;
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Setting EaseIn only marks group B; the manager sees the new value through
    /// ISlideManagerSlide.EaseIn once validation copies it into easeIn.
    /// </summary>
    [
    VCategory("Transition"), 
    MinMax(float.MinValue, float.MaxValue, 0.1f),
    DefaultValue(0f)
    ]
    public float EaseIn { get { return _EaseIn.Value; } set { _EaseIn.SetValue(value); } }
    protected VSingle _EaseIn;

    [
    VCategory("Transition"), 
    MinMax(float.MinValue, float.MaxValue, 0.1f),
    DefaultValue(0f)
    ]
    public float EaseOut { get { return _EaseOut.Value; } set { _EaseOut.SetValue(value); } }
    protected VSingle _EaseOut;

    [VCategory("Slide"), DefaultValue(true)]
    public bool Active { get { return _Active.Value; } set { _Active.SetValue(value); } }
    protected VBoolean _Active;
    VStaticMethod _JumpPresent;
    VStaticMethod _JumpBegin;

    public VSlideManagerSlide(VSite site, string name)
      : base(site, name)
    {
      _Pivot = new VObject(BGroup.A, this, typeof(VSlideManagerPivot), null);
      _State = new VObject(BGroup.A, this, typeof(State), null);

      _Pivot.Favored = true;
      _State.Favored = true;

      // Active and the ease values sit in group B, the pivot, state and jump methods in group A,
      // and ValidateComponent2 handles the two groups differently.
      _Active = new VBoolean(BGroup.B, this, true);

      _EaseIn = new VSingle(BGroup.B, this, 0);
      _EaseOut = new VSingle(BGroup.B, this, 0);
      _EaseIn.Favored = true;
      _EaseOut.Favored = true;

      _JumpPresent = new VStaticMethod(BGroup.A, this, "JumpPresent", "JumpPresent");
      _JumpBegin = new VStaticMethod(BGroup.A, this, "JumpBegin", "JumpBegin");

      // Any change to the components re-selects the tracked animation; OnDeserialization
      // subscribes again on the deserialized path.
      Components.CollectionModified +=
        new EventHandler(Components_CollectionModified);
    }

    [
      ManagedIcon("AppIcons.AnimationEditor.AnimationMethodePresent")
    ]
    void JumpPresent(object sender, EventArgs e)
    {
      try
      {
        if (slideManager != null)
        {
          // The jump targets the link list holding this slide's first link, i.e. its position in
          // the manager; failures are logged as warnings without a popup.
          slideManager.JumpAll(slideManager.LinkLists.IndexOf(Links[0].LinkList), StateType.PresentedDefault);
        }
      }
      catch (Exception ex)
      {
        VLog.Warning(slideManager, "Couldn't perform slide based Jump to Present", ex, VPopup.Never);
      }
    }

    [
      ManagedIcon("AppIcons.AnimationEditor.AnimationMethodeBegin")
    ]
    void JumpBegin(object sender, EventArgs e)
    {
      try
      {
        if (slideManager != null)
        {
          slideManager.JumpAll(slideManager.LinkLists.IndexOf(Links[0].LinkList), StateType.BeginDefault);
        }
      }
      catch (Exception ex)
      {
        VLog.Warning(slideManager, "Couldn't perform slide based Jump to Begin", ex, VPopup.Never);
      }
    }

    internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
    {
      // When attached to a manager with a pivot, a dive-in scan continues through the pivot
      // instead of this container's own contents.
      if (pivot != null && slideManager != null && (mode & ScanBackMode.DiveIn) != 0)
      {
        pivot.ScanBack(scanBack, mode, stateObject);
      }
      else
      {
        base.ScanBack(scanBack, mode, stateObject);
      }
    }

    float ISlideManagerSlide.EaseIn { get { return easeIn; } }
    float ISlideManagerSlide.EaseOut { get { return easeOut; } }

    #region Validate

    float easeIn, easeOut;
    bool active;

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // A group A change makes the site module rebuild its abs tree, so pivot and state changes
      // reshape the tree.
      if ((groups & BGroup.A) != 0)
      {
        ((VModule)Site).RebuildAbsTreeDueValidation = true;
      }

      if ((groups & BGroup.B) != 0)
      {
        // Copy the values that the ISlideManagerSlide getters return.
        easeIn = _EaseIn.Value;
        easeOut = _EaseOut.Value;
        active = _Active.Value;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    #endregion

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      SelectionContext sctx = context.Context as SelectionContext;

      // Deserialize reads these fields back in exactly this order under version 4.
      serializer.WriteVersion(4);
      serializer.Write(animation);
      serializer.Write(_Pivot);
      serializer.Write(_State);
      serializer.Write(_EaseIn);
      serializer.Write(_EaseOut);

      // When serializing a selection, pivot and state objects are written only if the manager
      // itself is selected; otherwise their names are written, and SetSlideManager later resolves
      // them in whatever manager the slide is linked to.
      if (sctx != null)
      {
        if (slideManager != null && sctx.Selection.IsSelected(slideManager) != SelectionMode.None)
        {
          serializer.Write(pivot);
          serializer.Write(state);
        }
        else
        {
          serializer.Write(pivot != null ? pivot.Name : null);
          serializer.Write(state != null ? state.Name : null);
        }
      }
      else
      {
        serializer.Write(pivot);
        serializer.Write(state);
      }

      serializer.Write(_Active);
      serializer.Write(_JumpPresent);
      serializer.Write(_JumpBegin);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(4);
      animation = (Animation)deserializer.ReadObject();
      _Pivot = (VObject)deserializer.ReadObject();
      _State = (VObject)deserializer.ReadObject();
      _EaseIn = (VSingle)deserializer.ReadObject();
      _EaseOut = (VSingle)deserializer.ReadObject();

      // Each slot holds either an object or a name, matching the two cases in Serialize; null
      // leaves both untouched.
      object o = deserializer.ReadObject();
      if (o is string) pivotName = (string)o;
      else if (o is VSlideManagerPivot) pivot = (VSlideManagerPivot)o;

      o = deserializer.ReadObject();
      if (o is string) stateName = (string)o;
      else if (o is State) state = (State)o;

      _Active = (VBoolean)deserializer.ReadObject();
      _JumpPresent = (VStaticMethod)deserializer.ReadObject();
      _JumpBegin = (VStaticMethod)deserializer.ReadObject();
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);

      Components.CollectionModified +=
        new EventHandler(Components_CollectionModified);
      HookAnimation();

      // The manager is resolved last, after the animation is hooked, so stored names are matched
      // against its pivots and states.
      FindSlideManager();
    }

    private void FindSlideManager()
    {
      // The manager is the source of the one link coming from a SlideManager; two such links
      // throw, and none detaches the slide through SetSlideManager(null).
      SlideManager sm = null;

      foreach (VLink l in Links)
        if (l.Source is SlideManager)
        {
          if (sm == null)
          {
            sm = (SlideManager)l.Source;
          }
          else
          {
            throw new InvalidOperationException(SR.E20862);
          }
        }

      SetSlideManager(sm);
    }

    internal override void AddReferer(VLink linkToAdd)
    {
      base.AddReferer(linkToAdd);
      FindSlideManager();
    }

    internal override void RemoveReferer(VLink linkToRemove)
    {
      base.RemoveReferer(linkToRemove);
      FindSlideManager();
    }

    /// <summary>
    /// Hook and Unhook run as a pair around each change of animation; removing with new delegate
    /// instances works because delegates compare by target and method.
    /// </summary>
    void HookAnimation()
    {
      if (animation != null)
      {
        animation.BeginReached += new EventHandler(animation_BeginReached);
        animation.BeginTargeted += new DurationEventHandler(animation_BeginTargeted);
        animation.EndReached += new EventHandler(animation_EndReached);
        animation.EndTargeted += new DurationEventHandler(animation_EndTargeted);
        animation.Presented += new EventHandler(animation_Presented);
      }
    }

    void UnhookAnimation()
    {
      if (animation != null)
      {
        animation.BeginReached -= new EventHandler(animation_BeginReached);
        animation.BeginTargeted -= new DurationEventHandler(animation_BeginTargeted);
        animation.EndReached -= new EventHandler(animation_EndReached);
        animation.EndTargeted -= new DurationEventHandler(animation_EndTargeted);
        animation.Presented -= new EventHandler(animation_Presented);
      }
    }

    private void Components_CollectionModified(object sender, EventArgs e)
    {
      Animation anim = null;

      // Only the first Animation found is tracked; others raise no manager events.
      foreach (IVComponent c in Components)
        if (c is Animation)
        {
          anim = (Animation)c;
          break;
        }

      if (animation != anim)
      {
        UnhookAnimation();
        animation = anim;
        HookAnimation();
      }

      // The manager is updated after every collection change, even when the animation stays the
      // same.
      if (slideManager != null)
        slideManager.Update();
    }

    void animation_BeginTargeted(object sender, DurationEventArgs de)
    {
      if (slideManager != null)
        slideManager.AnimationEvent(this, SlideManager.AnimEventType.BeginTargeted, de);
    }

    void animation_EndTargeted(object sender, DurationEventArgs de)
    {
      if (slideManager != null)
        slideManager.AnimationEvent(this, SlideManager.AnimEventType.EndTargeted, de);
    }

    void animation_BeginReached(object sender, EventArgs e)
    {
      if (slideManager != null)
        slideManager.AnimationEvent(this, SlideManager.AnimEventType.BeginReached, e);
    }

    void animation_EndReached(object sender, EventArgs e)
    {
      if (slideManager != null)
        slideManager.AnimationEvent(this, SlideManager.AnimEventType.EndReached, e);
    }

    void animation_Presented(object sender, EventArgs e)
    {
      if (slideManager != null)
        slideManager.AnimationEvent(this, SlideManager.AnimEventType.Presented, e);
    }

    void ISlideManagerSlide.LookupState(int index, State[] states)
    {
      // The state is kept only if it is among the given states; otherwise it is cleared and,
      // unlike the pivot, not replaced.
      if (this.state == null || Array.IndexOf(states, this.state) < 0)
      {
        this.state = null;
      }
    }

    void ISlideManagerSlide.LookupPivot(int index, ArrayList pivots)
    {
      if (pivot == null || !pivots.Contains(pivot))
      {
        // A missing or unknown pivot is replaced by position: index 5 with two pivots picks
        // pivots[1]; with no pivots it stays null.
        int count = pivots.Count;
        if (count == 0)
        {
          pivot = null;
        }
        else
        {
          pivot = (VSlideManagerPivot)pivots[index % count];
        }
      }

      if (pivot != null)
      {
        // Each lookup registers the slide with its pivot, and AddSlide moves it to the end of that
        // pivot's list.
        pivot.AddSlide(this);
      }
    }

    protected override AbsNodeBase CreateAbsNode()
    {
      return new ABS(this);
    }

    public override string GetToolTip()
    {
      StringBuilder info = new StringBuilder();
      info.Append(Nodes.SlideManager_SlideManager + " " + (slideManager != null ? SR.General_Ok : " - ") + "\n");
      info.Append(Nodes.SlideManager_State + " " + (state != null ? state.Name : " - ") + "\n");
      info.Append(Nodes.SlideManager_Pivot + " " + (pivot != null ? pivot.Name : " - ") + "\n");
      info.Append(Nodes.SlideManager_Animation + " " + (animation != null ? SR.General_Ok : " - ") + "\n");
      return info.ToString();
    }

    bool ISlideManagerSlide.Active { get { return active; } }


    /// <summary>
    /// Category order that GetSortedCats hands to the property grid.
    /// </summary>
    [Localizable(false)]
    static private string[] SORTED = new string[] { "Animation", "Transition", "Slide", "Misc", "State" };


    class ABS : AbsNodeBase
    {
      VSlideManagerSlide slide;

      public ABS(VSlideManagerSlide slide)
        : base(slide)
      {
        this.slide = slide;
      }

      public override void Validate(VRenderer renderer, VDevice device)
      {
        // Block flags start from the base blocking flags and gain Manual when __blocked is set or
        // the manager reports the slide as not visible.
        if ((InvalidGroups & AbsGroup.InactiveBlockingAndAlpha) != 0)
        {
          AbsBlocked bf = Blocking.BlockFlags;

          if (Linkable.__blocked)
            bf |= AbsBlocked.Manual;

          if (slide.slideManager!=null && !slide.slideManager.GetVisibility(slide))
            bf |= AbsBlocked.Manual;

          // Blocking is invalidated only when the flags actually change.
          if (this.blockFlags != bf)
          {
            this.blockFlags = bf;
            InvalidateBlocking();
          }

          InvalidGroups &= ~AbsGroup.InactiveBlockingAndAlpha;
          base.Inactive = Linkable.__inactive;
        }

        // Every remaining invalid group is cleared without calling the base Validate.
        InvalidGroups = AbsGroup.None;
      }
    }

    #region IManagedCategories Members

    public bool CanSort
    {
      get { return true; }
    }

    public string[] GetSortedCats()
    {
      return SORTED;
    }

    public string[] GetDefaultCollapsed()
    {
      return null;
    }
    #endregion   
  }
}
