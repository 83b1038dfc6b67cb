using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.ImageProc.Substance;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.ImageProc
{
  [MetaData]
  [CustomVerbs("Zalrafen.Designer.Wizards.SubstanceMaterialCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
  public class SubstanceMaterial : 
    MaterialV6, IInternalTexture, IUriLoader, IUriUpdate, IManagedCategories, IRunlevel, IStringEnum, IPropertyGroupOptionOverride, IRenderPhaseNotification
    , ISubstanceNode
  {
    /// <summary>
    /// The counter is raised from 0 to 1 atomically and is left unchanged if it is already
    /// positive, so one pending after-validation call is queued at most.
    /// </summary>
    void ISubstanceNode.NeedAfterValidation()
    {
      System.Threading.Interlocked.CompareExchange(ref needAfterValidation, 1, 0);
    }


    /// <summary>
    /// Resource handle from the renderer's ResourceManager. It is null without a File or after a
    /// failed load, and it is passed back into GetResource as the previous instance on each H
    /// validation.
    /// </summary>
    VResSubstance resource;

    // This is a private member, that is not exported to the IDEs
    object mapping;

    #region Export the Material Type

    // Adapt InputGroups to include Material (B) and Meshes (H) updates
    // Export Material and Meshes call to trigger our update
    protected override BGroup InputGroups { get { return base.InputGroups | BGroup.B | BGroup.H; } }

    #endregion

    #region Properties
    /// <summary>
    /// The backing VUri is created in group H, the group on which PreValidateComponent2 reloads the
    /// archive, rebuilds dynamic properties and strips texture stages.
    /// </summary>
    [System.ComponentModel.DefaultValue(null)]
    [VBindable(VBindableSupport.None)]
    [VCategory("Substance")]
    [SortAttribute(1)]
    [DataPool(DataPoolEx.None, DataPoolExtensions = new[] { "sbsar" })]
    [System.ComponentModel.Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    public Uri File 
    { 
      get { return _File.Value; } 
      set { _File.SetValue(value); }
    }
    VUri _File;
    
    /// <summary>
    /// PreValidateComponent2 overwrites this with the name found at graphIndex in the current
    /// resource. A typed name therefore sticks only if it appears in the resource's graph list.
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [VCategory("Substance")]
    [StringEnum]
    [SortAttribute(2)]
    public string Graph
    {
      get { return _Graph.Value; }
      set { _Graph.SetValue(value); }
    }
    VString _Graph;

    /// <summary>
    /// Stored as an int in a VInt32 and passed to the resource as TexFlags; the constructor default
    /// is 21.
    /// </summary>
    [VBindable(VBindableSupport.None)]
    [VCategory("Substance")]
    [SortAttribute(3)]
    public TextureFlags Flags
    {
      get { return (TextureFlags)_Flags.Value; }
      set { _Flags.SetValue((int)(value)); }
    }
    VInt32 _Flags;
    #endregion

    /// <summary>
    /// Position in resource.Graphs that is requested from the resource manager. It survives file
    /// changes, so a new archive opens the graph at the same position, clamped to its graph count.
    /// </summary>
    int graphIndex;

    #region Init, Deserialize and Destroy

    // This initializes the connector class
    // This is used if the composition is just created in the IDE (and not deserialized)
    public SubstanceMaterial(VSite site, string name)
      : base(site, name)
    {
      // Initialize properties:
      _File = new VUri(BGroup.H, this);
      // Newly created components start on a built-in archive, so a resource is requested on the
      // first H validation.
      _File.Value = UriEx.FromAbsoluteUri(@"internal://Misc/Primitives.sbsar");


      // Empty and hidden until a resource reports its graphs.
      _Graph = new VString(BGroup.H, this, "") { Hidden = true };
      _Flags = new VInt32(BGroup.H, this, 21);
      graphIndex = 1;

      // The properties are refreshed before FixProperties selects the material preset.
      __RefreshProperties();

      // to fix the VPropertyGroups..

      FixProperties();
      // Registration lets IRunlevel.OnInit invalidate group B at the Resource runlevel.
      Runlevels.Register(this);

      // show the stall warning
      SubstanceTexture.ShowStallWarning(this);
    }

    /// <summary>
    /// The resource is detached and the output mapping released before the base dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      resource?.OnComponentDisposed(this);
      VResSubstance.DisposeMapping(this, ref mapping);
      base.Dispose(disposing);
    }


    /// <summary>
    /// The write order must match Deserialize: version, File, Graph, Flags, graphIndex, then a true
    /// flag before each dynamic property tag, and a final false as terminator.
    /// </summary>
    protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);

      // BUMP THIS VERSION WHEN YOU MAKE ANY CHANGES TO THIS FUNCTION
      serializer.WriteVersion((byte)2, Zalrafen6.V6_04, "Substance Material", false);

      serializer.Write(_File);
      serializer.Write(_Graph);
      serializer.Write(_Flags);
      serializer.Write(graphIndex);

      foreach(var dp in Properties.OfType<VDynamicPropertyDescriptor>())
      {
        serializer.Write(true);
        serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(dp));
      }
      serializer.Write(false);
    }

    protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      // graphIndex was added in version 2 of this record.
      byte Version = deserializer.ReadVersion(2);
      _File = deserializer.ReadObject<VUri>();
      _Graph = deserializer.ReadObject<VString>();
      _Flags = deserializer.ReadObject<VInt32>();

      // A version 1 stream has no index, so it starts at 0 and is later resolved from the Graph
      // name or clamped.
      graphIndex = Version >= 2 ? deserializer.ReadInt32() : 0;

      // The tags are read now but only turned into properties in OnDeserialization, handed over as
      // late data under the key "CM".
      var dynProps = new List<Object>();
      while(deserializer.ReadBoolean())
        dynProps.Add(deserializer.ReadObject());
      deserializer.AddLateData(this, "CM", dynProps);
    }

    protected override void OnDeserialization(object sender)
    {
      base.OnDeserialization(sender);

      List<Object> dynProps;
      // Each stored tag recreates one dynamic property, in the order in which they were written.
      if(((IDeserializer)sender).TryGetLateData(this, "CM", out dynProps))
        foreach(VDynamicPropertyDescriptor.SerialisationTag tag in dynProps)
          Properties.Add(tag.Create());

      // The material preset is applied again after loading, just as in the constructor.
      FixProperties();

      Runlevels.Register(this);

      // This marks the component as just loaded. The next ValidateComponent2 then skips
      // GenerateMaterialFromSubstance, which keeps the saved material, and UpdateDynamicProperties
      // receives false.
      deserialized = true;

      // Seeding these values makes the first validation after loading see no change, so dynamic
      // properties are not pruned and texture stages are not stripped.
      lastFile = File;
      lastGraph = Graph;

      // show the stall warning
      SubstanceTexture.ShowStallWarning(this);
    }

    bool deserialized = false;
    Uri lastFile;
    string lastGraph;

    /// <summary>
    /// Selects the PgMaterialDefinition preset on the material property and limits it to the
    /// standard tab.
    /// </summary>
    void FixProperties()
    {
      // setup VPropertyGroups with default values..
      MaterialProperty.SelectPreset<PgMaterialDefinition>(null).StandardTabOnly();
    }


    #endregion

    /// <summary>
    /// Returns the B and H bits of the request, plus Texture when outputs changed. It adds PG to
    /// the caller's groups on B or H.
    /// </summary>
    protected override BGroup PreValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, ref BGroup groups)
    {
      base.PreValidateComponent2(renderer, ref groups);

      BGroup cg = groups & (BGroup.B | BGroup.H);


      if(groups.HasFlag(BGroup.H))
      {

        // First need to update file, because parts of the Validation depend on it
        try
        {

          // stage 0 - if the selected graph name isn't available, load the new one with the same index
          for(int i = 0; i < resource?.Graphs?.Count; i++)
          {
            // The resource checked here is the one from the previous validation. With duplicate
            // names the last match wins; with no match graphIndex keeps its value, so the new
            // resource opens the same position.
            if(resource.Graphs[i] == Graph)
            {
              graphIndex = i;
            }
          }

          // The existing resource is passed back so the manager can reuse or replace it. A null
          // File yields a null resource.
          this.resource = (File != null)
            ? ((VResSubstance)renderer.ResourceManager.GetResource(this, resource, SubstanceRG.SINGLETON, new SubstancePS()
            {
              FileURI = File,
              GraphIndex = graphIndex,
              TexFlags = Flags,
              CoalesceChannels = true,
            }))
            : (VResSubstance)null;

          string graph = "";
          var graphs = resource?.Graphs;
          if(graphs != null)
          {
            // keep the graph index within the available graphs
            graphIndex = Math.Min(graphIndex, graphs.Count-1);
            graph = graphs[graphIndex];
          }

          // The resolved name is written back, and Graph is hidden when there is no name to show.
          _Graph.SetValue(graph);
          _Graph.Hidden = graph == "";          
        }
        catch(Exception ex)
        {
          // On a failed load the resource is disposed and cleared. The stages below still run with
          // a null resource.
          VLog.Error(this, "Failed to load substance archive " + File, ex, VPopup.DesignOnly);
          resource?.Dispose();
          resource = null;
        }

        // Stage 1 runs only when File differs from the last seen value. Resetting lastGraph to
        // null forces stage 2 to run as well.
        if(File != lastFile)
        {
          // stage 1 - Remove all dynamic properties that are not InputNodes
          if(File == null)
          {
            // ram, all removed
            foreach(var pd in Properties.OfType<VDynamicPropertyDescriptor>().ToList())
              Properties.Remove(pd);
          }
          else
          {
            // here we remove all dynamic properties only when they are not bound.
            foreach(var pd in Properties.OfType<VDynamicPropertyDescriptor>().Where(pd => !pd.IsOutput && !pd.Property.IsBound).ToList())
              Properties.Remove(pd);
          }

          // The current file is recorded so later H validations of the same file keep their
          // dynamic properties.
          lastFile = File;
          lastGraph = null;
        }

        // Stage 2 runs on a graph change or while there is no file.
        if(Graph != lastGraph || lastFile == null)
        {
          // stage 2 - Remove all internal textures from material
          bool removed = false;
          // Scanning restarts after every RemoveAt, so removals never skip an element through
          // shifted indices. The loop ends when a full pass removes nothing.
          do
          {
            removed = false;
            for(int i = 0; !removed && i < MaterialDefinition.M.Count; i++)
            {
              var m = MaterialDefinition.M.GetValueAt(i);
              if(m.Value is PgTextureStage t && t.Texture is PgInternalTexture)
              {
                MaterialDefinition.M.RemoveAt(i);
                removed = true;
              }
            }
          } while(removed);

          lastGraph = Graph;
        }

        // final stage - Hint to validate resource components whether we already know enough about the resource to complete validation
        resource?.UpdateDynamicProperties(this, !deserialized, true);
        // Arms NotifyAfterPhase so the resource gets OnAfterValidation after this validation
        // phase.
        needAfterValidation = 1;
        // The old mapping may belong to the previous resource, so it is released here. SetOutputs
        // rebuilds it below, because H also enters the next block.
        VResSubstance.DisposeMapping(this, ref mapping);

        Global.GLOBALBRIDGE?.RefreshPropertyEditor(this, false);
      }

      if(groups.HasFlag(BGroup.B) || groups.HasFlag(BGroup.H))
      {

        // Now let derives fill themselves with the actual data
        var mask = resource?.SetOutputs(this, renderer, ref mapping) ?? 0;
        if(mask != 0)
        {
          needAfterValidation = 1;
          cg |= BGroup.Texture;
          for(int n = 0; mask != 0; mask >>= 1, n++)
            if((mask & 1) == 1)
              this.TextureChanged?.Invoke(n);
        }

        // Export and Modification
        groups |= BGroup.PG;
      }

      return cg;
    }

    /// <summary>
    /// On H, material generation runs after the base validation has finished.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      groups = base.ValidateComponent2(renderer, device, groups);

      // setup the standard materials with the substance loaded material
      if(groups.HasFlag(BGroup.H))
      {
        // Generation needs a valid resource and is skipped right after loading.
        if(!this.deserialized && this.resource != null && this.resource.IsValid)
          GenerateMaterialFromSubstance();

      }

      // The flag is cleared on every pass, so the next H validation regenerates the material.
      this.deserialized = false;

      return groups;
    }

    #region IStringEnum

    /// <summary>
    /// Graph lists the resource's graph names, and other string-enum properties are answered by the
    /// resource. Without a resource both return an empty array.
    /// </summary>
    string[] IStringEnum.GetNames(string property)
    {
      if (property == "Graph")
      {
        return resource?.Graphs?.ToArray() ?? new string[0];
      }
      else
      {
        return resource?.GetEnumNames(property) ?? new string[0];
      }
    }

    #endregion

    #region IUriLoader

    /// <summary>
    /// Collects the texture URIs of the property groups when the material is a
    /// PgMaterialDefinition, followed by the archive itself.
    /// </summary>
    Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
    {
      List<Uri> uris = new List<Uri>();

      if(Material.Value is PgMaterialDefinition)
        GetResourceURIsFromPropertyGroups(uriManager, context, uris);

      if(File != null)
        uris.Add(File);

      return uris.ToArray();
    }

    /// <summary>
    /// Forces the resource to be recreated and invalidates H, so the archive is loaded again and
    /// the outputs are remapped.
    /// </summary>
    void IUriUpdate.Reload()
    {
      if(Material.Value is PgMaterialDefinition)
        ReloadPropertyGroupTextures();

      resource?.ForceRecreation();
      Invalidate(BGroup.H);
    }

    #endregion

    #region IManagedCategories

    bool IManagedCategories.CanSort { get { return true; } }

    /// <summary>
    /// Category order: Substance, Inputs, then the resource's own groups when it is valid, then
    /// Material and State.
    /// </summary>
    string[] IManagedCategories.GetSortedCats()
    {
      var cats = new List<string>
      {
        "Substance",
        "Inputs"
      };

      if(resource != null && resource.IsValid)
        cats.AddRange(resource.Groups);

      cats.Add("Material");
      cats.Add("State");
      return cats.ToArray();
    }

    string[] IManagedCategories.GetDefaultCollapsed()
    {
      return null;
    }

    #endregion

    #region IInternalTexture

    /// <summary>
    /// Texture counts and lookups go through the resource, using the mapping built by SetOutputs.
    /// Without a resource they return 0, null or an empty list.
    /// </summary>
    int IInternalTexture.TextureCount
    {
      get { return resource?.TextureCount ?? 0; }
    }

    VTexture IInternalTexture.GetTexture(int index)
    {
      return resource?.GetTexture(mapping, index);
    }

    Image IInternalTexture.GetIcon(VRenderer renderer, int index)
    {
      return resource?.GetIcon(mapping, renderer, index);
    }

    void IInternalTexture.InvalidateResource(int index)
    {
      resource?.InvalidateTexture(mapping, index);
    }

    IList<string> IInternalTexture.GetTextureNames()
    {
      return resource?.GetTextureNames(mapping) ?? new string[0];
    }

    /// <summary>
    /// Raised by PreValidateComponent2 with the index of each output texture whose mask bit is set.
    /// </summary>
    public event Action<int> TextureChanged;

    #endregion

    #region IRunlevel

    /// <summary>
    /// Only the Resource runlevel is handled. Entering it invalidates B so the outputs are pushed
    /// again, and exit returns false.
    /// </summary>
    Runlevel IRunlevel.Filter
    {
      get { return Runlevel.Resource; }
    }

    RunlevelPriority IRunlevel.Priority
    {
      get { return RunlevelPriority.Normal; }
    }

    void IRunlevel.OnInit(Runlevel level)
    {
      Invalidate(BGroup.B);
    }

    bool IRunlevel.OnExit(Runlevel level)
    {
      return false;
    }

    #endregion

    #region IPropertyGroupOptionOverride
    /// <summary>
    /// Limits the Material property to the PgMaterialDefinition option; other properties get no
    /// override.
    /// </summary>
    PropertyGroupOptionAttribute IPropertyGroupOptionOverride.GetPropertyGroupOptionAttribute(VPropertyDescriptor vpd)
    {
      // Set available options for shader parameter
      if(vpd.Name == "Material")
        return new PropertyGroupOptionAttribute(new[] { typeof(PgMaterialDefinition) });
      return null;
    }

    #endregion

    /// <summary>
    /// Material extraction is reported as unsupported for this component.
    /// </summary>
    internal override MemberExtractionType CanExtractMaterial
    {
      get { return MemberExtractionType.None; }
    }

    /// <summary>
    /// Maps the resource's semantics onto material elements. Each semantic carries a texture index
    /// and a channel mask, where 1, 2, 4 and 8 select the R, G, B and A functions and 7 means RGB.
    /// The flags collected along the way decide the lighting model at the end.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    void GenerateMaterialFromSubstance()
    {
      var p = MaterialProperty.SelectPreset<PgMaterialDefinition>(null);
      var mat = p.M.Value;

      List<(string Name, int TextureIndex, int TargetMask)> semantics = resource.GetSemantics().ToList();
      bool colorSet = false;
      bool lightingSet = false;
      bool roughSet = false;
      bool metallicSet = false;
      bool specularSet = false;

      bool IsSingleChannel(int mask)
      {
        // Exactly one channel bit must be set; for example, 3 (red and green) is rejected.
        return mask == 1 || mask == 2 || mask == 4 || mask == 8;
      }

      bool HasSemantic(string name, out (int TextureIndex, int TargetMask) slot)
      {
        // The first case-insensitive name match wins. With no match the default tuple has a null
        // name, so the method returns false.
        var s = semantics.FirstOrDefault(x => string.Compare(x.Name, name, StringComparison.InvariantCultureIgnoreCase) == 0);
        slot = (s.TextureIndex, s.TargetMask);
        return !string.IsNullOrEmpty(s.Name);
      }

      T GetOrAdd<T>(Predicate<T> predicate, Action<T> created) where T : PgMaterialElement
      {
        // An existing element that matches the predicate is reused; otherwise a new one is added
        // and the callback runs only for that new element.
        var element = mat.Get<T>(predicate);
        if(element == null)
        {
          element = mat.Add<T>(null);
          created?.Invoke(element);
        }
        return element;
      }

      void SetComponent((int TextureIndex, int TargetMask) slot, ComponentFunction func, bool withTarget)
      {
        // With withTarget, an existing component is reused only if the selected channel already
        // feeds the same target. This lets one texture get separate stages per target.
        Predicate<PgTextureComp> matchTarget = _ => true;
        if(withTarget)
        {
          switch(slot.TargetMask)
          {
            case 1:
              matchTarget = tcs => tcs.FuncR.Target == func.Target;
              break;
            case 2:
              matchTarget = tcs => tcs.FuncG.Target == func.Target;
              break;
            case 4:
              matchTarget = tcs => tcs.FuncB.Target == func.Target;
              break;
            case 8:
              matchTarget = tcs => tcs.FuncA.Target == func.Target;
              break;
          }
        }

        var comp = GetOrAdd<PgTextureComp>(
          t => t.Texture is PgInternalTexture it && it.TextureIndex == slot.TextureIndex && matchTarget(t),
          tc => tc.FuncR = ComponentFunction.Off);
        comp.IsEnabled = true;
        // Points the component's internal texture at the semantic's output index.
        comp._Texture.SelectPreset<PgInternalTexture>(null).TextureIndex = slot.TextureIndex;

        switch(slot.TargetMask)
        {
          case 1:
            comp.FuncR = func;
            break;
          case 2:
            comp.FuncG = func;
            break;
          case 4:
            comp.FuncB = func;
            break;
          case 8:
            comp.FuncA = func;
            break;
        }
      }

      bool TrySetComponent(string sem, ComponentFunction func)
      {
        // Only single-channel semantics are accepted here; RGB outputs go through TrySetColor.
        if(HasSemantic(sem, out var slot) && IsSingleChannel(slot.TargetMask))
        {
          SetComponent(slot, func, false);
          return true;
        }
        return false;
      }

      void SetColorTexture((int TextureIndex, int TargetMask) slot, ComponentFunction func, bool withTarget)
      {
        // With withTarget, an existing color stage is reused only if its color function has the
        // same target.
        var tex = GetOrAdd<PgTexture>(
          t => t.Texture is PgInternalTexture it && it.TextureIndex == slot.TextureIndex && (!withTarget || t.Color.Target == func.Target),
          null);
        tex.IsEnabled = true;
        tex._Texture.SelectPreset<PgInternalTexture>(null).TextureIndex = slot.TextureIndex;
        tex.Color = func;
        // Recording the color stops the fallback below from adding more color stages.
        colorSet = true;
      }

      bool TrySetColor(string sem, ComponentFunction func)
      {
        // Falls back to the name plus "Color"; for example, "emissive" is also looked up as
        // "emissiveColor".
        bool found = HasSemantic(sem, out var slot);
        if(!found)
          found = HasSemantic(sem + "Color", out slot);

        if(found)
        {
          // A mask covering RGB (7 or 15) becomes a color texture, and a single channel becomes a
          // component. Any other mask, such as 3, sets nothing.
          if((slot.TargetMask & 7) == 7)
          {
            SetColorTexture(slot, func, false);
            return true;
          }
          if(IsSingleChannel(slot.TargetMask))
          {
            SetComponent(slot, func, false);
            return true;
          }
        }
        return false;
      }

      // A normal map is added only for an exact RGB mask of 7.
      if(HasSemantic("normal", out var normal) && normal.TargetMask == 7)
      {
        // pure xyz normalmap
        var normalMap = GetOrAdd<PgNormalMap>(t => t.Texture is PgInternalTexture, null);
        normalMap.IsEnabled = true;
        normalMap._Texture.SelectPreset<PgInternalTexture>(null).TextureIndex = normal.TextureIndex;
        lightingSet = true;
      }

      // Opacity replaces alpha, and ambient occlusion multiplies ambient and diffuse.
      TrySetComponent("opacity", new ComponentFunction { Target = TexTarget.Alpha, Mask = TexMask.Default, Operation = TexOperation.Replace });
      TrySetComponent("ambientOcclusion", new ComponentFunction { Target = TexTarget.AmbientDiffuse, Mask = TexMask.Default, Operation = TexOperation.Multiply });

      // Roughness is preferred. Glossiness fills the same target, with the Invert preparation
      // applied.
      if(TrySetComponent("roughness", new ComponentFunction { Target = TexTarget.Roughness, Mask = TexMask.Default, Operation = TexOperation.Replace }))
      {
        lightingSet = roughSet = true;
      }
      else if(TrySetComponent("glossiness", new ComponentFunction { Target = TexTarget.Roughness, Mask = TexMask.Default, Operation = TexOperation.Replace, Preparation = TexPreparation.Invert }))
      {
        lightingSet = roughSet = true;
      }

      // The metallic path needs both baseColor and a single-channel metallic semantic. If either
      // is missing, the diffuse and specular path below is used.
      if(HasSemantic("baseColor", out var baseColor)
        && TrySetComponent("metallic", new ComponentFunction { Target = TexTarget.Metallic, Mask = TexMask.Default, Operation = TexOperation.Replace }))
      {
        colorSet = true;
        metallicSet = true;
        lightingSet = true;

        // Base color feeds two targets: diffuse, prepared with OneMinusMetallic, and specular.
        // withTarget keeps them in separate stages.
        var diffuseFunc = new ComponentFunction { Target = TexTarget.Diffuse, Mask = TexMask.Rgb, Operation = TexOperation.Replace, Preparation = TexPreparation.OneMinusMetallic };
        var specularFunc = new ComponentFunction { Target = TexTarget.Specular, Mask = TexMask.Rgb, Operation = TexOperation.Replace };

        if(IsSingleChannel(baseColor.TargetMask))
        {
          SetComponent(baseColor, diffuseFunc, true);
          SetComponent(baseColor, specularFunc, true);
        }
        else
        {
          SetColorTexture(baseColor, diffuseFunc, true);
          SetColorTexture(baseColor, specularFunc, true);
        }
      }
      else
      {
        // Diffuse is tried first; "base" is the fallback name and only sets ambient and diffuse
        // without marking lighting.
        if(TrySetColor("diffuse", new ComponentFunction { Target = TexTarget.Diffuse, Mask = TexMask.Default, Operation = TexOperation.Multiply }))
        {
          lightingSet = true;
        }
        else
        {
          // substance designer version for base color
          TrySetColor("base", new ComponentFunction { Target = TexTarget.AmbientDiffuse, Mask = TexMask.Default, Operation = TexOperation.Multiply });
        }

        // A specular color wins over a single-channel specularLevel.
        if(TrySetColor("specular", new ComponentFunction { Target = TexTarget.Specular, Mask = TexMask.Default, Operation = TexOperation.Multiply })
          || TrySetComponent("specularLevel", new ComponentFunction { Target = TexTarget.Specular, Mask = TexMask.Default, Operation = TexOperation.Multiply }))
        {
          lightingSet = true;
          specularSet = true;
        }
      }

      TrySetColor("emissive", new ComponentFunction { Target = TexTarget.Emissive, Mask = TexMask.Default, Operation = TexOperation.Add });

      // If no color was mapped, every RGB semantic except normal and displacement is multiplied
      // into ambient and diffuse.
      if(colorSet == false)
      {
        // fallback, just use whatever we get
        foreach(var s in semantics)
        {
          if((s.TargetMask & 7) == 7
            && string.Compare(s.Name, "normal", true) != 0
            && string.Compare(s.Name, "displacement", true) != 0
            )
          {
            TrySetColor(s.Name, new ComponentFunction { Target = TexTarget.AmbientDiffuse, Mask = TexMask.Default, Operation = TexOperation.Multiply });
          }
        }
      }


      // Height needs the red bit. A newly added displacement map starts disabled with amount 0.1
      // and bias 0.5; an existing one keeps its settings and only gets its texture index.
      if(HasSemantic("height", out var height)
        && (height.TargetMask & 1) == 1
        )
      {
        var dmap = GetOrAdd<PgDisplacementMap>(
          t => t.Texture is PgInternalTexture,
          dm =>
          {
            dm.Amount = 0.1f;
            dm.Bias = 0.5f;
            dm.IsEnabled = false;
          });
        dmap._Texture.SelectPreset<PgInternalTexture>(null).TextureIndex = height.TextureIndex;
      }

      // enable phong lighting if we're using any of the old model maps
      if(lightingSet)
      {
        // Phong is chosen when any lighting map was set. BlackDiffuse follows the metallic path,
        // and specular is white only when a specular map exists.
        var ph = p.LightingModel.SelectPreset<PgLightingPhong>(null);

        if(metallicSet)
        {
          ph.Options |= PgLightingGouraud.OptionsEnum.BlackDiffuse;
        }
        else
        {
          ph.Options &= ~PgLightingGouraud.OptionsEnum.BlackDiffuse;
        }

        if(specularSet)
        {
          ph.Specular = System.Drawing.Color.White;
        }
        else
        {
          // The constant is converted from linear to sRGB, and the packed color gets a fully
          // opaque alpha.
          var spec = new Vector3(0.04f, 0.04f, 0.04f).LinearToSRGB();
          ph.Specular = Color.FromArgb(((int)spec.GetColor()) | unchecked((int)0xff000000));
        }

        if(roughSet)
          ph.SpecularPowerFromRoughness = true;
      }
      else
      {
        // Without lighting maps the material is left unlit.
        p.LightingModel.SelectPreset<PgLightingNoLight>(null);
      }


      // final cleanup, texture mappings below new texture stage need to inherit from above)
      bool belowNew = false;
      // After the first enabled internal stage, later internal stages in the same run inherit
      // mapping and sampler from above. Any other element ends the run. Example: internal
      // (enabled), internal, other, internal gives UV0 and clamp, from above, (no change), UV0 and
      // clamp.
      for(int n = 0; n < mat.Count; n++)
      {
        var m = mat.GetValueAt(n);
        if(m.Value is PgTextureStage t)
        {
          if(t.Texture is PgInternalTexture)
          {
            if(belowNew)
            {
              t.MappingProperty.SelectPreset<PgMappingFromAbove>(null);
              t.SamplerProperty.SelectPreset<PgTextureSamplerFromAbove>(null);
            }
            else 
            {
              t.MappingProperty.SelectPreset<PgMapping2D>(PgMapping2D.PRESET_Uv0);
              t.SamplerProperty.SelectPreset<PgTextureSamplerSimple>(PgTextureSamplerSimple.PRESET_CLAMP);
              if(t.IsEnabled)
                belowNew = true;
            }
          }
          else
          {
            belowNew = false;
          }
        }
        else
        {
          belowNew = false;
        }
      }
    }


    void Zalrafen.Kernel.CModel.IRenderPhaseNotification.NotifyBeforePhase(RenderPhase phase, int index)
    {
    }

    /// <summary>
    /// Only the Validation phase uses the counter, and each call consumes one pending
    /// OnAfterValidation.
    /// </summary>
    void Zalrafen.Kernel.CModel.IRenderPhaseNotification.NotifyAfterPhase(RenderPhase phase, int index)
    {
      if (needAfterValidation > 0)
      {
        if(phase == RenderPhase.Validation)
        {
          resource?.OnAfterValidation(this);
          needAfterValidation--;
        } 
      }
    }

    /// <summary>
    /// Set to 1 by PreValidateComponent2 and by NeedAfterValidation, and decremented by
    /// NotifyAfterPhase.
    /// </summary>
    int needAfterValidation = 0;

  }
}
