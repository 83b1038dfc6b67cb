/*
 * Manages the layer tree of a module main container through static helpers. Layers are components
 * registered in the container and hooked into link lists, starting from the first link list of the
 * container's root. GetMMC and IsLayerHead decide whether a layer or container takes part at all.
 * Structural edits go through link lists or VLinkManager and then raise the container's
 * structure-changed notification, while selection edits raise its selection-changed notification.
 * Drag and drop runs in two steps: CanDrop probes VLinkManager with its test argument set to build
 * a flag set of allowed zones, and DoDrop masks the requested zone with that set before moving or
 * inserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using System.Runtime.Remoting.Lifetime;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;


namespace Zalrafen.Kernel.Layers
{
  [System.Reflection.Obfuscation(Exclude = true)]
  public static class LayerManager
  {
    /// <summary>
    /// Shared by every container: UnselectAll clears the selection through this editor, so it must
    /// be assigned before any selection call.
    /// </summary>
    private static ILayerEditor _layerEditor;
    public static ILayerEditor LayerEditor
    {
      get { return _layerEditor; }
      set { _layerEditor = value; }
    }

    /// <summary>
    /// Ordered list of the layer kinds that can be added. The null entries are kept as gaps between
    /// groups, so anything reading this list must skip them. Each preset lambda casts its argument
    /// with 'as' to the descriptor's layer type before applying a content type. It therefore only
    /// works on a layer of that type, because a failed cast yields null and the call then throws.
    /// </summary>
    private static LayerTypeDescriptor[] AVAILABLELAYERS = new LayerTypeDescriptor[]
    {
      new LayerTypeDescriptor("$AddLayerGroup") { LayerType = typeof(LayerGroup) },
      new LayerTypeDescriptor("$AddLayerSwitch") { LayerType = typeof(LayerSwitch) },
      null,
      new LayerTypeDescriptor("$AddLayer2D")
      { 
        LayerType = typeof(SolidLayer),
        Presets = new LayerPresetDescriptor[]
        {
          new LayerPresetDescriptor("$AddLayer2D_Color", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.Color); }),
          new LayerPresetDescriptor("$AddLayer2D_Gradient", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.Gradient); }),
          new LayerPresetDescriptor("$AddLayer2D_Image", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.Image); }),
          new LayerPresetDescriptor("$AddLayer2D_SvgFile", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.SvgFile); }),
          new LayerPresetDescriptor("$AddLayer2D_SvgText", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.SvgText); }),
          new LayerPresetDescriptor("$AddLayer2D_MovieClip", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.MovieClip); }),
          new LayerPresetDescriptor("$AddLayer2D_MovieFrame", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.MovieFrame); }),
          new LayerPresetDescriptor("$AddLayer2D_MovieStream", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.MovieStream); }),
          new LayerPresetDescriptor("$AddLayer2D_LiveVideo", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.LiveVideo); }),
          new LayerPresetDescriptor("$AddLayer2D_GradientTexture", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.GradientTexture); }),
          new LayerPresetDescriptor("$AddLayer2D_TextureLoader", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.TextureLoader); }),
          new LayerPresetDescriptor("$AddLayer2D_TextureProperty", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.TextureProperty); }),
          new LayerPresetDescriptor("$AddLayer2D_SpoutTexture", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.SpoutTexture); }),
          new LayerPresetDescriptor("$AddLayer2D_NDITexture", (L) => { (L as SolidLayer).ApplyPreset(SolidLayerRoot.ContentTypes.NDITexture); }),
        }
      },
      new LayerTypeDescriptor("$AddLayer3D")
      {
        LayerType = typeof(Layer3D),
        Presets = new LayerPresetDescriptor[]
        {
          new LayerPresetDescriptor("$AddLayer3D_Standard", (L) => { (L as Layer3D).ApplyPreset(Layer3D.ContentTypes.Advanced); }),
          new LayerPresetDescriptor("$AddLayer3D_HDR", (L) => { (L as Layer3D).ApplyPreset(Layer3D.ContentTypes.HDR); }),
        }
      },
      new LayerTypeDescriptor("$AddRefLayer") { LayerType = typeof(Layer3DRef) },
      null,
      new LayerTypeDescriptor("$AddLayerScene") { LayerType = typeof(SceneLayer) },
      new LayerTypeDescriptor("$AddLayerTemplate") { LayerType = typeof(TemplateLayer) },
      null,
      new LayerTypeDescriptor("$AddLayerPhotoshop") { LayerType = typeof(LayerPhotoshopImport) },
    };
  
    /// <summary>
    /// Gets the available layer types.
    /// </summary>
    /// <value>The available layers.</value>
    public static LayerTypeDescriptor[] AvailableLayers { get { return AVAILABLELAYERS; } }

    /// <summary>
    /// A container counts as a layer head only when it is non-null and has the Layered flag without
    /// the Invalid flag. HasFlag is used, so any other status bits are ignored.
    /// </summary>
    public static bool IsLayerHead(VModuleMainContainer mmc)
    {
      return mmc != null && mmc.LayerStatus.HasFlag(LayerHeadStatus.Layered) && !mmc.LayerStatus.HasFlag(LayerHeadStatus.Invalid);
    }
    /// <summary>
    /// Nesting in the tree is expressed by links, not by Parent. AddLayerInternal registers
    /// parentless layers directly in mmc.Components, so a layer linked deep inside another layer
    /// still has mmc as Parent and passes this check.
    /// </summary>
    public static bool IsValidLayer(VModuleMainContainer mmc, BaseLayer layer)
    {
      return layer != null && IsLayerHead(mmc) && layer.Parent == mmc;
    }

    /// <summary>
    /// Returns the shared static array itself rather than a copy, so callers must not write into
    /// it. A null result means nothing may be added: the container is not a layer head, or the
    /// given selection does not belong to it.
    /// </summary>
    public static LayerTypeDescriptor[] CanAddLayer(VModuleMainContainer mmc, BaseLayer selected = null)
    {
      if (!IsLayerHead(mmc))
      {
        return null;
      }
      if (selected != null && !IsValidLayer(mmc, selected))
      {
        return null;
      }
      return AvailableLayers;
    }

    /// <summary>
    /// Alias types are accepted before the class, abstract and BaseLayer checks run, so an
    /// IComponentAlias type passes even though it is not itself a BaseLayer.
    /// </summary>
    public static bool CanAddLayerType(VModuleMainContainer mmc, Type layerType)
    {
      if (!IsLayerHead(mmc))
        return false;
      if (layerType != null && typeof(IComponentAlias).IsAssignableFrom(layerType))
        return true;
      if (layerType == null || !layerType.IsClass || layerType.IsAbstract || !typeof(BaseLayer).IsAssignableFrom(layerType))
        return false;
      return true;
    }

    /// <summary>
    /// Wraps the type in a throwaway unnamed descriptor so that creation goes through the
    /// descriptor path, just like the menu entries.
    /// </summary>
    public static BaseLayer AddLayer(VModuleMainContainer mmc, Type layerType, bool? addIntern = null, bool addHead = false)
    {
      if (!CanAddLayerType(mmc, layerType))
        return null;
      return AddLayerInternal(mmc, new LayerTypeDescriptor(null) { LayerType = layerType }, null, addIntern: addIntern, addHead: addHead);
    }
    /// <summary>
    /// The descriptor must be found by Array.IndexOf in the array from CanAddLayer, so only entries
    /// of AvailableLayers get through. A descriptor built elsewhere is rejected unless its Equals
    /// matches one of them.
    /// </summary>
    public static BaseLayer AddLayer(VModuleMainContainer mmc, LayerTypeDescriptor layerDesc, BaseLayer selected = null, bool? addIntern = null, bool addHead = false)
    {
      var layerTypes = CanAddLayer(mmc, selected);
      if (layerTypes == null || Array.IndexOf(layerTypes, layerDesc) < 0)
        return null;
      return AddLayerInternal(mmc, layerDesc, selected, addIntern: addIntern, addHead: addHead);
    }
    /// <summary>
    /// Skips both CanAddLayer and CanAddLayerType, so the checks in AddLayerInternal are the only
    /// guard for an already built layer.
    /// </summary>
    public static BaseLayer AddLayer(VModuleMainContainer mmc, BaseLayer layer, BaseLayer selected = null, bool? addIntern = null, bool addHead = false)
    {
      return AddLayerInternal(mmc, layer, selected, addIntern: addIntern, addHead: addHead);
    }

    /// <summary>
    /// Internal method to add a layer based on the information of the LayerTypeDescriptor
    /// Result is the new Layer object or NULL if no layer has been added
    /// </summary>
    private static BaseLayer AddLayerInternal(VModuleMainContainer mmc, LayerTypeDescriptor layerDesc, BaseLayer selected, bool? addIntern, bool addHead = false)
    {
      // The layer is created for the container's site. A null result from CreateLayer is passed on
      // and rejected by the next overload.
      var item = layerDesc.CreateLayer(mmc.Site, null);
      return AddLayerInternal(mmc, item, selected, addIntern, addHead: addHead);
    }
    private static BaseLayer AddLayerInternal(VModuleMainContainer mmc, BaseLayer newLayer, BaseLayer selected, bool? addIntern, bool addHead = false)
    {      
      // A layer that already has an incoming link is refused, so one call can never link the same
      // layer into the tree a second time.
      if (newLayer == null || newLayer.Links.Count > 0)
      {
        return null;
      }

      // Determine base selection
      ILinkList addTarget = ((VLinkable)mmc.Root).LinkLists[0];
      // Without a selection that changes them, the root's first link list is the target and LinkTo
      // receives -1 as the index unchanged.
      int addIndex = -1;

      if (selected != null)
      {
        // When addIntern is null, the selected layer's Expanded state decides. The new layer then
        // becomes a child of the selection only if the selection accepts child layers. Otherwise,
        // if the selection has exactly one incoming link, the new layer goes right after it in the
        // same list. For example, a selection at index 2 puts the new layer at index 3. A
        // selection with zero or several links falls back to the root list.
        if (selected.CanAddLayersIntern && (addIntern.HasValue ? addIntern.Value : selected.Expanded))
        {
          addTarget = selected.LinkLists[0];
        }
        else if (selected.Links.Count == 1)
        {
          addTarget = selected.Links[0].LinkList;
          addIndex = selected.Links[0].Index + 1;
        }
      }

      // Create and add layer to the container
      if (newLayer.Parent == null)
      { 
        // Only parentless layers are registered. Registration makes mmc their Parent, which GetMMC
        // and CreateDefaultName rely on. A layer that already has a Parent keeps it.
        mmc.Components.Add(newLayer);
      }

      // addHead replaces only the index, not the chosen list. With a selection, the layer goes to
      // the front of the selection's child list or sibling list rather than of the root list.
      if (addHead)
      {
        addIndex = 0;
      }

      addTarget.LinkTo(newLayer, addIndex);

      // Naming runs after registration and linking. GetMMC needs Parent set, and the name scan
      // walks links, so the new layer's own current name is part of the scanned set.
      CreateDefaultName(newLayer);
      OnStructureChanged(mmc);

      // return new layer
      return newLayer;
    }


    /// <summary>
    /// Builds a format pattern and a start counter from the layer's current name, or from the
    /// toolbox default name when it is blank, then takes the first formatted name not used by any
    /// layer in the container. Returns false when the layer is outside a layer head or when no
    /// pattern can be derived.
    /// </summary>
    public static bool CreateDefaultName(BaseLayer layer)
    {
      if (layer == null)
        return false;

      var mmc = GetMMC(layer);
      if (mmc == null)
        return false;

      string prefix = null;
      string id = null;

      int i = 1;

      var newName = layer.Name;
      if (!string.IsNullOrWhiteSpace(newName))
      {
        // Trailing digits are split off to find the counter. For example, "Layer 07" leaves "Layer
        // " and l = 2.
        var p = newName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        var l = newName.Length - p.Length;

        if (l == 0)
        {
          // A name with no trailing digits has trailing spaces and newlines removed, then gets a
          // space and the counter. For example, "Group" becomes the pattern "Group {0}" starting
          // at 1, which gives "Group 1".
          prefix = p.TrimEnd(' ', '\n') + " {0}";
        }
        else
        {
          // Zero padding keeps the original digit count. For "Layer 07" the pattern is "Layer
          // {0:00}", so 8 is written "08", while 100 is still written in full as "100".
          prefix = p + "{0:" + new string('0', l) + "}";
          // Counting resumes one past the existing number, so "Layer 07" first tries "Layer 08".
          i = int.Parse(newName.Substring(newName.Length - l, l)) + 1;
        }
      }
      else
      {
        // Generate it
        MetaDataItem md = null;
        // Without toolbox metadata there is no fallback name, so the layer keeps its blank name
        // and false is returned.
        if (!MetaDataManager.TryGetMetaData(layer, out md) || md.Toolbox == null)
          return false;
        // A '*' in the toolbox default name marks where the counter goes. For example, "Solid *"
        // becomes "Solid {0}" and first yields "Solid 1".
        prefix = md.Toolbox.DefaultName;
        if (string.IsNullOrWhiteSpace(prefix))
          return false;

        // New syntax
        prefix = prefix.Replace("*", "{0}");
      }

      // Find out, what names have already been used
      var nameSet = new HashSet<string>();
      // Names are collected once from every layer in the container at any depth, because Layers
      // walks deep by default. Blank names are skipped.
      var names = Layers(mmc).Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n));
      foreach (var n in names)
        nameSet.Add(n);

      // Assume that i will not run into an endless loop
      while (true)
      {
        // Create Name
        newName = string.Format(prefix, i);

        // Already in Namespace?
        if (nameSet.Contains(newName))
        {
          // The set is not updated inside the loop, since each call assigns only one name. The
          // counter simply rises until the formatted name is free.
          i++;
          continue;
        }
        else
        {
          layer.Name = newName;
          return true;
        }
      }
    }



    /// <summary>
    /// Only a null layer is refused.
    /// </summary>
    public static bool CanDeleteLayer(BaseLayer layer)
    {
      if (layer == null)
      {
        return false;
      }

      var l = Layers(GetMMC(layer), false).ToArray();
      return true;
    }

    public static bool DeleteLayer(BaseLayer layer)
    {
      if (!CanDeleteLayer(layer))
      {
        return false;
      }
      // The selection starts at the layer's first incoming link and carries the WithChildren and
      // WithSources flags with UInt32.MaxValue as its limit. VLinkManager.Delete acts on that
      // whole selection, and the layer must have at least one link.
      VAdvancedSelection se = new VAdvancedSelection(SelectionType.WithChildren | SelectionType.WithSources, UInt32.MaxValue);
      se.Add(layer.Links[0]);
      VLinkManager.Delete(se);
      OnStructureChanged(GetMMC(layer));
      return true;
    }


    /// <summary>
    /// Determines whether layer can be move up or down.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <param name="up">if set to <c>true</c> [up].</param>
    /// <returns></returns>
    public static bool CanMoveLayer(BaseLayer layer, bool up)
    {
      // The layer must sit in a layer head and must have a first link. Its index is compared with
      // the bounds of that link's list. In a list of 3, index 0 can only move down, index 2 only
      // up, and index 1 either way.
      VModuleMainContainer mmc = GetMMC(layer);
      if (mmc == null)
      {
        return false;
      }

      if (up)
      {
        return layer.Links[0].Index > 0;
      }
      else
      {
        return layer.Links[0].Index < layer.Links[0].LinkList.Count - 1;
      }
    }



    /// <summary>
    /// Moves the layer one up or down.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <param name="up">if set to <c>true</c> [up].</param>
    /// <returns></returns>
    public static bool MoveLayer(BaseLayer layer, bool up)
    {
      if (!CanMoveLayer(layer, up))
      {
        return false;
      }

      VLink link = layer.Links[0];


      // Moving swaps with the direct neighbour in the same list. For example, moving index 1 up
      // exchanges it with index 0.
      link.LinkList.Swap(link.Index, link.Index + (up ? -1 : 1));

      OnStructureChanged(GetMMC(layer));

      return true;
    }



    /// <summary>
    /// Lifts a layer out of its parent layer and places it right after that parent in the parent's
    /// own list. For example, a child of a parent at index 1 ends up at index 2. When the source of
    /// the first link is not a BaseLayer, nothing changes and false is returned.
    /// </summary>
    public static bool MoveOut(BaseLayer layer)
    {
      VModuleMainContainer mmc = GetMMC(layer);
      if (mmc == null)
      {
        return false;
      }

      BaseLayer parentLayer = layer.Links[0].Source as BaseLayer;

      if (parentLayer != null)
      {
        // The old link is disposed first so that the layer is linked from only one place. The
        // parent's index is read afterwards, which is unaffected because the layer was in a
        // different list.
        layer.Links[0].Dispose();
        ILinkList lnk = parentLayer.Links[0].LinkList;
        lnk.LinkTo(layer, parentLayer.Links[0].Index + 1);
        OnStructureChanged(mmc);
        return true;
      }

      return false;
    }



    /// <summary>
    /// Determines whether [is contained layer] [the specified layer container].
    /// </summary>
    /// <param name="layerContainer">The layer container.</param>
    /// <param name="containedLayer">The contained layer.</param>
    /// <returns>
    /// 	<c>true</c> if [is contained layer] [the specified layer container]; otherwise, <c>false</c>.
    /// </returns>
    public static bool ContainsLayer(BaseLayer layerContainer, BaseLayer containedLayer)
    {
      // Only direct children in the first link list are compared, by reference. Grandchildren are
      // not searched, and the loop stops at the first match.
      bool found = layerContainer.HasSubLayers;
      if (found)
      {
        found = false;
        ILinkList ll = layerContainer.LinkLists[0];
        for (int i = ll.Count, j = 0; j < i && !found; j++)
        {
          found = (ll[j].Target == containedLayer);
        }
      }
      return found;
    }

    public static bool ContainsAnyLayer(BaseLayer layerContainer, IEnumerable<BaseLayer> containedLayers)
    {
      // A null container yields false. containedLayers is enumerated again for each child through
      // Enumerable.Contains, so the cost grows with the number of children times the number of
      // candidates.
      bool found = layerContainer != null && layerContainer.HasSubLayers;
      if (found)
      {
        found = false;
        ILinkList ll = layerContainer.LinkLists[0];
        for (int i = ll.Count, j = 0; j < i && !found; j++)
        {
          found = containedLayers.Contains(ll[j].Target);
        }
      }
      return found;
    }

    /// <summary>
    /// Lets outside code raise the structure notification. OnStructureChanged does nothing when the
    /// layer is not in a layer head.
    /// </summary>
    public static void NotifyStructureChanged(BaseLayer targetLayer)
    {
      OnStructureChanged(GetMMC(targetLayer));
    }

    /// <summary>
    /// Gets the MMC to which this layer belongs to.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <returns></returns>
    public static VModuleMainContainer GetMMC(BaseLayer layer)
    {
      // Only the direct Parent is examined. A layer parented anywhere other than a valid layer
      // head yields null, and most operations here then refuse to act.
      if (layer == null)
      {
        return null;
      }
      var mmc = layer.Parent as VModuleMainContainer;

      if (IsLayerHead(mmc))
      {
        return mmc;
      }
      return null;
    }



    /// <summary>
    /// Walks the whole tree and keeps the 3D layers whose Layout is not LayerLayoutOffscreen, in
    /// tree order.
    /// </summary>
    public static Layer3D[] GetOnScreen3DLayers(VModuleMainContainer mmc)
    {
      return
        Layers(mmc, true).Where(l => l is Layer3D && !(l.Layout is LayerLayoutOffscreen)).Cast<Layer3D>().ToArray();
    } 

    /// <summary>
    /// The container is found through the component's enclosing 3D layer. If there is none, it
    /// comes from the main container of the component's site when that site is a VModule. The
    /// enclosing layer itself is left out of the result, and null is returned when neither route
    /// finds a container.
    /// </summary>
    public static Layer3D[] GetOnScreen3DLayers(VLinkable local)
    {
      Layer3D localLayer = GetLayerForComponent(local) as Layer3D;
      VModuleMainContainer mmc = GetMMC(localLayer) ?? (local?.Site as VModule)?.MainContainer;

      if (mmc == null) return null;
      return GetOnScreen3DLayers(mmc).Where(l => l != localLayer).ToArray();    
    }




    /// <summary>
    /// Returns the corresponding layer for a component
    /// </summary>
    /// <param name="component"></param>
    /// <returns></returns>
    public static BaseLayer GetLayerForComponent(VComponent component)
    {
      if (component == null)
        return null;

      if (component is BaseLayer)
        return component as BaseLayer;
      else if (component.Parent is VComponent)
        return GetLayerForComponent(component.Parent as VComponent);
      else
        return null;
    }


    /// <summary>
    /// Yields nothing for a container that is not a layer head. Enumeration is lazy, so the tree is
    /// read only while the caller iterates.
    /// </summary>
    public static IEnumerable<BaseLayer> Layers(VModuleMainContainer mmc, bool deep = true)
    {
      if (IsLayerHead(mmc))
      {
        foreach (var l in Layers(mmc.Root as VLinkable, deep))
          yield return l;
      }
    }
    /// <summary>
    /// Pre-order depth-first walk in which each layer is yielded before its children. For a root
    /// list [A, B] where A has a child C, a deep walk gives A, C, B, and a shallow walk gives A, B.
    /// Only linkables with exactly one link list are walked. Link targets that are not layers are
    /// skipped, and so are their subtrees.
    /// </summary>
    public static IEnumerable<BaseLayer> Layers(VLinkable layer_or_root, bool deep = true)
    {
      if (layer_or_root != null && layer_or_root.LinkLists.Count == 1)
      {
        foreach (VLink link in layer_or_root.LinkLists[0])
        {
          BaseLayer l = link.Target as BaseLayer;
          if (l != null)
          {
            yield return l;
            if (deep)
            {
              foreach (var l2 in Layers(l, deep))
                yield return l2;
            }
          }
        }
      }
    }

    /// <summary>
    /// Unselects all layers.
    /// </summary>
    public static bool UnselectAll(BaseLayer layer, bool fireChangedEvent = true)
    {
      return UnselectAll(GetMMC(layer), fireChangedEvent);
    }
    /// <summary>
    /// The container is used only for the head check and the event. The clearing itself goes
    /// through the shared LayerEditor.
    /// </summary>
    public static bool UnselectAll(VModuleMainContainer mmc, bool fireChangedEvent = true)
    {
      if (!IsLayerHead(mmc))
        return false;

      LayerEditor.ClearSelection();

      if (fireChangedEvent)
        OnSelectionChanged(mmc);

      return true;
    }

    /// <summary>
    /// Selects the specified layer and handles multiselect.
    /// </summary>
    /// <param name="baseLayer">The base layer.</param>
    /// <param name="multi">if set to <c>true</c> [multi].</param>
    public static bool Select(BaseLayer baseLayer, bool multi)
    {
      // Multi mode toggles the layer's Selected state. Single mode clears the selection without an
      // event and then selects the layer, so each call raises exactly one selection event at the
      // end. Either way, a layer outside a layer head makes the call return false.
      var mmc = GetMMC(baseLayer);
      if (multi)
      {
        if (mmc == null)
          return false;
        baseLayer.Selected = !baseLayer.Selected;
      }
      else
      {
        if (!UnselectAll(baseLayer, false))
          return false;

        if (baseLayer != null)
          baseLayer.Selected = true;
      }

      OnSelectionChanged(mmc);

      return true;
    }

    /// <summary>
    /// Selects every layer in the list that holds the layer's first link, the layer itself
    /// included. With justTest set, it only reports whether this is possible and changes nothing.
    /// </summary>
    public static bool SelectSiblings(BaseLayer baseLayer, bool justTest = false)
    {
      var mmc = GetMMC(baseLayer);
      if (mmc == null)
        return false;

      if (baseLayer.Links.Count > 0)
      {
        if (justTest)
          return true;

        UnselectAll(baseLayer, false);
        foreach (VLink l in baseLayer.Links[0].LinkList)
        {
          var bl = l.Target as BaseLayer;
          if (bl != null)
            bl.Selected = true;
        }

        OnSelectionChanged(mmc);
        return true;
      }
      return false;
    }

    private static void OnSelectionChanged(VModuleMainContainer mmc)
    {
      if (mmc != null)
        mmc.OnLayerSelectionChanged();
    }
    private static void OnStructureChanged(VModuleMainContainer mmc)
    {
      if (mmc != null)
        mmc.OnLayerStructureChanged();
    }

    #region Drag and Drop


    /// <summary>
    /// Determines whether the specified layer can be drag and dropped.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <returns>
    /// 	<c>true</c> if it the specified layer can be drag and drop; otherwise, <c>false</c>.
    /// </returns>
    public static bool CanDrag(BaseLayer layer)
    {
      // Dragging is allowed for any layer that belongs to a valid layer head.
      return GetMMC(layer) != null;
    }

    /// <summary>
    /// Both layers must belong to the same layer head, must be different, and must each have
    /// exactly one incoming link. Each possible zone is then probed with VLinkManager, passing true
    /// as the fourth argument, where DoDrop passes false when it really moves. Every zone that
    /// succeeds is ORed into the result, for example Before | After | AsChild.
    /// </summary>
    public static LayerDropZone CanDrop(BaseLayer targetLayer, BaseLayer ddLayer, CopyFlags? copyFlags)
    {
      VModuleMainContainer mmc = GetMMC(targetLayer);
      VModuleMainContainer mmc2 = GetMMC(ddLayer);

      if (mmc == null || mmc != mmc2)
        return LayerDropZone.None;

      if (targetLayer == ddLayer) // Drag to same position... not drag!
      {
        return LayerDropZone.None;
      }

      if (ddLayer.Links.Count != 1 || targetLayer.Links.Count != 1)
      {
        return LayerDropZone.None;
      }

      LayerDropZone result = LayerDropZone.None;
      VAdvancedSelection foo = null;

      // The probe selection carries only WithSources, while DoDrop's actual move also adds
      // WithChildren.
      VAdvancedSelection sel = new VAdvancedSelection(SelectionType.WithSources, UInt32.MaxValue);
      sel.Add(ddLayer.Links[0]);

      // A non-null copyFlags probes copy operations. A null value probes moves, which is the mode
      // DoDrop asks for.
      if (copyFlags != null)
      {
        if (VLinkManager.Copy(sel, targetLayer.Links[0], VLinkOperation.Before, true, copyFlags.Value))
        {
          result |= LayerDropZone.Before;
        }
        if (VLinkManager.Copy(sel, targetLayer.Links[0], VLinkOperation.After, true, copyFlags.Value))
        {
          result |= LayerDropZone.After;
        }
        if (VLinkManager.Copy(sel, targetLayer.Links[0], VLinkOperation.AsChild, true, copyFlags.Value))
        {
          result |= LayerDropZone.AsChild;
        }
        // AsFirstChild is probed only when the target already has at least one child, as an
        // operation before the link of its first child. For a target with children [X, Y], that
        // means before X.
        if (targetLayer.LinkLists.Count > 0 && targetLayer.LinkLists[0].Count > 0 && VLinkManager.Copy(sel, targetLayer.LinkLists[0][0], VLinkOperation.Before, true, copyFlags.Value))
        {
          result |= LayerDropZone.AsFirstChild;
        }
      }
      else
      {
        if (VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.Before, true, out foo))
        {
          result |= LayerDropZone.Before;
        }
        if (VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.After, true, out foo))
        {
          result |= LayerDropZone.After;
        }
        if (VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.AsChild, true, out foo))
        {
          result |= LayerDropZone.AsChild;
        }
        if (targetLayer.LinkLists.Count > 0 && targetLayer.LinkLists[0].Count > 0 && VLinkManager.Move(sel, targetLayer.LinkLists[0][0], VLinkOperation.Before, true, out foo))
        {
          result |= LayerDropZone.AsFirstChild;
        }
      }

      return result;
    }
    /// <summary>
    /// Needs a non-empty selection whose direct links all point at layers. Only the first direct
    /// link decides the source container.
    /// </summary>
    public static LayerDropZone CanDrop(BaseLayer targetLayer, VAdvancedSelection selectedLayers, CopyFlags? copyFlags)
    {
      if (selectedLayers == null || selectedLayers.DirectLinksCount == 0)
      {
        return LayerDropZone.None;
      }

      if (!selectedLayers.DirectLinks.All(link => link.Target is BaseLayer))
      {
        return LayerDropZone.None;
      }

      VModuleMainContainer mmc = GetMMC(targetLayer);
      VModuleMainContainer mmc2 = GetMMC(selectedLayers.DirectLinks[0].Target as BaseLayer);

      // A null copyFlags also differs from CopyFlags.None, so moves get the same-container check
      // as well. Only an explicit CopyFlags.None skips it.
      if (copyFlags != CopyFlags.None)
      {
        if (mmc == null || mmc != mmc2)
          return LayerDropZone.None;
      }

      if (targetLayer.Links.Count != 1)
      {
        return LayerDropZone.None;
      }

      LayerDropZone result = LayerDropZone.None;
      VAdvancedSelection foo = null;

      if (copyFlags != null)
      {
        if (VLinkManager.Copy(selectedLayers, targetLayer.Links[0], VLinkOperation.Before, true, copyFlags.Value))
        {
          result |= LayerDropZone.Before;
        }
        if (VLinkManager.Copy(selectedLayers, targetLayer.Links[0], VLinkOperation.After, true, copyFlags.Value))
        {
          result |= LayerDropZone.After;
        }
        if (VLinkManager.Copy(selectedLayers, targetLayer.Links[0], VLinkOperation.AsChild, true, copyFlags.Value))
        {
          result |= LayerDropZone.AsChild;
        }
        if (targetLayer.LinkLists.Count > 0 && targetLayer.LinkLists[0].Count > 0 && VLinkManager.Copy(selectedLayers, targetLayer.LinkLists[0][0], VLinkOperation.Before, true, copyFlags.Value))
        {
          result |= LayerDropZone.AsFirstChild;
        }
      }
      else
      {
        if (VLinkManager.Move(selectedLayers, targetLayer.Links[0], VLinkOperation.Before, true, out foo))
        {
          result |= LayerDropZone.Before;
        }
        if (VLinkManager.Move(selectedLayers, targetLayer.Links[0], VLinkOperation.After, true, out foo))
        {
          result |= LayerDropZone.After;
        }
        if (VLinkManager.Move(selectedLayers, targetLayer.Links[0], VLinkOperation.AsChild, true, out foo))
        {
          result |= LayerDropZone.AsChild;
        }
        if (targetLayer.LinkLists.Count > 0 && targetLayer.LinkLists[0].Count > 0 && VLinkManager.Move(selectedLayers, targetLayer.LinkLists[0][0], VLinkOperation.Before, true, out foo))
        {
          result |= LayerDropZone.AsFirstChild;
        }
      }

      return result;
    }


    public static LayerDropZone CanDrop(BaseLayer targetLayer, Type layerType)
    {
      return CanDrop(GetMMC(targetLayer), targetLayer, layerType);
    }
    /// <summary>
    /// Probes where a new layer of a concrete BaseLayer type could be inserted. Alias types fail
    /// this check, which is why DoDrop resolves them to their original type first.
    /// </summary>
    public static LayerDropZone CanDrop(VModuleMainContainer mmc, BaseLayer targetLayer, Type layerType)
    {
      if (mmc == null)
        return LayerDropZone.None;

      if (layerType == null || !layerType.IsClass || layerType.IsAbstract || !typeof(BaseLayer).IsAssignableFrom(layerType))
        return LayerDropZone.None;

      VLinkable ddLayer = targetLayer; 
      LayerDropZone result = LayerDropZone.None;

      // Without a target, the drop goes to the container root. That is allowed only when the root
      // has a first link list that is still empty, so this case only fills an empty tree.
      if (ddLayer == null)
      {
        ddLayer = mmc.Root as VLinkable;
        if (ddLayer == null || ddLayer.LinkLists.Count == 0 || ddLayer.LinkLists[0].Count > 0)
          return LayerDropZone.None;
      }
      else
      {
        if (ddLayer.Links.Count != 1)
          return LayerDropZone.None;

        if (VLinkManager.Insert(layerType, "", ddLayer.Links[0], VLinkOperation.Before, true))
          result |= LayerDropZone.Before;

        if (VLinkManager.Insert(layerType, "", ddLayer.Links[0], VLinkOperation.After, true))
          result |= LayerDropZone.After;

        if (VLinkManager.Insert(layerType, "", ddLayer.Links[0], VLinkOperation.AsChild, true))
          result |= LayerDropZone.AsChild;
      }      

      // An empty child list of the target, or of the root, is probed as a direct list insertion
      // and reported as AsChild.
      if (ddLayer.LinkLists.Count > 0 && ddLayer.LinkLists[0].Count == 0 && VLinkManager.Insert(layerType, "", ddLayer.LinkLists[0], true))
        result |= LayerDropZone.AsChild;

      // When children exist, inserting before the first child is reported as AsFirstChild.
      if (ddLayer.LinkLists.Count > 0 && ddLayer.LinkLists[0].Count > 0 && VLinkManager.Insert(layerType, "", ddLayer.LinkLists[0][0], VLinkOperation.Before, true))
        result |= LayerDropZone.AsFirstChild;

      return result;
    }

    public static void DoDrop(BaseLayer targetLayer, BaseLayer ddLayer, LayerDropZone dz)
    {
      var mmc = GetMMC(targetLayer); 

      // The requested zones are masked with what a move allows right now. When several flags
      // survive, the first of Before, After, AsChild, AsFirstChild wins. For example, a request of
      // After | AsChild with only AsChild allowed moves the layer as a child.
      dz &= CanDrop(targetLayer, ddLayer, null);
      if (dz == LayerDropZone.None)
      {
        return;
      }

      VAdvancedSelection foo = null;

      // Unlike the probe, the real move also selects children.
      VAdvancedSelection sel = new VAdvancedSelection(SelectionType.WithChildren | SelectionType.WithSources, UInt32.MaxValue);
      sel.Add(ddLayer.Links[0]);

      if (dz.HasFlag(LayerDropZone.Before))
      {
        VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.Before,false,out foo);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.After))
      {
        VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.After,false,out foo);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.AsChild))
      {
        VLinkManager.Move(sel, targetLayer.Links[0], VLinkOperation.AsChild,false,out foo);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.AsFirstChild))
      {
        VLink l = targetLayer.LinkLists[0][0];        
        VLinkManager.Move(sel, l, VLinkOperation.Before,false,out foo);
        OnStructureChanged(mmc);
      }
    }

    /// <summary>
    /// Creates a layer of the given type, or of the original type behind an alias, and inserts it
    /// at the first allowed zone using the same order as the move overload. Returns null, without
    /// creating anything, when no requested zone is allowed.
    /// </summary>
    public static BaseLayer DoDrop(BaseLayer targetLayer, Type layerType, LayerDropZone dz)
    {
      var mmc = GetMMC(targetLayer);

      Type origType = layerType;
      IComponentAlias ca = null;
      // An alias is instantiated only to read its OriginalType for the drop check. The layer
      // itself is then built by the alias.
      if (typeof(IComponentAlias).IsAssignableFrom(layerType))
      {
        ca = (IComponentAlias)Activator.CreateInstance(layerType);
        origType = ca.OriginalType;
      }

      dz &= CanDrop(targetLayer, origType);
      if (dz == LayerDropZone.None)
        return null;

      // A plain type must offer a constructor taking the site and one further argument, which
      // receives null here.
      BaseLayer newLayer = (ca != null) ? (BaseLayer)ca.CreateInstance(mmc.Site, null) : (BaseLayer)Activator.CreateInstance(layerType, mmc.Site, null);

      // Registration and naming happen before the layer is linked. Registration sets mmc as
      // Parent, which lets CreateDefaultName work.
      mmc.Components.Add(newLayer);
      CreateDefaultName(newLayer);

      MetaDataItem md;
      if (MetaDataManager.TryGetMetaData(newLayer, out md))
      {
        var tln = md.Toolbox.WizardType;
        var baseTypeName = md.Toolbox.WizardBaseType;

        // The wizard runs only when its base type name contains the full name of IToolBoxWizard.
        // It is created by reflection, and its Invoke method receives the container and the new
        // layer. This happens before the layer is inserted into the tree.
        if (tln != null && baseTypeName?.Contains(typeof(Designer.Shared.IToolBoxWizard).FullName) == true)
        {
          try
          {
            var t = Type.GetType(tln);
            if (t != null)
            {
              var o = Activator.CreateInstance(t);
              if (o != null)
              {

                var m = t.GetMethod("Invoke");
                if (m != null)
                  m.Invoke(o, new object[] { null, mmc, newLayer, null, Guid.Empty });
              }
            }            
          }
          catch (Exception ex)
          {
            // A failing wizard is logged with a popup, but the layer is still inserted and
            // returned.
            VLog.Error(SR.Layer_Module, SR.E21012, ex, VPopup.Always);
          }
        }
      }
      
      if (dz.HasFlag(LayerDropZone.Before))
      {
        VLinkManager.Insert(newLayer, targetLayer.Links[0], VLinkOperation.Before);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.After))
      {
        VLinkManager.Insert(newLayer, targetLayer.Links[0], VLinkOperation.After);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.AsChild))
      {
        VLinkManager.Insert(newLayer, targetLayer.Links[0], VLinkOperation.AsChild);
        OnStructureChanged(mmc);
      }
      else if (dz.HasFlag(LayerDropZone.AsFirstChild))
      {
        VLink l = targetLayer.LinkLists[0][0];
        VLinkManager.Insert(newLayer, l, VLinkOperation.Before);
        OnStructureChanged(mmc);
      }

      return newLayer;
    }


    /// <summary>
    /// Only single-flag values map to an operation. A combined value such as Before | After falls
    /// to None.
    /// </summary>
    public static VLinkOperation ToLinkOperation(LayerDropZone layerDropZone)
    {
      switch (layerDropZone)
      {
        case LayerDropZone.Before: return VLinkOperation.Before;
        case LayerDropZone.After: return VLinkOperation.After;
        case LayerDropZone.AsChild: return VLinkOperation.AsChild;
        case LayerDropZone.AsFirstChild: return VLinkOperation.AsFirstChild;
        default: return VLinkOperation.None;
      }
    }

    #endregion





    /// <summary>
    /// Creates and initializes the layered lager to a scene without layers
    /// </summary>
    /// <param name="scene"></param>
    /// <returns></returns>
    public static bool MakeLayeredScene(VScene scene)
    {
      // Turns a scene that has no layers yet into a layered one, with a single 3D root layer
      // holding all previous content. Returns false when the scene or its container is null, or
      // when the container is already layered or invalid.
      try
      {
        if (scene != null)
        {
          var mmc = scene.MainContainer;

          if (mmc != null && !mmc.LayerStatus.HasFlag(LayerHeadStatus.Layered) && !mmc.LayerStatus.HasFlag(LayerHeadStatus.Invalid))
          {
            VLog.Info(SR.Layer_Module, SR.E21011 + scene.ToString(), VPopup.Never);

            Layer3D rootLayer = new Layer3D(mmc.Site, null);
            
            // !THIS! sets the Parent (register=true)
            AddLayerInternal(mmc, rootLayer, null, null);
            // The new root node gets the legacy 3D engine preset and the straight default light.
            // It also receives the old root's design tag when a global bridge exists.
            Layer3DRoot l3DRoot = rootLayer.RootNode;
            if (l3DRoot != null)
            {
              l3DRoot.EngineProperty.SelectPreset<PgLegacy3D>(null);
              l3DRoot.DefaultLight = Layer3DRoot.DefaultLights.Straight;

              if (Global.GLOBALBRIDGE != null)
                Global.GLOBALBRIDGE.CopyDesignTag(mmc.Root, l3DRoot);
            }                        
            
            // Reparent all Global Stuff to LayerRoot
            scene.BeginUpdate();
            // The three update scopes are opened in order and closed in reverse order in the
            // finally block, so they are balanced even if the conversion throws.
            rootLayer.Components.BeginUpdate();
            mmc.Components.BeginUpdate();
            try
            {
              // Each exposed property is saved as its underlying property plus its expose
              // attributes, and is then unexposed. The first ToArray snapshots the descriptors
              // before unexposing changes them, and the last one forces those side effects to run
              // now, before the root is replaced.
              var propInfos = mmc.Properties.Cast<PropertyDescriptor>().Where(
                pd => pd is VExposurePropertyDescriptor).Cast<VExposurePropertyDescriptor>().ToArray().Select(
                epd =>
                {
                  var foo = new Tuple<VProperty, ExposeAttributes>(epd.Next, epd.ExposeAttributes);
                  epd.Next.Unexpose(false);
                  return foo;
                }).
                ToArray();

              // Same save-and-unexpose step for exposed methods. The exposed wrapper is kept so
              // that its settings can be copied back later.
              var mi = mmc.Methods.Cast<VMethod>().Where(
                               m => m is VExposedMethod).Cast<VExposedMethod>().ToArray().Select(
                               em =>
                               {
                                 var foo = new Tuple<VMethod, VExposedMethod>(em.BaseMethod, em);
                                 em.BaseMethod.Unexpose(false);
                                 return foo;
                               }).
                               ToArray();
              // Same step for exposed events.
              var ei = mmc.Events.Cast<VEvent>().Where(
                              e => e is VExposedEvent).Cast<VExposedEvent>().ToArray().Select(
                              ee =>
                              {
                                var foo = new Tuple<VEvent, VExposedEvent>(ee.BaseEvent, ee);
                                ee.BaseEvent.Unexpose(false);
                                return foo;
                              }).
                              ToArray();

              // All other components
              var lst = mmc.Components.Cast<VComponent>();
              // The snapshot is needed because the loop removes from the collection it walks.
              // Every component except the new root layer and the old root moves into the root
              // layer.
              foreach (VComponent c in lst.ToArray())
              {
                if (c != rootLayer && c != mmc.Root)
                {
                  mmc.Components.Remove(c);
                  rootLayer.Components.Add(c);
                }
              }

              // And finally exchange containers
              {
                var oldRoot = mmc.Root;

                var newRoot = new LayerContainerRoot(mmc.Site);
                mmc.Components.Add(newRoot);

                {
                  // The old root's children become children of the root layer's node. The root
                  // layer itself, which AddLayerInternal linked into the old root, is linked under
                  // the new root instead.
                  var layerTarget = rootLayer.RootNode.LinkLists[0];
                    {
                      var ll = ((VLinkable)oldRoot).LinkLists[0];
                      {
                        foreach (VLink l in ll)
                        {
                          if (l.Target == rootLayer)
                            newRoot.LinkLists[0].LinkTo(rootLayer);
                          else
                            layerTarget.LinkTo(l.Target);
                        }
                        // Old links are disposed in a second pass, after relinking, so the list is
                        // not changed while it is being walked.
                        foreach (VLink l in ll) l.Dispose();

                        oldRoot.Dispose();

                        mmc._SetRoot(newRoot);

                        // Reassign Visibility
                        foreach (var pg in propInfos)
                        {
                          // Each property is exposed again in the new structure and gets back its
                          // saved attributes, before its proxy is exposed.
                          pg.Item1.Expose(null);
                          var vds = (VExposurePropertyDescriptor) pg.Item1.Exposing.PropertyDescriptor;
                          vds.ExposeAttributes = pg.Item2;
                          vds.Proxy.Expose(null);
                        }
                        foreach (var m in mi)
                        {
                          m.Item1.Expose(null);
                          // The new exposing method takes over the settings of the saved wrapper.
                          // Events are handled the same way below.
                          m.Item1.Exposing.CopyFrom(m.Item2);
                          m.Item1.Exposing.Expose(null);
                        }
                        foreach (var e in ei)
                        {
                          e.Item1.Expose(null);
                          e.Item1.Exposing.CopyFrom(e.Item2);
                          e.Item1.Exposing.Expose(null);
                        }                              
                      }
                    }
                }              
              }              
            }
            finally
            {
              mmc.Components.EndUpdate();
              rootLayer.Components.EndUpdate();
              scene.EndUpdate();
            }
            // The conversion leaves the scene without the NeedSave flag.
            scene.NeedSave = false;
            LogSceneIssues(scene);
            return true;
          }
        }
        return false;
      }
      finally
      {
        LogSceneIssues(scene);
      }

    }

    /// <summary>
    /// Reports components of the scene that have legacy metadata. In engine-client mode each one is
    /// logged separately. Otherwise they are counted by severity and logged once as a summary. For
    /// example, 1 warning and 3 errors give "1 &lt;warning&gt;, 3 &lt;errors&gt;" at Error level.
    /// </summary>
    private static void LogSceneIssues(VScene scene)
    {
      if (scene == null)
        return;

      int warns = 0, errors = 0, fatalErrors = 0;

      bool remoteMode = MachineManager.LocalInternal.Mode == Zalrafen.Remoting4.MachineMode.EngineClient;

      foreach (var comp in scene.GetLegacyComponents(scene.MainContainer, false))
      {        
        MetaDataItem.LegacyClass lc;
        if (MetaDataManager.TryGetLegacy(comp, out lc))
        {
          if (remoteMode)
          {
            // Masking with LegacySeverity.Fatal keeps only the bits that make up Fatal. Values
            // matching none of the three cases are ignored.
            switch (lc.Severity & LegacySeverity.Fatal)
            {
              case LegacySeverity.Warning:
                if (comp != null)
                  VLog.Warning(comp, lc.Message, VPopup.Never);
                else 
                  VLog.Warning(SR.Scene_Module, lc.Message, VPopup.Never);
                break;
              case LegacySeverity.Error:
              case LegacySeverity.Fatal:
                if (comp != null)
                  VLog.Error(comp, lc.Message, VPopup.Never);
                else
                  VLog.Error(SR.Scene_Module, SR.Scene_Issue_Fatal + lc.Message, VPopup.Never);
                break;
            }
          }
          else
          {
            switch (lc.Severity & LegacySeverity.Fatal)
            {
              case LegacySeverity.Warning: warns++; break;
              case LegacySeverity.Error: errors++; break;
              case LegacySeverity.Fatal: fatalErrors++; break;
            }
          }
        }
      }

      if (!remoteMode && warns + errors + fatalErrors > 0)
      {
        List<string> t = new List<string>();
        if (warns > 0)
          t.Add(string.Format("{0} {1}", warns, warns > 1 ? SR.General_Warnings_plural : SR.General_Warning));
        if (errors > 0)
          t.Add(string.Format("{0} {1}", errors, errors > 1 ? SR.General_Errors_plural : SR.General_Error));
        if (fatalErrors > 0)
          t.Add(string.Format("{0} {1}", fatalErrors, fatalErrors > 1 ? SR.General_FatalErrors_plural : SR.General_FatalError));

        // The summary is logged at Error level if there is any error or fatal error, and at
        // Warning level otherwise.
        VLog.Log(errors > 0 || fatalErrors > 0 ? VLevel.Error : VLevel.Warning, SR.Scene_Module, SR.Scene_Identified_Issues + String.Join(", ", t), Guid.Empty);      
      }
    }

    public static bool IsLegacyMode(IVComponent c, bool advanced = false)
    {
      BaseLayer l;
      return IsLegacyMode(c, out l, advanced);
    }
    /// <summary>
    /// Climbs the Parent chain to the first layer and returns its legacy flag; advanced picks
    /// IsLegacyModeAdvanced instead. Without an enclosing layer, the result is false and layer is
    /// null.
    /// </summary>
    public static bool IsLegacyMode(IVComponent c, out BaseLayer layer, bool advanced = false)
    {
      while (c != null)
      {
        var l = c as BaseLayer;
        if (l != null)
        {
          layer = l;
          return advanced ? l.IsLegacyModeAdvanced : l.IsLegacyMode;
        }
        c = c.Parent;
      }
      layer = null;
      return false;
    }
  }






}
