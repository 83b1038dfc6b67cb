/*
 * Holds the link list a slide manager keeps for one slide position, and keeps it to at most one
 * link whose target is a slide. Inserts and replacements check the target, and after each change
 * UpdateSlide caches that single slide, telling the manager through BeginUpdate/EndUpdate only
 * when the slide differs. The display name and the three context verbs come from the list's
 * position in the manager's LinkLists, and the verbs ask the manager to insert or remove a slide
 * there.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.Sys
{
  // Nodes: the kernel's node resource strings, not the namespace Zalrafen.Kernel.Nodes.
  using Nodes = Zalrafen.Kernel.MetaData.Nodes;
  class VSlideManagerLinkList : VLinkList, ICustomVerbs
  {
    SlideManager slideManager;
    ISlideManagerSlide slide;

    internal VSlideManagerLinkList(SlideManager slideManager)
      : base(slideManager)
    {
      this.slideManager = slideManager;
    }

    public override string Name
    {
      get
      {
        // The name is the list's position zero-padded to two digits, e.g. the fourth list shows
        // "03"; assigned names are ignored.
        return (slideManager == null) ? "" : string.Format("{0:00}", slideManager.LinkLists.IndexOf(this));
      }
      set { }
    }

    [System.ComponentModel.Browsable(false)]
    public ISlideManagerSlide Slide { get { return slide; } }

    private void UpdateSlide()
    {
      // A slide is cached only when exactly one link is present; zero links clear it to null.
      SetSlide(Count == 1 ? this[0].Target as ISlideManagerSlide : null);
    }

    private void SetSlide(ISlideManagerSlide slide)
    {
      // Begin/End runs only on a real change, so repeated UpdateSlide calls with the same target
      // leave the manager alone.
      if (this.slide != slide)
      {
        slideManager.BeginUpdate();

        this.slide = slide;

        slideManager.EndUpdate();
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Deserialize reads the version and the manager back in this same order.
      serializer.WriteVersion(1);
      serializer.Write(slideManager);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      slideManager = (SlideManager)deserializer.ReadObject();
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);
      // The cached slide isn't serialized, so it is rebuilt from the restored links.
      UpdateSlide();
    }

    public override VLink this[int index]
    {
      set
      {
        if (!(value.Target is ISlideManagerSlide))
          throw new System.ArgumentException(SR.E20859);
        base[index] = value;
        UpdateSlide();
      }
    }

    protected internal override void Insert(int index, Zalrafen.Kernel.CModel.VLink value)
    {
      if (!(value.Target is ISlideManagerSlide))
        throw new System.ArgumentException(SR.E20859);
      // A list that already has its one link refuses more; the indexer is how the slide gets
      // swapped.
      if (Count == 1)
        throw new System.ArgumentException(SR.E20860);
      // A slide already referenced by more than one link is refused.
      if (value.Target.Links.Count > 1)
        throw new System.ArgumentException(SR.E20861);
      base.Insert(index, value);
      UpdateSlide();
    }

    protected internal override void RemoveAt(int index)
    {
      base.RemoveAt(index);
      UpdateSlide();
    }

    #region ICustomVerbs Members

    public object Instance { get { return this; } set { } }

    public CustomVerb[] GetVerbs()
    {
      // This order fixes the indexes InvokeVerb switches on: 0 before, 1 after, 2 remove.
      CustomVerb[] verbs = new CustomVerb[3];
      verbs[0] = new CustomVerb(Nodes.SlideManager_verb_insert_before, Nodes.SlideManager_verb_insert_before_tooltip, null);
      verbs[1] = new CustomVerb(Nodes.SlideManager_verb_insert_after, Nodes.SlideManager_verb_insert_after_tooltip, null);
      verbs[2] = new CustomVerb(Nodes.SlideManager_verb_remove, Nodes.SlideManager_verb_remove_slide, null);
      return verbs;
    }

    public int DefaultToolboxVerb { get { return -1; } }

    public void InvokeVerb(int index)
    {
      switch (index)
      {
        case 0: // Insert Slide Before
          try
          {
            // This list's own index inserts before it and index + 1 after it; any exception from
            // the manager is discarded.
            slideManager.InsertSlide(slideManager.LinkLists.IndexOf(this), false);
          }
          catch { }
          break;

        case 1: // Insert Slide After
          try
          {
            slideManager.InsertSlide(slideManager.LinkLists.IndexOf(this) + 1, false);
          }
          catch { }
          break;

        case 2: // Remove Slide
          try
          {
            slideManager.RemoveSlide(slideManager.LinkLists.IndexOf(this));
          }
          catch { }
          break;
      }
    }
    #endregion
  }
}
