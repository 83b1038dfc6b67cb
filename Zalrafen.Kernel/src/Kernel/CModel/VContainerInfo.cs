/*
 * Exposes information about the component's enclosing container as bindable values: the container
 * name, that name split into a text part and a trailing number, a link index, and the top-level,
 * blocked, nested-scene and nesting-level values. ValidateComponent2 recomputes them whenever
 * group Z is being validated and adds group z to the result when any of them changed. The link
 * index is cached and refreshed only after SceneHierarchyModified or deserialization sets
 * sceneTreeModified. Serialize and Deserialize must keep the same field order under version 5.
 */
using System;
using System.Runtime.Serialization;


using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
  [MetaData]
	public class VContainerInfo : VComponent, IValueGenerator, IGlobalComponent
	{
    VString              _ContainerName;
    VString              _ContainerNameText;
    VInt32               _ContainerNameIndex;
    VInt32               _ContainerLinkIndex;
    VBoolean             _Toplevel;
    VBoolean             _Blocked;
    VBoolean             _NestedScene;
    VInt32               _NestingLevel;

    /// <summary>
    /// Starts as true so the first validation computes linkIndex.
    /// </summary>
    bool sceneTreeModified = true;
    /// <summary>
    /// Cached link or slide index. It stays at its previous value when the parent has no links and
    /// is not a slide-manager slide.
    /// </summary>
    int linkIndex = -1;

    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.Z;
      }
    }

    [Sort(0, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public string ContainerName { get { return this._ContainerName.Value; } }
    [Sort(1, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public string ContainerNameText { get { return this._ContainerNameText.Value; } }
    [Sort(2, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public int ContainerNameIndex { get { return this._ContainerNameIndex.Value; } }
    [Sort(3, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public int ContainerLinkIndex { get { return this._ContainerLinkIndex.Value; } }
    [Sort(4, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public bool Toplevel { get { return this._Toplevel.Value; } }
    [Sort(5, 0), VBindable(VBindableSupport.Source), VCategory("Container")]
    public bool Blocked { get { return this._Blocked.Value; } }

    [Sort(0, 0), VBindable(VBindableSupport.Source), VCategory("Scene")]
    public bool NestedScene { get { return this._NestedScene.Value; } }
    [Sort(1, 0), VBindable(VBindableSupport.Source), VCategory("Scene")]
    public int NestingLevel { get { return this._NestingLevel.Value; } }

    public VContainerInfo(VSite site, string name)
      : base(site, name)
    {
      this._ContainerName = new VString(BGroup.z, this, "");
      this._ContainerNameText = new VString(BGroup.z, this, "");
      this._ContainerNameIndex = new VInt32(BGroup.z, this, 0);
      this._ContainerLinkIndex = new VInt32(BGroup.z, this, 0);
      this._Toplevel = new VBoolean(BGroup.z, this, false);
      this._Blocked = new VBoolean(BGroup.z, this, false);
      this._NestedScene = new VBoolean(BGroup.z, this, false);
      this._NestingLevel = new VInt32(BGroup.z, this, -1);
    }

    protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(5);
      serializer.Write(this._ContainerName);
      serializer.Write(this._ContainerNameText);
      serializer.Write(this._ContainerNameIndex);
      serializer.Write(this._ContainerLinkIndex);
      serializer.Write(this._Toplevel);
      serializer.Write(this._NestedScene);
      serializer.Write(this._NestingLevel);
      // _Blocked is written after _NestingLevel, so Deserialize has to read it last as well.
      serializer.Write(this._Blocked); // last one
    }

    protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(5);
      this._ContainerName = (VString)deserializer.ReadObject();
      this._ContainerNameText = (VString)deserializer.ReadObject();
      this._ContainerNameIndex = (VInt32)deserializer.ReadObject();
      this._ContainerLinkIndex = (VInt32)deserializer.ReadObject();
      this._Toplevel = (VBoolean)deserializer.ReadObject();
      this._NestedScene = (VBoolean)deserializer.ReadObject();
      this._NestingLevel = (VInt32)deserializer.ReadObject();
      this._Blocked = (VBoolean)deserializer.ReadObject();

      // Forces linkIndex to be recomputed, because the cached value is not serialized.
      this.sceneTreeModified = true;
    }

    protected override BGroup ValidateComponent2(Gfx.VRenderer renderer, Gfx.VDevice device, BGroup groups)
    {
      if ((groups & BGroup.Z) != 0)
      {
        var containerName = String.Empty;
        VComponent containerParentComponent = this.Parent as VComponent;
        VLinkable lp = this.Parent as VLinkable;
        var module = this.Site as VModule;
        
        if (this.sceneTreeModified)
        {
          // A slide-manager slide's own index overrides the first link's index set here.
          if (lp != null && lp.Links.Count > 0)
            this.linkIndex = lp.Links[0].Index;

          var slideManagerSlide = lp as VSlideManagerSlide;

          if (slideManagerSlide != null && slideManagerSlide.SlideManager != null)
            this.linkIndex = slideManagerSlide.SlideManager.GetSlideIndex(slideManagerSlide);

          this.sceneTreeModified = false;
        }

        if (containerParentComponent != null)
          containerName = containerParentComponent.Name;

        var modified = false;
        // Top level means the parent is a linkable item with no parent of its own.
        var isToplevel = lp != null && lp.Parent == null;

        int? sceneLevelValue = module.SceneLevel;
        // -1 stands for a module with no scene level. That also makes NestedScene false and
        // NestingLevel -1.
        int sceneLevel = -1;
        if (sceneLevelValue.HasValue)
          sceneLevel = sceneLevelValue.Value;

        // A top-level container takes its name from the module's parent component. The last branch
        // falls back to an empty name when there is no module or parent component.
        if (isToplevel)
        {
          if (sceneLevel > 1)
            containerName = module.ParentComponent.Name;
          else if (module != null && module.ParentComponent != null)
            containerName = module.ParentComponent.Name;
          else
            containerName = "";
        }

        // SetValue's result is used as a changed flag, so the name is parsed again only when it
        // differs from the stored value.
        if (this._ContainerName.SetValue(containerName))
        {
          modified = true;

          // parse name and index
          int length = containerName.Length;

          // Walks back over trailing digits. For "Slide12" (length 7) the loop stops at 'e' with
          // ptr 4, then ptr++ makes it 5, giving text "Slide" and index 12. For "42", ptr ends at
          // 0, so the text is "" and the index is 42.
          int ptr = length - 1;
          for (; ptr >= 0; ptr--)
          {
            if (!Char.IsDigit(containerName, ptr))
              break;
          }
          ptr++;

          // No trailing digits (for example "Intro") keeps the full name as text and sets the
          // index to -1.
          if (ptr == length)
          {
            this._ContainerNameText.SetValue(containerName);
            this._ContainerNameIndex.SetValue(-1);
          }
          else
          {
            this._ContainerNameText.SetValue(containerName.Substring(0, ptr));
            // A trailing digit run too large for an int makes int.Parse throw OverflowException.
            this._ContainerNameIndex.SetValue(int.Parse(containerName.Substring(ptr)));
          }
        }

        // The text and index results are not added to modified, because they change only together
        // with the name, which already set it.
        modified |= this._ContainerLinkIndex.SetValue(this.linkIndex);
        modified |= this._Toplevel.SetValue(isToplevel);
        modified |= this._Blocked.SetValue(this.Parent.ContainerAbsBlocked);
        modified |= this._NestedScene.SetValue(sceneLevel > 1);
        modified |= this._NestingLevel.SetValue(sceneLevel);

        if (modified)
          groups |= BGroup.z;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    #region IValueGenerator Members

    public void Activate(Zalrafen.Kernel.Gfx.VRenderer renderer, int delay)
    {
    }

    public void Deactivate()
    {
    }

    public void DeviceReset(Zalrafen.Kernel.Gfx.VRenderer renderer)
    {
    }

    public void DeviceCreated(Zalrafen.Kernel.Gfx.VRenderer renderer)
    {
    }

    #endregion

    #region IGlobalComponent Members

    /// <summary>
    /// Marks the cached link index as stale. The next validation of group Z recomputes it.
    /// </summary>
    public void SceneHierarchyModified()
    {
      sceneTreeModified = true;
    }

    #endregion
  }
}
