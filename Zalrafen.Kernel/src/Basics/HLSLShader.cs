/*
 * Exposes an HLSL effect as an editable, linkable render component. Assigning new source
 * invalidates group A, and validation then compiles it through the resource manager and RG. Each
 * effect parameter is sorted into a fixed engine binding (first by its SasBindAddress annotation,
 * then by its semantic) or into a generated editor property. Those properties are merged with the
 * existing ones, a valid technique is chosen and one output link list is kept per pass. At render
 * time the nested ABS node begins the effect and, for each eye and pass, uploads bound matrices,
 * lights, material, texture data and property values in ApplyShader, then renders the node linked
 * to that pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Design;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Effect11Wrapper;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Basics
{
	/// <summary>
	/// The link lists are the per-pass outputs: one is created in the constructor and UpdateOutputs
	/// resizes them to the largest pass count of any technique in the compiled effect.
	/// </summary>
	[MetaData,
        CustomVerbs("Zalrafen.Designer.Wizards.ShaderCV, Zalrafen.Designer", typeof(Zalrafen.Kernel.CModel.ICustomVerbs)),
    ]
    public class HLSLShader
		: VLinkable, IManagedCategories, IStringEnum, ISingleLinkable, IDoNotOptimize
	{
        /// <summary>
        /// Raw effect text. Only Deserialize writes it directly, and that skips the setter's
        /// invalidation and NeedSave flag.
        /// </summary>
        private string shaderSource;

        /// <summary>
        /// A different string invalidates group A, so the next ValidateComponent2 recompiles and
        /// rebuilds the parameter model. Assigning an equal string does nothing, so it neither
        /// recompiles nor marks the site for saving.
        /// </summary>
        public string ShaderSource
        {
            get { return shaderSource; }
            set
            {
                if (value != shaderSource)
                {
                    shaderSource = value;
					Invalidate(BGroup.A);

					if (Site != null) 
						Site.NeedSave = true;
                }
            }
        }

        public System.Drawing.Point ShaderSourceCursorPosition { get; set; }

        /// <summary>
        /// Vertex layout chosen by ScanForVertexType from the source text and passed to
        /// Effect.Apply on every ApplyShader call. It keeps its default until the first successful
        /// compile.
        /// </summary>
        private VertexFormat requiredVertexFormat;
        /// <summary>
        /// Compiled effect plus technique names, or null when resource generation threw.
        /// ABS.Validate2 writes the resource it fetched back here, so the component and its nodes
        /// share one instance.
        /// </summary>
        private VResShader shaderRes = null;




		#region Parameter Params

		// Stores the corresponding effect handle for shader parameters with defined semantic or
		// binding semantic, respectively.
        public EffectHandle wvpParameter = null;
        public EffectHandle wvpInverseParameter = null;
        public EffectHandle wvParameter = null;
        public EffectHandle wvInverseParameter = null;
        public EffectHandle vpParameter = null;
        public EffectHandle vpInverseParameter = null;
        public EffectHandle worldParameter = null;
        public EffectHandle worldInverseParameter = null;
        public EffectHandle viewParameter = null;
        public EffectHandle viewInverseParameter = null;
        public EffectHandle projectionParameter = null;
        public EffectHandle projectionInverseParameter = null;
		/// <summary>
		/// Handles bound through Zalrafen.* SasBindAddress strings in AnalyzeParameterBySasBinding.
		/// ApplyShader fills each one from the engine's current light, material, render target,
		/// texture or viewport state.
		/// </summary>
		public EffectHandle zalrafenLightsAmbient = null;
		public EffectHandle zalrafenLightsDiffuse = null;
		public EffectHandle zalrafenLightsSpecular = null;
		public EffectHandle zalrafenLightsDirection = null;
		public EffectHandle zalrafenLightsPosition = null;
		public EffectHandle zalrafenMaterialAlpha = null;
		public EffectHandle zalrafenMaterialAmbient = null;
		public EffectHandle zalrafenMaterialColor = null;
		public EffectHandle zalrafenMaterialDiffuse = null;
		public EffectHandle zalrafenMaterialBase = null;
		public EffectHandle zalrafenMaterialEmissive = null;
		public EffectHandle zalrafenMaterialSpecular = null;
        public EffectHandle zalrafenMaterialSharpness = null;
		public EffectHandle solbeDorenderTargetSize = null;
		public EffectHandle zalrafenTextureMapping = null;
		public EffectHandle zalrafenTextureActive = null;
		public EffectHandle zalrafenViewportSize = null;

		/// <summary>
		/// Stores the corresponding effect handle for shader parameters with a Sas.Light.
		/// </summary>
		public EffectHandle[] lightDirection = new EffectHandle[8];

		/// <summary>
		/// Struct-array and count bindings. A count handle receives how many matching lights were
		/// written, which can be fewer than the array length.
		/// </summary>
		public EffectHandle zalrafenDirectionalLight = null;
		public EffectHandle zalrafenNumDirectionalLights = null;
		public EffectHandle zalrafenPointLight = null;
		public EffectHandle zalrafenNumPointLights = null;
		public EffectHandle zalrafenSpotLight = null;
		public EffectHandle zalrafenNumSpotLights = null;
		public EffectHandle zalrafenLight = null;
		public EffectHandle zalrafenNumLights = null;

		/// <summary>
		/// Lengths of the struct arrays that ApplyShader uploads. Each is the effect's element
		/// count capped at 8 when the layout check accepts the array, and 0 otherwise; with a cap
		/// of 0 the array is empty and a bound count receives 0.
		/// </summary>
		public int zalrafenDirectionalLightMax = 0;
		public int zalrafenPointLightMax = 0;
		public int zalrafenSpotLightMax = 0;
		public int zalrafenLightMax = 0;


		/// <summary>
		/// Per-texture array bindings, each accepted only after the element-size check in
		/// AnalyzeParameterBySasBinding, plus a count of occupied texture slots.
		/// </summary>
		public EffectHandle zalrafenTexturesSize = null;
		public EffectHandle zalrafenTexturesMapping = null;
		public EffectHandle zalrafenTexturesInfo = null;
		public EffectHandle zalrafenNumTextures = null;

		/// <summary>
		/// Upload lengths for the texture arrays, capped at 10 slots.
		/// </summary>
		public int zalrafenTexturesSizeMax = 0;
		public int zalrafenTexturesMappingMax = 0;
		public int zalrafenTexturesInfoMax = 0;

        #endregion Parameter Params
        #region Properties

        protected override BGroup InputGroups
		{
			get
			{
				// Parameters always count as property so they are not regarded as invariant
				return BGroup.A | BGroup.B | BGroup.C | BGroup.D;
			}
		}
		
		/// <summary>
		/// Group C value. A change reaches the C branch of ValidateComponent2, which revalidates
		/// the name and relabels the outputs.
		/// </summary>
		protected VString _Technique;

		[VCategory("Technique"), StringEnum]
		public string Technique
		{
			get { return _Technique.Value; }
			set 
			{ 
				// SetValue reports whether the value actually changed. Only then is validation
				// cleared, and Setup draws nothing until ValidateTechnique or UpdateCustomModel
				// confirms the name exists in the compiled effect.
				bool technqiueChanged = _Technique.SetValue(value);
				if (technqiueChanged)
				{
					isTechniqueValidated = false;
				}
			}
		}

		/// <summary>
		/// Gate read by ABS.Setup: while false, nothing is drawn. ValidateTechnique and
		/// UpdateCustomModel set it; a change of Technique clears it.
		/// </summary>
		private bool isTechniqueValidated;

		/// <summary>
		/// Group D value. A change reaches the D branch of ValidateComponent2, which invalidates
		/// the render setup of the abstraction nodes.
		/// </summary>
		protected VBoolean _ScreenAligned;

		[VCategory("RenderMode"), Sort(1, 0)]
		[Browsable(false)]
		[DefaultValue(true)]
		public bool ScreenAligned
		{
			get { return _ScreenAligned.Value; }
			set { _ScreenAligned.SetValue(value); }
		}

		/// <summary>
		/// Category order before the first rebuild. UpdateSortedCategories replaces it with the
		/// full sorted list followed by State.
		/// </summary>
		private string[] sortedCategories = new string[] { "Technique", "RenderMode" };

		#endregion Properties
		#region Model

        /// <summary>
        /// The technique and ScreenAligned values are created before the default source from
        /// SR.Shader_Default_fx is assigned. The first output list, Pass 0, is created inside
        /// Begin/EndUpdateLinks, and the finally keeps that update bracket balanced even if
        /// creation throws.
        /// </summary>
        public HLSLShader(VSite site, string name)
			: base(site, name)
		{
			_Technique = new VString(BGroup.C, this, "");
			_Technique.Favored = true;

			_ScreenAligned = new VBoolean(BGroup.D, this, false);
			_ScreenAligned.Favored = true;

            ShaderSource = SR.Shader_Default_fx;

			Site.BeginUpdateLinks();
			try
			{
				LinkLists.CreateLinkList("Pass 0", -1);
				Site.LinksModified();
			}
			finally
			{
				Site.EndUpdateLinks();
			}
		}

    	/// <summary>
    	/// Holds the property tags read by Deserialize until OnDeserialization turns them into
    	/// descriptors, after which it is emptied.
    	/// </summary>
    	private ArrayList _deser;

		/// <summary>
		/// Writes version 3, the source, then each dynamic property as a true marker followed by
		/// its tag, a closing false, and finally the technique and ScreenAligned values.
		/// Deserialize reads exactly this sequence, so the two must change together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion((byte)3);

			//
			// New Version
			//
            serializer.Write(shaderSource);
			foreach (PropertyDescriptor p in Properties)
			{
				VDynamicPropertyDescriptor vp = p as VDynamicPropertyDescriptor;
				if (vp != null)
				{
					serializer.Write(true);
					serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vp));
				}
			}
			// Terminator for the marker loop in Deserialize. With no dynamic properties the stream
			// holds only this false between the source and the technique.
			serializer.Write(false);

			serializer.Write(_Technique);
			serializer.Write(_ScreenAligned);
		}

		/// <summary>
		/// Mirrors Serialize step for step. Tags are only buffered here; they reach Properties in
		/// OnDeserialization.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion((byte)3);

            shaderSource = deserializer.ReadString();

			_deser = new ArrayList();
			bool more = false;
			// Reads marker/object pairs until a false marker. For example, true, tag, true, tag,
			// false yields two buffered tags.
			do
			{
				more = deserializer.ReadBoolean();
				if (more)
					_deser.Add(deserializer.ReadObject());
			} while (more);

			_Technique = (VString)deserializer.ReadObject();
			_ScreenAligned = (VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// Adds a descriptor created from each buffered tag. It then resets the light-direction
		/// array, parameter lookup and category list to the same values their field initializers
		/// give; the lookup stays empty until the next group-A validation rebuilds it.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);

			foreach (VDynamicPropertyDescriptor.SerialisationTag st in _deser)
			{
				Properties.Add(st.Create());
			}
			_deser.Clear();
			lightDirection = new EffectHandle[8];
            parameterLookup = new Dictionary<EffectHandle, List<VDynamicPropertyDescriptor>>();
			sortedCategories = new string[] {"Technique", "RenderMode"};
        }


        #endregion Model
        #region Validate


        /// <summary>
        /// Asks the resource manager for the resource described by the current ps field and hands
        /// over the old resource for reuse, so ps must be assigned first, as ValidateComponent2
        /// does. Any exception is logged without a popup and yields null, which every later use
        /// treats as no effect.
        /// </summary>
        protected VResShader GetShader(VRenderer renderer, VDevice device, VResShader oldShader)
        {
            VResShader res = null;
            try
            {
                res = (VResShader)renderer.ResourceManager.GetResource(this, oldShader, RG.SINGLETON, ps, device);
            }
            catch (Exception e)
            {
                VLog.Error(this, "Error in resource generation", e, VPopup.Never);
            }
            return res;
        }

        /// <summary>
        /// Resource key from the last group-A validation. GetShader always reads this field,
        /// including when it is called from ABS.Validate2.
        /// </summary>
        private ParameterSet ps;

        /// <summary>
        /// Resource key that carries only the shader text, so the generator compiles whatever
        /// source was current when ValidateComponent2 last built it.
        /// </summary>
        public struct ParameterSet : IResourcePSName
        {
            public string shaderSource;

            public ParameterSet(string shaderSource)
            {
                this.shaderSource = shaderSource;
            }

            public override string ToString()
            {
                return string.Format("PS Shader: {0}", shaderSource);
            }

			/// <summary>
			/// Short display name: a source longer than 50 characters is cut, so a 200-character
			/// source shows only its first 50.
			/// </summary>
			public string GetResourcePSName()
			{
				return string.Format("Shader: {0}", shaderSource.Length > 50 ? shaderSource.Substring(0, 50) : shaderSource);
			}
        }

        /// <summary>
        /// Stateless generator shared through SINGLETON. It compiles the text into an Effect and
        /// lists the effect's technique names.
        /// </summary>
        public class RG : IResourceGenerator
        {
            public static readonly RG SINGLETON = new RG();
            private RG() {}

            /// <summary>
            /// An empty or whitespace-only source produces no effect and an empty name list. A
            /// compile or reflection exception is swallowed: the effect is disposed and null is
            /// stored. A resource is returned either way, so callers detect failure through a null
            /// Effect, not a null resource.
            /// </summary>
            public VResource GenerateResource(IVComponent creator,
                    VResourceManager manager, VResource reuse,
                    System.ValueType parameterSet, VDevice device)
            {
				ParameterSet ps = (ParameterSet)parameterSet;

				Effect effect = null;
				List<string> techniqueNames = new List<string>();
                try
                {
					if (!string.IsNullOrWhiteSpace(ps.shaderSource))
					{
						effect = new Effect();
						String errors;
						effect.Init(ps.shaderSource, out errors, 0);

						if (effect != null)
						{
							// Collects every technique name in index order; Techniques[0] is the
							// one UpdateCustomModel falls back to.
							for (int i = 0; i < effect.Description.Techniques; i++)
							{
								EffectHandle techHandle = effect.GetTechnique(i);
								TechniqueDescription techDescription = effect.GetTechniqueDescription(techHandle);
								techniqueNames.Add(techDescription.Name);
							}
						}
					}
				}
				catch
				{
					if (effect != null)
						effect.Dispose();
					effect = null;
				}
				// When a previous resource is passed in, it is updated in place and returned, so
				// every holder of that instance sees the new effect without fetching again.
				if (reuse != null)
				{
						((VResShader)reuse).SetEffect(effect);
						((VResShader)reuse).SetTechniques(techniqueNames);
					return reuse;
				}
					return new VResShader(manager, device, effect, techniqueNames);

            }

            public MemoryPools ResourceMemoryPool { get { return MemoryPools.Managed; } }
            public PerfMon.Token PerformanceToken { get { return VResourceManager.VResShaderToken; } }
        }

        /// <summary>
        /// Chooses the vertex layout by plain substring search of the source, so a match anywhere
        /// in the text, comments included, counts. BINORMAL is tested first and implies tangents as
        /// well. A source containing only TANGENT gets Xyz|Normal|Tex1|Tangent; any other source
        /// gets Xyz|Normal|Tex1.
        /// </summary>
        private void ScanForVertexType()
        {
            if (shaderSource.Contains("BINORMAL"))
            {
                requiredVertexFormat = VertexFormat.Xyz | VertexFormat.Normal | VertexFormat.Tex1 | VertexFormat.Tangent | VertexFormat.Binormal;
                return;
            }
            if (shaderSource.Contains("TANGENT"))
            {
                requiredVertexFormat = VertexFormat.Xyz | VertexFormat.Normal | VertexFormat.Tex1 | VertexFormat.Tangent;
                return;
            }
            requiredVertexFormat = VertexFormat.Xyz | VertexFormat.Normal | VertexFormat.Tex1;
        }

        /// <summary>
        /// Seeds the two fixed categories, adds each distinct category of the dynamic properties,
        /// sorts the list alphabetically and appends State last. For example, the extra categories
        /// Parameters and LightDir give LightDir, Parameters, RenderMode, Technique, State.
        /// </summary>
        private void UpdateSortedCategories()
        {
            List<string> allCategories = new List<string>();
            allCategories.Add("Technique");
            allCategories.Add("RenderMode");

            foreach (PropertyDescriptor pd in Properties)
            {
                VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                if (dpd != null && !allCategories.Contains(dpd.Category))
                    allCategories.Add(dpd.Category);
            }

            allCategories.Sort();
			allCategories.Add("State");
            sortedCategories = allCategories.ToArray();
        }

        /// <summary>
        /// Reconciles freshly built descriptors with those already in Properties. An existing
        /// descriptor whose name, category and type equal a candidate's is kept and takes over the
        /// candidate's default, favored flag and attributes. Unmatched existing descriptors are
        /// unbound and removed, and unmatched candidates are added. Finally, parameterLookup, which
        /// BuildPropertyForParameter filled with candidates, is redirected to the kept descriptors,
        /// so ApplyShader reads the properties actually shown in the editor.
        /// </summary>
        private void MergeUpdatedProperties(List<VDynamicPropertyDescriptor> newLookup)
        {
            List<VDynamicPropertyDescriptor> toRemove = new List<VDynamicPropertyDescriptor>();

            Dictionary<VDynamicPropertyDescriptor, VDynamicPropertyDescriptor> replacements
                = new Dictionary<VDynamicPropertyDescriptor, VDynamicPropertyDescriptor>();

            foreach (PropertyDescriptor pd in Properties)
            {
                VDynamicPropertyDescriptor dpd = pd as VDynamicPropertyDescriptor;
                if (dpd != null)
                {
                    bool propertyExists = false;

                    foreach (VDynamicPropertyDescriptor candidate in newLookup)
                    {
                        if (dpd.Name == candidate.Name
                            && dpd.Category == candidate.Category
                            && dpd.PropertyType == candidate.PropertyType)
                        {
                            dpd.DefaultValue = candidate.DefaultValue;

                            dpd.VProperty.Favored = candidate.VProperty.Favored;

                            dpd.CopyAttributesFrom(candidate);

							// Maps each candidate to its surviving descriptor. Dictionary.Add
							// throws if a second existing descriptor matches the same candidate,
							// so each name, category and type triple is expected to occur only
							// once.
							replacements.Add(candidate, dpd);

                            propertyExists = true;

                            break;
                        }
                    }
                    if (!propertyExists)
                    {
                        toRemove.Add(dpd);
                    }
                }
            }

            // Removal runs as a separate pass after the enumeration of Properties above has
            // finished, not inside that loop.
            foreach (var dpd in toRemove)
            {
                dpd.VProperty.Unbind();
                Properties.Remove(dpd);
            }

            foreach (VDynamicPropertyDescriptor candidate in newLookup)
            {
                if (!replacements.ContainsKey(candidate))
                {
                    Properties.Add(candidate);
                }
            }

            // Rewrites list entries in place. Only list elements are assigned, not dictionary keys
            // or values, so iterating the dictionary while doing this is allowed.
            foreach (var kvp in parameterLookup)
            {
                for (int index = 0; index < kvp.Value.Count; index++)
                {
                    if (replacements.ContainsKey(kvp.Value[index]))
                    {
                        kvp.Value[index] = replacements[kvp.Value[index]];
                    }
                }
            }
        }

        /// <summary>
        /// Maps each effect parameter that received editor properties to its descriptors: one for
        /// most types, two to four for vector components. It is cleared and refilled on each
        /// rebuild and repointed at the surviving descriptors by MergeUpdatedProperties.
        /// </summary>
        private Dictionary<EffectHandle, List<VDynamicPropertyDescriptor>> parameterLookup 
            = new Dictionary<EffectHandle, List<VDynamicPropertyDescriptor>>();


		/// <summary>
		/// Handles each requested group in turn, marks it done by OR-ing the matching lowercase
		/// flag, then delegates to the base class. In group A, ps is refreshed before GetShader
		/// reads it, and only then are the custom model and technique rebuilt.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{

			if ((groups & BGroup.A) != 0)
			{
                ps = new ParameterSet(this.shaderSource);

                this.shaderRes = GetShader(renderer, device, this.shaderRes);

				UpdateCustomModel(renderer, device);
				ValidateTechnique();
				// absNodes is null until abstraction nodes exist. When they do, invalidating
				// AbsGroup.Shader makes each ABS.Validate2 fetch the new resource.
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.Shader);
					absNodes.InvalidateRevNodes();
				}
				
				groups |= BGroup.a;
			}

			if ((groups & BGroup.B) != 0)
			{
				// No revalidation needed, passes handle shader parameters
				// retrieving values in Setup every time

				groups |= BGroup.b;
			}

			// A technique change needs only revalidation and new pass names. The number of link
			// lists is left to UpdateOutputs, which sizes them for all techniques.
			if ((groups & BGroup.C) != 0)
			{
				ValidateTechnique();
				UpdateOutputNames(device);
				
				groups |= BGroup.c;
			}

			if ((groups & BGroup.D) != 0)
			{
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.RenderSetup);
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// The technique is valid only when an effect exists and lists the current name. Otherwise
		/// the name is blanked through the VString directly rather than the Technique setter, so
		/// isTechniqueValidated stays false and Setup draws nothing.
		/// </summary>
		private void ValidateTechnique()
		{
			isTechniqueValidated = shaderRes != null && shaderRes.Effect != null && shaderRes.Techniques.Contains(Technique);

			if (!isTechniqueValidated)
			{
				_Technique.Value = "";
			}
		}



		/// <summary>
		/// Rebuilds bindings and editor properties from the compiled effect. It clears the old
		/// lookup and bindings, classifies each parameter, merges the new descriptors, re-sorts
		/// categories, repairs the technique, refreshes editors and resizes the outputs. The order
		/// matters because each step reads what the previous one produced.
		/// </summary>
		private void UpdateCustomModel(VRenderer renderer, VDevice device)
		{
			//
			// Update the custom property model
			//

			parameterLookup.Clear();

			// Every binding is cleared before the scan, so no handle from a previous effect
			// survives. A parameter that the new source lacks simply stays null and is skipped in
			// ApplyShader.
			ResetParameterBindings();

			// With no effect, the method returns with bindings and lookup empty but leaves
			// Properties, categories, technique and link lists as they were.
			if (shaderRes == null || shaderRes.Effect == null)
				return;

			ScanForVertexType();

			List<VDynamicPropertyDescriptor> newLookup = new List<VDynamicPropertyDescriptor>();
			
			// Sort order inside the Parameters category. It starts at 1 and advances once per such
			// property, in parameter order.
			int parameterIndex = 1;
			Effect effect = shaderRes.Effect;
			int idx = 0;
			// Walks the top-level parameters by index until GetParameter returns null. For
			// example, an effect with five parameters is visited at indices 0 to 4 and the loop
			// stops at 5.
			while (true)
			{
				EffectHandle parameter = effect.GetParameter(null, idx);
				if (parameter == null)
					break;

				ParameterDescription parameterDesc = effect.GetParameterDescription(parameter);

				EffectHandle ahh = effect.GetAnnotation(parameter, "SasBindAddress");

				// Check parameters with Sas binding first,
				// because two parameters with different 
				// annotation but same semantic wouldn't be associated correctly,
				// but we also want the semantics handled first. 
				// if SasBindAddress is defined and not empty, it is a shader binding semantic.
				if (ahh == null 
					|| !AnalyzeParameterBySasBinding(parameter, effect.GetString(ahh), effect))
				{
					// Sas binding failed, check semantic next.
					if (!AssignParameterBySemantic(parameter, parameterDesc.Semantic))
					{
						// Reached only when neither the binding nor the semantic claimed the
						// parameter.
						BuildPropertyForParameter(effect, parameter, parameterDesc, newLookup, ref parameterIndex);
					}
				}


				idx++;
			}


			// The merge must follow the full scan, and category sorting must follow the merge,
			// because both read the final Properties.
			MergeUpdatedProperties(newLookup);

			UpdateSortedCategories();


			// Reset Technique if it doesn't exist any longer
			if (!shaderRes.Techniques.Contains(this.Technique))
			{
				// Fallback when the stored technique no longer exists: take the first listed one.
				// For example, techniques Main and Glow with the stored name Old select Main. With
				// no techniques at all, the name is emptied and rendering stays blocked.
				if (shaderRes.Techniques.Count > 0)
				{
					this.Technique = shaderRes.Techniques[0];
					// Set after the assignment because the Technique setter clears the flag
					// whenever the name changes.
					isTechniqueValidated = true;
				}
				else
				{
					this.Technique = "";
					isTechniqueValidated = false;
				}
			}

			// Trigger UI update
			if (Global.GLOBALBRIDGE != null) Global.GLOBALBRIDGE.RefreshEditors(this, false);

			// Now update the Output Connections
			UpdateOutputs(device);

		}



		/// <summary>
		/// Every handle and array cap that ApplyShader tests must be cleared here, or a handle from
		/// the previous effect would stay bound. The caps go to 0, so a count binding without its
		/// array reports zero lights or textures.
		/// </summary>
		private void ResetParameterBindings()
		{
			this.wvpParameter = null;
			this.wvpInverseParameter = null;
			this.wvParameter = null;
			this.wvInverseParameter = null;
			this.vpParameter = null;
			this.vpInverseParameter = null;
			this.worldParameter = null;
			this.worldInverseParameter = null;
			this.viewParameter = null;
			this.viewInverseParameter = null;
			this.projectionParameter = null;
			this.projectionInverseParameter = null;
			for (int i=0; i < 8; i++)
				this.lightDirection[i] = null;
			this.zalrafenLightsAmbient = null;
			this.zalrafenLightsDiffuse = null;
			this.zalrafenLightsSpecular = null;
			this.zalrafenLightsDirection = null;
			this.zalrafenLightsPosition = null;
			this.zalrafenMaterialAlpha = null;
			this.zalrafenMaterialAmbient = null;
			this.zalrafenMaterialColor = null;
			this.zalrafenMaterialDiffuse = null;
			this.zalrafenMaterialBase = null;
			this.zalrafenMaterialEmissive = null;
			this.zalrafenMaterialSpecular = null;
			this.zalrafenMaterialSharpness = null;
			this.solbeDorenderTargetSize = null;
			this.zalrafenTextureMapping = null;
			this.zalrafenTextureActive = null;
			this.zalrafenViewportSize = null;
			this.zalrafenDirectionalLight = null;
			this.zalrafenNumDirectionalLights = null;
			this.zalrafenPointLight = null;
			this.zalrafenNumPointLights = null;
			this.zalrafenSpotLight = null;
			this.zalrafenNumSpotLights = null;
			this.zalrafenLight = null;
			this.zalrafenNumLights = null;
			this.zalrafenDirectionalLightMax = 0;
			this.zalrafenPointLightMax = 0;
			this.zalrafenSpotLightMax = 0;
			this.zalrafenLightMax = 0;
			this.zalrafenTexturesSize = null;
			this.zalrafenTexturesMapping = null;
			this.zalrafenTexturesInfo = null;
			this.zalrafenNumTextures = null;
			this.zalrafenTexturesSizeMax = 0;
			this.zalrafenTexturesMappingMax = 0;
			this.zalrafenTexturesInfoMax = 0;
		}

		/// <summary>
		/// Matches the annotation string exactly and case-sensitively. True means the parameter is
		/// now bound and gets no editor property. False hands the parameter on to the semantic
		/// test; this happens for unknown or empty strings, for Sas.Light indices above 7 and for
		/// array bindings whose reflected layout fails the size check. A later parameter with the
		/// same binding replaces the earlier handle.
		/// </summary>
		private bool AnalyzeParameterBySasBinding(EffectHandle parameter, string parameterBinding, Effect effect)
		{
			if (parameterBinding == "Sas.Skeleton.MeshToJointToWorld[0]") // World
			{
				this.worldParameter = parameter;
				return true;
			}
			else if (parameterBinding == "Sas.Camera.WorldToView") // View
			{
				this.viewParameter = parameter;
				return true;
			}
			else if (parameterBinding == "Sas.Camera.Projection") // Projection
			{
				this.projectionParameter = parameter;
				return true;
			}
			else if (parameterBinding.StartsWith("Sas.Light"))
			{
				// Within the Sas.Light prefix, only the Direction of lights 0 to 7 matches; any
				// other Sas.Light string falls through to the final return false.
				if (parameterBinding == "Sas.Light[0].Direction")
				{
					this.lightDirection[0] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[1].Direction")
				{
					this.lightDirection[1] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[2].Direction")
				{
					this.lightDirection[2] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[3].Direction")
				{
					this.lightDirection[3] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[4].Direction")
				{
					this.lightDirection[4] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[5].Direction")
				{
					this.lightDirection[5] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[6].Direction")
				{
					this.lightDirection[6] = parameter;
					return true;
				}
				else if (parameterBinding == "Sas.Light[7].Direction")
				{
					this.lightDirection[7] = parameter;
					return true;
				}

			}
			else
			{
				if (parameterBinding == "Zalrafen.Lights.Ambient")
				{
					this.zalrafenLightsAmbient = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Lights.Diffuse")
				{
					this.zalrafenLightsDiffuse = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Lights.Direction")
				{
					this.zalrafenLightsDirection = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Lights.Position")
				{
					this.zalrafenLightsPosition = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Lights.Specular")
				{
					this.zalrafenLightsSpecular = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Alpha")
				{
					this.zalrafenMaterialAlpha = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Ambient")
				{
					this.zalrafenMaterialAmbient = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Color")
				{
					this.zalrafenMaterialColor = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Diffuse")
				{
					this.zalrafenMaterialDiffuse = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Base")
				{
					this.zalrafenMaterialBase = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Emissive")
				{
					this.zalrafenMaterialEmissive = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Sharpness")
				{
					this.zalrafenMaterialSharpness = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Material.Specular")
				{
					this.zalrafenMaterialSpecular = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.RenderTarget.Size")
				{
					this.solbeDorenderTargetSize = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Texture.Active")
				{
					this.zalrafenTextureActive = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Texture.Mapping")
				{
					this.zalrafenTextureMapping = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Viewport.Size")
				{
					this.zalrafenViewportSize = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.DirectionalLight[*]")
				{
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					// The array is accepted only when its byte size equals Elements times the size
					// of ZalrafenDirectionalLight and it has four members. With four
					// Vector3-plus-pad pairs that size is 4 × 16 = 48 bytes, so 3 elements must
					// report 144 bytes. On a mismatch, false is returned and the parameter falls
					// through to the semantic check and the property builder.
					if ((PD.Elements * 48) == PD.Bytes && PD.StructMembers == 4)
					{
						this.zalrafenDirectionalLightMax = Math.Min(8, PD.Elements);
						this.zalrafenDirectionalLight = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.NumDirectionalLights")
				{
					this.zalrafenNumDirectionalLights = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.PointLight[*]")
				{
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					// The size must match the ZalrafenPointLight layout: three colour/pad pairs
					// plus Position/pad plus Attenuation/Range, 5 × 16 = 80 bytes in that struct.
					// This check expects 64 bytes per element and 6 members, so an effect array is
					// bound only if its reflected layout reports exactly that.
					if ((PD.Elements * 64) == PD.Bytes && PD.StructMembers == 6)
					{
						this.zalrafenPointLightMax = Math.Min(8, PD.Elements);
						this.zalrafenPointLight = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.NumPointLights")
				{
					this.zalrafenNumPointLights = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.SpotLight[*]")
				{
					// The spot-light array is accepted only if its reflected size is exactly
					// Elements × 88 bytes and the struct reports 7 members, one per non-pad field
					// of ZalrafenSpotLight. For example, 4 elements must report 352 bytes.
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					if ((PD.Elements * 88) == PD.Bytes && PD.StructMembers == 7)
					{
						// The cap is the length of the array ApplyShader uploads: 12 elements give
						// 8 and 3 give 3.
						this.zalrafenSpotLightMax = Math.Min(8, PD.Elements);
						this.zalrafenSpotLight = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.NumSpotLights")
				{
					this.zalrafenNumSpotLights = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Light[*]")
				{
					// The generic light array needs Elements × 92 bytes and 8 members, one per
					// non-pad field of ZalrafenLight including Type. For example, 2 elements must
					// report 184 bytes.
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					if ((PD.Elements * 92) == PD.Bytes && PD.StructMembers == 8)
					{
						this.zalrafenLightMax = Math.Min(8, PD.Elements);
						this.zalrafenLight = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.NumLights")
				{
					this.zalrafenNumLights = parameter;
					return true;
				}
				else if (parameterBinding == "Zalrafen.Textures[*].Size")
				{
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					// The texture size array is float4 per slot: 16 bytes per element and no
					// struct members, so 10 elements report 160 bytes. The cap of 10 matches the
					// ten texture slots that ApplyShader reads.
					if ((PD.Elements * 16) == PD.Bytes && PD.StructMembers == 0)
					{
						this.zalrafenTexturesSizeMax = Math.Min(10, PD.Elements);
						this.zalrafenTexturesSize = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.Textures[*].Mapping")
				{
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					// The mapping array holds 4×4 float matrices of 64 bytes each, so 4 elements
					// must report 256 bytes.
					if ((PD.Elements * 64) == PD.Bytes && PD.StructMembers == 0)
					{
						this.zalrafenTexturesMappingMax = Math.Min(10, PD.Elements);
						this.zalrafenTexturesMapping = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.Textures[*].Info")
				{
					ParameterDescription PD = effect.GetParameterDescription(parameter);
					// The info array is int4 per texture, 16 bytes each. ApplyShader fills each
					// slot with the colour op, alpha op, coordinate index and dimension.
					if ((PD.Elements * 16) == PD.Bytes && PD.StructMembers == 0)
					{
						this.zalrafenTexturesInfoMax = Math.Min(10, PD.Elements);
						this.zalrafenTexturesInfo = parameter;
						return true;
					}
					else return false;
				}
				else if (parameterBinding == "Zalrafen.NumTextures")
				{
					this.zalrafenNumTextures = parameter;
					return true;
				}

			}
			// Reached for unknown Zalrafen.* strings and for Sas.Light strings that name no known
			// light direction.
			return false;

		}

		/// <summary>
		/// Compares exactly and case-sensitively against the upper-case semantic names, so a null
		/// or empty semantic matches nothing and returns false. When two parameters share a
		/// semantic, the later one in parameter order wins. WORLD, VIEW and PROJECTION write the
		/// same fields as the Sas bindings, so either route feeds the same upload.
		/// </summary>
		private bool AssignParameterBySemantic(EffectHandle parameter, string semantic)
		{
 			if (semantic == "WORLDVIEWPROJECTION")
			{
				wvpParameter = parameter;
				return true;
			}
			else if (semantic == "WORLDVIEWPROJECTIONINVERSE")
			{
				wvpInverseParameter = parameter;
				return true;
			}
			else if (semantic == "WORLDVIEW")
			{
				wvParameter = parameter;
				return true;
			}
			else if (semantic == "WORLDVIEWINVERSE")
			{
				wvInverseParameter = parameter;
				return true;
			}
			else if (semantic == "VIEWPROJECTION")
			{
				vpParameter = parameter;
				return true;
			}
			else if (semantic == "VIEWPROJECTIONINVERSE")
			{
				vpInverseParameter = parameter;
				return true;
			}
			else if (semantic == "WORLD")
			{
				worldParameter = parameter;
				return true;
			}
			else if (semantic == "WORLDINVERSE")
			{
				worldInverseParameter = parameter;
				return true;
			}
			else if (semantic == "VIEW")
			{
				viewParameter = parameter;
				return true;
			}
			else if (semantic == "VIEWINVERSE")
			{
				viewInverseParameter = parameter;
				return true;
			}
			else if (semantic == "PROJECTION")
			{
				projectionParameter = parameter;
				return true;
			}
			else if (semantic == "PROJECTIONINVERSE")
			{
				projectionInverseParameter = parameter;
				return true;
			}
			
            return false;

		}

		/// <summary>
		/// Creates editor descriptors for one unbound parameter, adds them to newLookup for merging
		/// and records them in parameterLookup under the parameter's handle, which is how
		/// ApplyShader finds the values later. The first matching shape wins, in this order:
		/// annotated ColorPicker or Direction controls, float scalars and arrays, float4 arrays,
		/// float row vectors, 4×4 matrices, textures, bools, ints. A parameter matching none of
		/// these gets no property and is never written by ApplyShader.
		/// </summary>
		private void BuildPropertyForParameter(Effect effect, EffectHandle parameter, 
            ParameterDescription parameterDescription, List<VDynamicPropertyDescriptor> newLookup, ref int parameterIndex)
		{
			// SAS specification: parameter should be omitted if sasUiVisible == false
			EffectHandle visibilityAnnotation = effect.GetAnnotation(parameter, "SasUiVisible");
			// A missing annotation means visible. A value of 0 hides the parameter, which is then
			// neither bound nor given a property.
			bool isUIVisible = visibilityAnnotation != null
				? effect.GetValue<int>(visibilityAnnotation) != 0
				: true;
			if (!isUIVisible)
				return;

			EffectHandle vFavoredAnnotation = effect.GetAnnotation(parameter, "ZalrafenFavored");
			// Parameters are favored by default unless ZalrafenFavored is 0.
			bool favored = vFavoredAnnotation != null ? effect.GetValue<int>(vFavoredAnnotation) != 0 : true;

			EffectHandle minAnnotation = effect.GetAnnotation(parameter, "SasUiMin");
			EffectHandle maxAnnotation = effect.GetAnnotation(parameter, "SasUiMax");
			EffectHandle stepsAnnotation = effect.GetAnnotation(parameter, "SasUiSteps");
			// The range values stay null unless annotated. They are read as float or int only in
			// the matching branches below.
			object min = null, max = null, steps = null;

			EffectHandle labelAnnotation = effect.GetAnnotation(parameter, "SasUiLabel");
			// The display name falls back to the parameter name when SasUiLabel is absent.
			string label = labelAnnotation != null
				? effect.GetString(labelAnnotation)
				: parameterDescription.Name;

			EffectHandle controlAnnotation = effect.GetAnnotation(parameter, "SasUiControl");

			if (controlAnnotation != null)
			{
				// ColorPicker turns a float3 or float4 into one Color property; a float3 is
				// widened with W = 1. The editor colour always starts opaque, and each channel is
				// truncated, so 0.5 × 255 = 127.5 becomes 127.
				if (effect.GetString(controlAnnotation) == "ColorPicker")
				{
					SlimDX.Vector4 colorVector;
					if (parameterDescription.Columns == 3)
					{
						SlimDX.Vector3 c3 = effect.GetValue<SlimDX.Vector3>(parameter);
						colorVector.X = c3.X;
						colorVector.Y = c3.Y;
						colorVector.Z = c3.Z;
						colorVector.W = 1.0f;
					}
					else
					{
						colorVector = effect.GetValue<SlimDX.Vector4>(parameter);
					}
					var color = System.Drawing.Color.FromArgb(
						255,
						(int)(colorVector.X * 255),
						(int)(colorVector.Y * 255),
						(int)(colorVector.Z * 255));

					// The property is named Parameters plus the label, placed in the Parameters
					// category and sorted by parameterIndex, like the other single-descriptor
					// properties below.
					var colorProp = new VColor(BGroup.B, this, color);
					var colorDescriptor = new VDynamicPropertyDescriptor(
						"Parameters" + label,
						"Parameters",
						true, colorProp,
						typeof(System.Drawing.Color), color);
					colorDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
					colorProp.Favored = favored;

					newLookup.Add(colorDescriptor);

					List<VDynamicPropertyDescriptor> colorList = new List<VDynamicPropertyDescriptor>();
					colorList.Add(colorDescriptor);

					parameterLookup.Add(parameter, colorList);

					return;

				}
				else if (effect.GetString(controlAnnotation) == "Direction")
				{
					// Direction splits the vector into one float property per column. Each is
					// named label plus X, Y, Z or W, sits in a category named after the label and
					// uses the fixed sort slots 1 to 4. The value is always read as a Vector4, so
					// a float3 (0,1,0) creates X, Y and Z properties and W is dropped. ApplyShader
					// reassembles the vector from the number of descriptors.
					List<VDynamicPropertyDescriptor> descriptors = new List<VDynamicPropertyDescriptor>();

					SlimDX.Vector4 v = effect.GetValue<SlimDX.Vector4>(parameter);

					var xProp = new VSingle(BGroup.B, this, v.X);
					var xDescriptor = new VDynamicPropertyDescriptor(label + "X", label, true, xProp,
						typeof(float), v.X);
					xProp.Favored = favored;
					xDescriptor.AddAttribute(new SortAttribute(1, 0));
					newLookup.Add(xDescriptor);
					descriptors.Add(xDescriptor);

					if (parameterDescription.Columns >= 2)
					{
						var yProp = new VSingle(BGroup.B, this, v.Y);
						var yDescriptor = new VDynamicPropertyDescriptor(label + "Y", label, true, yProp,
							typeof(float), v.Y);
						yProp.Favored = favored;
						yDescriptor.AddAttribute(new SortAttribute(2, 0));
						newLookup.Add(yDescriptor);
						descriptors.Add(yDescriptor);
					}

					if (parameterDescription.Columns >= 3)
					{
						var zProp = new VSingle(BGroup.B, this, v.Z);
						var zDescriptor = new VDynamicPropertyDescriptor(label + "Z", label, true, zProp,
							typeof(float), v.Z);
						zProp.Favored = favored;
						zDescriptor.AddAttribute(new SortAttribute(3, 0));
						newLookup.Add(zDescriptor);
						descriptors.Add(zDescriptor);
					}

					if (parameterDescription.Columns >= 4)
					{
						var wProp = new VSingle(BGroup.B, this, v.W);
						var wDescriptor = new VDynamicPropertyDescriptor(label + "W", label, true, wProp,
							typeof(float), v.W);
						wProp.Favored = favored;
						wDescriptor.AddAttribute(new SortAttribute(4, 0));
						newLookup.Add(wDescriptor);
						descriptors.Add(wDescriptor);
					}

					parameterLookup.Add(parameter, descriptors);
					return;
				}
			}

			if (parameterDescription.Type == ParameterType.Float)
			{
				if (parameterDescription.Rows == 1 && parameterDescription.Columns == 1)
				{
					// A float array becomes a single float[] property. For example, float
					// weights[5] holds 5 values, which ApplyShader uploads as a whole.
					if (parameterDescription.Elements > 1)
					{
						// Array value
						var values = effect.GetValue<float>(parameter, parameterDescription.Elements);
						var valuesProp = new VArray<float>(BGroup.B, this, values);
						var valuesDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, valuesProp,
							typeof(float[]), values);
						valuesProp.Favored = favored;
						valuesDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
						newLookup.Add(valuesDescriptor);

						List<VDynamicPropertyDescriptor> valuesList = new List<VDynamicPropertyDescriptor>();
						valuesList.Add(valuesDescriptor);

						parameterLookup.Add(parameter, valuesList);
						return;
					}
					else
					{
						// The annotations are read as float here. MinMaxAttribute is added only
						// when SasUiMin exists, so a max or step without a min is ignored, while a
						// min alone is passed on with a null max and step.
						if (minAnnotation != null)
							min = effect.GetValue<float>(minAnnotation);
						if (maxAnnotation != null)
							max = effect.GetValue<float>(maxAnnotation);
						if (stepsAnnotation != null)
							steps = effect.GetValue<float>(stepsAnnotation);

						// scalar value
						var value = effect.GetValue<float>(parameter);
						var floatProp = new VSingle(BGroup.B, this, value);
						var floatDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, floatProp,
							typeof(float), value);
						floatProp.Favored = favored;
						floatDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));

						if (min != null)
							floatDescriptor.AddAttribute(new MinMaxAttribute(min, max, steps));

						newLookup.Add(floatDescriptor);

						List<VDynamicPropertyDescriptor> floatList = new List<VDynamicPropertyDescriptor>();
						floatList.Add(floatDescriptor);

						parameterLookup.Add(parameter, floatList);
						return;
					}

				}
				else if (parameterDescription.Rows == 1 
                    && parameterDescription.Columns == 4 && parameterDescription.Elements > 1)
				{
					// A float4 array is flattened into a float[] four times as long, so 3 elements
					// give 12 floats.
					SlimDX.Vector4[] v = effect.GetValue<SlimDX.Vector4>(parameter, parameterDescription.Elements);
					float[] values = new float[v.Length*4];

					int valueCount = 0;
					// Each Vector4 is flattened as X, Y, Z, W, the order ApplyShader uploads the
					// raw array in. For example, (1,2,3,4) becomes [1,2,3,4].
					foreach (var vv in v)
					{
						values[valueCount++] = vv.X;
						values[valueCount++] = vv.Y;
						values[valueCount++] = vv.Z;
						values[valueCount++] = vv.W;
					}

					// float 4 array
					var floatProp = new VArray<float>(BGroup.B, this, values);
					var floatDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, floatProp,
						typeof(float[]), values);
					floatProp.Favored = favored;
					floatDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));

					newLookup.Add(floatDescriptor);

					List<VDynamicPropertyDescriptor> floatList = new List<VDynamicPropertyDescriptor>();
					floatList.Add(floatDescriptor);

					parameterLookup.Add(parameter, floatList);
					return;

				}
			}
            // The remaining row vectors become one float property per component, with the same
            // layout the Direction control uses. The value is read as a Vector4 whatever the
            // column count.
            if (parameterDescription.Type == ParameterType.Float && parameterDescription.Rows == 1)
            {
                SlimDX.Vector4 v = effect.GetValue<SlimDX.Vector4>(parameter);

                List<VDynamicPropertyDescriptor> descriptors = new List<VDynamicPropertyDescriptor>();

                var xProp = new VSingle(BGroup.B, this, v.X);
                var xDescriptor = new VDynamicPropertyDescriptor(label + "X", label, true, xProp,
                    typeof(float), v.X);
                xProp.Favored = favored;
                xDescriptor.AddAttribute(new SortAttribute(1, 0));
                newLookup.Add(xDescriptor);
                descriptors.Add(xDescriptor);

                if (parameterDescription.Columns >= 2)
                {
                    var yProp = new VSingle(BGroup.B, this, v.Y);
                    var yDescriptor = new VDynamicPropertyDescriptor(label + "Y", label, true, yProp,
                        typeof(float), v.Y);
                    yProp.Favored = favored;
                    yDescriptor.AddAttribute(new SortAttribute(2, 0));
                    newLookup.Add(yDescriptor);
                    descriptors.Add(yDescriptor);
                }

                if (parameterDescription.Columns >= 3)
                {
                    var zProp = new VSingle(BGroup.B, this, v.Z);
                    var zDescriptor = new VDynamicPropertyDescriptor(label + "Z", label, true, zProp,
                        typeof(float), v.Z);
                    zProp.Favored = favored;
                    zDescriptor.AddAttribute(new SortAttribute(3, 0));
                    newLookup.Add(zDescriptor);
                    descriptors.Add(zDescriptor);
                }

                if (parameterDescription.Columns >= 4)
                {
                    var wProp = new VSingle(BGroup.B, this, v.W);
                    var wDescriptor = new VDynamicPropertyDescriptor(label + "W", label, true, wProp,
                        typeof(float), v.W);
                    wProp.Favored = favored;
                    wDescriptor.AddAttribute(new SortAttribute(4, 0));
                    newLookup.Add(wDescriptor);
                    descriptors.Add(wDescriptor);
                }

                parameterLookup.Add(parameter, descriptors);
                return;

            }
			else if (parameterDescription.Type == ParameterType.Float 
                &&  parameterDescription.Rows == 4
				&&  parameterDescription.Columns == 4)
			{
				// A matrix array becomes a single SlimDX.Matrix[] property, uploaded whole by
				// ApplyShader.
				if (parameterDescription.Elements > 1)
				{
					// Array value
					var values = effect.GetValue<SlimDX.Matrix>(parameter, parameterDescription.Elements);
					var valuesProp = new VArray<SlimDX.Matrix>(BGroup.B, this, values);
					var valuesDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, valuesProp,
						typeof(SlimDX.Matrix[]), values);
					valuesProp.Favored = favored;
					valuesDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
					newLookup.Add(valuesDescriptor);

					List<VDynamicPropertyDescriptor> valuesList = new List<VDynamicPropertyDescriptor>();
					valuesList.Add(valuesDescriptor);

					parameterLookup.Add(parameter, valuesList);
					return;
				}
				else
				{
					// scalar value
					var value = effect.GetValue<SlimDX.Matrix>(parameter);
					// A single 4×4 matrix becomes a VMatrix property of type SlimDX.Matrix;
					// ApplyShader selects its upload by that type.
					var floatProp = new VMatrix(BGroup.B, this, value);
					var floatDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, floatProp,
						typeof(SlimDX.Matrix), value);
					floatProp.Favored = favored;
					floatDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
					newLookup.Add(floatDescriptor);

					List<VDynamicPropertyDescriptor> matrixList = new List<VDynamicPropertyDescriptor>();
					matrixList.Add(floatDescriptor);

					parameterLookup.Add(parameter, matrixList);
					return;


				}

			}
			else if (parameterDescription.Type == ParameterType.Texture 
				  || parameterDescription.Type == ParameterType.Texture1D
				  || parameterDescription.Type == ParameterType.Texture2D
				  || parameterDescription.Type == ParameterType.Texture3D
			)
			{
				// A texture gets an empty resource slot, and no initial value is read from the
				// effect. ApplyShader binds the linked VResTexture after the parameter uploads, or
				// binds null when the slot is empty or holds no texture.
				var valueProp = new VResourceProperty(BGroup.B, this, typeof(VResTexture));
				var valueDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, valueProp,
					typeof(VResTexture));
				valueProp.Favored = favored;
				valueDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
				newLookup.Add(valueDescriptor);

				List<VDynamicPropertyDescriptor> valueList = new List<VDynamicPropertyDescriptor>();
				valueList.Add(valueDescriptor);

				parameterLookup.Add(parameter, valueList);

			}
			else if (parameterDescription.Type == ParameterType.Bool && parameterDescription.Rows == 1 && parameterDescription.Columns == 1)
			{
				// boolean value
				var value = effect.GetValue<int>(parameter) == 1;
				// A bool is read as an int, and only 1 counts as true, so a stored value of 2
				// would start the property as false.
				var boolProp = new VBoolean(BGroup.B, this, value);
				var boolDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, boolProp,
					typeof(bool), value);
				boolProp.Favored = favored;
				boolDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));
				newLookup.Add(boolDescriptor);

				List<VDynamicPropertyDescriptor> boolList = new List<VDynamicPropertyDescriptor>();
				boolList.Add(boolDescriptor);

				parameterLookup.Add(parameter, boolList);

				return;
			}
			else if (parameterDescription.Type == ParameterType.Int && parameterDescription.Rows == 1 && parameterDescription.Columns == 1)
			{
				// Int ranges follow the same rule as floats: a MinMaxAttribute is added only when
				// SasUiMin is present.
				if (minAnnotation != null)
					min = effect.GetValue<Int32>(minAnnotation);
				if (maxAnnotation != null)
					max = effect.GetValue<Int32>(maxAnnotation);
				if (stepsAnnotation != null)
					steps = effect.GetValue<Int32>(stepsAnnotation);

				var value = effect.GetValue<Int32>(parameter);
				var intProp = new VInt32(BGroup.B, this, value);
				var intDescriptor = new VDynamicPropertyDescriptor("Parameters" + label, "Parameters", true, intProp,
					typeof(int), value);
				intProp.Favored = favored;
				intDescriptor.AddAttribute(new SortAttribute(parameterIndex++, 0));

				if (min != null)
					intDescriptor.AddAttribute(new MinMaxAttribute(min, max, steps));

				newLookup.Add(intDescriptor);

				List<VDynamicPropertyDescriptor> intList = new List<VDynamicPropertyDescriptor>();
				intList.Add(intDescriptor);

				parameterLookup.Add(parameter, intList);

				return;
			}

		}

		/// <summary>
		/// Keeps one output link list per pass, sized to the highest pass count over all techniques
		/// rather than only the current one, so switching techniques later needs no resizing. It is
		/// skipped when there is no effect or the current technique is not listed.
		/// </summary>
		private void UpdateOutputs(VDevice device)
		{
			if (shaderRes == null || shaderRes.Effect == null || !shaderRes.Techniques.Contains(Technique))
				return;

			Effect effect = shaderRes.Effect;
			int maxPasses = 0;
			for (int i = 0; i < effect.Description.Techniques; i++)
			{
				EffectHandle techHandle = effect.GetTechnique(i);
				TechniqueDescription techDescription = effect.GetTechniqueDescription(techHandle);
				if (techDescription.Passes > maxPasses)
					maxPasses = techDescription.Passes;
			}

			if (maxPasses > ((ICollection)LinkLists).Count)
			{
				Site.BeginUpdateLinks();
				try
				{
					// New lists are named Pass and renamed by UpdateOutputNames at the end. For
					// example, 1 existing list and 3 passes add two lists.
					for (int i = ((ICollection)LinkLists).Count; i < maxPasses; i++)
					{
						LinkLists.CreateLinkList("Pass", -1);
						Site.LinksModified();
					}
				}
				finally
				{
					Site.EndUpdateLinks();
				}
			}
			else
			{
				Site.BeginUpdateLinks();
				try
				{
					// Only remove unused outputs that have no links attached
					for (int i = ((ICollection)LinkLists).Count; i > maxPasses; i--)
					{
						// Removes lists from the end and stops at the first one that still has
						// links. For example, with 4 lists, 2 passes, list 4 empty and list 3
						// linked, only list 4 is removed, and list 3 is later labelled Unused.
						if (((ICollection)LinkLists[i - 1]).Count != 0)
							break;
						LinkLists.DeleteLinkList(LinkLists[i - 1]);
						Site.LinksModified();
					}
				}
				finally
				{
					Site.EndUpdateLinks();
				}
			}

			UpdateOutputNames(device);
		}

		/// <summary>
		/// Names list i after pass i of the current technique and labels lists beyond its pass
		/// count Unused. For example, a 2-pass technique with 3 lists gives two pass names followed
		/// by Unused.
		/// </summary>
		private void UpdateOutputNames(VDevice device)
		{
			if (shaderRes == null || shaderRes.Effect == null || !shaderRes.Techniques.Contains(_Technique.Value))
				return;

			Effect effect = shaderRes.Effect;
			EffectHandle techHandle = effect.GetTechnique(_Technique.Value);
			TechniqueDescription techDescription = effect.GetTechniqueDescription(techHandle);
			for (int i = 0; i < ((ICollection)LinkLists).Count; i++)
			{
				if (i < techDescription.Passes)
				{
					PassDescription passDescription = effect.GetPassDescription(effect.GetPass(techHandle, i));
					LinkLists[i].Name = passDescription.Name;
				}
				else
				{
					LinkLists[i].Name = "Unused";
				}
			}
		}
		#endregion Validate
		#region Interfaces

		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Category order for the property grid, as last rebuilt by UpdateSortedCategories.
		/// </summary>
		public string[] GetSortedCats()
		{
			return sortedCategories;
		}

		/// <summary>
		/// Supplies the drop-down choices for the StringEnum Technique property: the compiled
		/// technique names, or null when nothing compiled. The property argument is not consulted.
		/// </summary>
		public string[] GetNames(string property)
		{
			if (shaderRes == null || shaderRes.Effect == null)
				return null;

			return shaderRes.Techniques.ToArray();
		}

		/// <summary>
		/// Single-link view: the first pass list, or null when no list exists.
		/// </summary>
		ILinkList ISingleLinkable.Out
		{
			get
			{
				if (((ICollection)LinkLists).Count <= 0)
					return null;
				return LinkLists[0];
			}
		}

		/// <summary>
		/// Reports Rendering as the reason this component is excluded from optimization.
		/// </summary>
		public OptimzationBanReason GetReason()
		{
			return OptimzationBanReason.Rendering;
		}

		#endregion Interfaces
		#region Abstraction

		/// <summary>
		/// Counter shared between AbsScanDown calls and CreateAbsNode, which passes its current
		/// value to each new node as the node's pass index.
		/// </summary>
		private int index;
		/// <summary>
		/// The tree currently being scanned; a call with a different tree marks the start of a new
		/// scan.
		/// </summary>
		private AbsTree lastAbsTreeSwitcher;

		/// <summary>
		/// Each node receives the current index, which AbsScanDown advances as it scans.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this, index);
		}

		/// <summary>
		/// Works as a small state machine over repeated calls for the same tree. The first call for
		/// a tree sets index to 1 and calls AbsScan once per link list; each later call advances
		/// index and scans the targets of list index − 2. Trace with 2 lists: the first call sets
		/// index to 1; the next sets index to 2 and scans list 0; the next sets index to 3 and
		/// scans list 1, and because 2 ≥ 2 the state resets to index 0 and no tree.
		/// </summary>
		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			if (!ReferenceEquals(lastAbsTreeSwitcher, tree))
			{
				// First visit of this tree: create one node per pass
				treeGeneration = tree.Generation;
				lastAbsTreeSwitcher = tree;
				index = 1;
				for (int i = 0; i < ((ICollection)LinkLists).Count; i++)
				{
					AbsScan(tree, context, depth + 1);
				}
				return true;
			}

			index++;
			bool hasChildren = false;
			ILinkList links = LinkLists[index - 2];
			int count = ((ICollection)links).Count;
			for (int i = 0; i < count; i++)
			{
				hasChildren = true;
				links[i].Target.AbsScan(tree, context, depth + 1);
			}

			if (index - 1 >= ((ICollection)LinkLists).Count)
			{
				index = 0;
				lastAbsTreeSwitcher = null;
			}
			// True when the scanned list had at least one link.
			return hasChildren;
		}
        
		/// <summary>
		/// Abstraction node for one pass index. Validate2 keeps its resource reference in step with
		/// the component's shaderRes, and the node is installed as the effect's state manager while
		/// the effect runs.
		/// </summary>
		protected class ABS : AbsNode, IAbsShader, IEffectStateManager
		{
            protected static PerfMon.Token PerfToken = new PerfMon.Token("HLSLShader", 0xFF90FF40);

		    /// <summary>
		    /// Compact codes written into the texture info array. Their ordinal values are what the
		    /// shader receives: Disabled 0, Select 1, Modulate 2, and so on up to BlendTextureAlpha
		    /// 6.
		    /// </summary>
		    enum SimplifiedTextureStageOperation
            {
                Disabled,
                Select,
                Modulate,
                Add,
                AddSmooth,
                ModulateAlpha,
                BlendTextureAlpha
            }

			const bool disableNode = false;

			public ABS(HLSLShader shader, int passIndex)
				: base(shader)
			{
				this.linkable = shader;
				this.passIndex = passIndex;
			}
			/// <summary>
			/// When the Shader group is invalid, fetches the resource (reusing the component's
			/// current one), stores it on both node and component, and clears only the Shader flag.
			/// A manual block skips all of this.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (manualBlocked)
					return;

				if ((this.InvalidGroups & AbsGroup.Shader) != 0)
				{
					this.shader = linkable.GetShader(renderer, device, this.linkable.shaderRes);
					linkable.shaderRes = this.shader;

					this.InvalidGroups &= ~(AbsGroup.Shader);

					InvalidateShader();
				}
			}

			private void SetCustomShader(VDevice device)
			{
				// HLSL Shaders have no custom shader attached
			}

			/// <summary>
			/// Resets the restore counters and sampler mask so RestoreShaderParameters starts from
			/// zero, and clears the custom shader description. Only the node with pass index 0
			/// drives the effect; other nodes fall back to the base setup. Nothing is drawn when
			/// there is no dependent node, the technique is unvalidated or no effect is loaded, and
			/// this method returns false on every path it handles itself.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				this.requiredVRSAlphaBlendingRestores = 0;
				this.requiredVRSAlphaFunctionRestores = 0;
				this.requiredVRSRenderOptionsRestore = 0;
				this.requiredVRSStencilRestore = 0;
				this.requiredVRSTextureRestores = 0;
				this.requiredVRSZFunction = 0;
				this.updateSampler = 0;

				vdevice = device;

				// HLSL Shaders have no custom shader attached
				this.CustomShader.VShader = IntPtr.Zero;
				this.CustomShader.VFloatCount = 0;
				this.CustomShader.VIntCount = 0;
				this.CustomShader.VBoolCount = 0;
				this.CustomShader.VBoolData = 0;
				this.CustomShader.PShader = IntPtr.Zero;
				this.CustomShader.PFloatCount = 0;
				this.CustomShader.PIntCount = 0;
				this.CustomShader.PBoolCount = 0;
				this.CustomShader.PBoolData = 0;


				if (passIndex != 0)
					return base.Setup(renderer, device, context);

				if (this._DepBlocking == null || this._DepBlocking.Count == 0)
					return false;

				if (!linkable.isTechniqueValidated)
					return false;

				if (this.shader != null
				&&  this.shader.Effect != null)
				{
					ShaderControlMode savedShaderControlMode = device.GfxState.ShaderControl;

					using (PerfToken.MeasureGpu)
					{
						device.VRS.Shader.Setup(this);

						Effect fx = shader.Effect;
						// The name was confirmed against the compiled technique list when
						// isTechniqueValidated was last set.
						fx.Technique = fx.GetTechnique(linkable._Technique.Value);

						// Installs this node as the state manager only when it is not already, so
						// the effect routes its state changes through this node.
						if (!ReferenceEquals(fx.StateManager, this))
							fx.StateManager = this;

						// Save replay filter masks and values
                        ReplayFilter restoreReplayFilterMask = device.GfxState.ReplayFilterMask;
						ReplayFilter restoreReplayFilterValue = device.GfxState.ReplayFilterValue;
						ShaderControlMode restoreControlMode = device.GfxState.ShaderControl;

                        try
						{
							// Do not save samplerstates and shader states. Will be handled by the shader itself.
							int passCount = fx.Begin(FX.DoNotSaveSamplerState | FX.DoNotSaveShaderState | FX.DoNotSaveState);

							// A stereoscopic output runs the whole pass loop twice. The filter
							// mask is widened to include eye parameters and viewport size. For the
							// second eye the filter value gains EyeParameters, which ApplyShader
							// checks to switch to the second view and projection matrices.
							int eyeCount = (MachineManager.LocalInternal[context.PipeIndex].GetVideoOut().IsStereoscopic) ? 2 : 1;

							if (eyeCount == 2)
							{
								device.GfxState.ReplayFilterMask = restoreReplayFilterMask |
									ReplayFilter.EyeParameters | ReplayFilter.ViewportSize2;
							}

							for (int eye = 0; eye < eyeCount; eye++)
							{
								if (eye == 1)
								{
									device.GfxState.ReplayFilterValue = restoreReplayFilterValue |
										ReplayFilter.EyeParameters;
								}

								// For each pass: set up parameters, begin the pass, render the
								// dependent node with the same index, undo the recorded state and
								// end the pass. Passes beyond the node count render nothing, so 3
								// passes with 2 nodes leave pass 2 empty.
								for (int p = 0; p < passCount; p++)
								{
									IsDoingSetup = true;

									SetupShaderParameters(device);

									fx.BeginPass(p);



									IsDoingSetup = false;

									if (p < this._DepBlocking.Count)
									{
										this._DepBlocking.Nodes[p].Render(renderer, device, context);
									}

									RestoreShaderParameters(device);

									fx.EndPass();
								}

								// Clears the clone selection after each eye; ApplyShader selects a
								// freshly allocated clone each time it runs.
								fx.SetClone(-1);
							}

							// The filter mask, filter value and control mode are restored on both
							// the normal path and the exception path.
							device.GfxState.ReplayFilterMask = restoreReplayFilterMask;
							device.GfxState.ReplayFilterValue = restoreReplayFilterValue;
							device.GfxState.ShaderControl = restoreControlMode;
						}
                        catch
						{
							// On failure the device state is put back and the effect is ended
							// before the exception is rethrown to the caller.
							device.GfxState.ReplayFilterMask = restoreReplayFilterMask;
							device.GfxState.ReplayFilterValue = restoreReplayFilterValue;
							device.GfxState.ShaderControl = restoreControlMode;

							// HLSL Shaders have no custom shader attached
							this.CustomShader.PShader = IntPtr.Zero;
							this.CustomShader.VShader = IntPtr.Zero;
							this.SetCustomShader(device);
							fx.End();
							throw;
						}

						// HLSL Shaders have no custom shader attached
						this.CustomShader.PShader = IntPtr.Zero;
						this.CustomShader.VShader = IntPtr.Zero;
						this.SetCustomShader(device);

						// Restores the control mode captured before Begin, ends the effect and
						// pops the shader state pushed by VRS.Shader.Setup.
						device.GfxState.ShaderControl = savedShaderControlMode;
						fx.End();
						device.VRS.Shader.Restore();
					}
				}
				return false;
			}

            
		    /// <summary>
		    /// True only around SetupShaderParameters and BeginPass within each pass.
		    /// </summary>
		    private bool IsDoingSetup { get; set; }

            protected void SetupShaderParameters(VDevice device)
			{
				if (!IsShaderValid())
					return;

				Effect fx = shader.Effect;

			}


			/// <summary>
			/// Drops the device reference stored at the start of Setup.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				vdevice = null;
			}

			/// <summary>
			/// Undoes what was recorded during the pass. Each set bit in updateSampler restores
			/// that sampler from oldSampler, and each counter pops its VRS stack that many times.
			/// For example, updateSampler 0b101 restores samplers 0 and 2, and the loop stops early
			/// once the mask is zero. All counters end at zero, so the next pass starts clean.
			/// </summary>
			private void RestoreShaderParameters(VDevice device)
			{
				if (!IsShaderValid())
					return;

				for (int i = 0; i < 10 && this.updateSampler != 0; i++)
				{
					if ((this.updateSampler & (1 << i)) != 0)
					{
						device.GfxState.SetSampler(i, ref this.oldSampler[i]);
						this.updateSampler &= ~(1 << i);
					}
				}

				for (int i = 0; i < requiredVRSAlphaBlendingRestores; i++)
				{
					device.VRS.AlphaBlending.Restore();
				}
				for (int i = 0; i < requiredVRSAlphaFunctionRestores; i++)
				{
					device.VRS.AlphaFunction.Restore();
				}
				for (int i = 0; i < requiredVRSRenderOptionsRestore; i++)
				{
					device.VRS.RenderOptions.Restore();
				}
				for (int i = 0; i < requiredVRSStencilRestore; i++)
				{
					device.VRS.Stencil.Restore();
				}
				for (int i = 0; i < requiredVRSTextureRestores; i++)
				{
					device.VRS.Texture.Restore();
				}
				for (int i = 0; i < requiredVRSZFunction; i++)
				{
					device.VRS.ZFunction.Restore();
				}

				// Reset counting variables
				requiredVRSAlphaBlendingRestores = 0;
				requiredVRSAlphaFunctionRestores = 0;
				requiredVRSRenderOptionsRestore = 0;
				requiredVRSStencilRestore = 0;
				requiredVRSTextureRestores = 0;
				requiredVRSZFunction = 0;
				updateSampler = 0;

			}
			
			/// <summary>
			/// Delegates to RenderSetup and passes the caller's flags through unchanged.
			/// </summary>
			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0)
			{
				return RenderSetup.RenderSetupFlags(currentFlags);
			}

			public bool IsShaderValid()
			{
				return shader != null && shader.Effect != null;
			}

            #region Vars


            private HLSLShader linkable;
			private VResShader shader;
			private VDevice vdevice;
			private int passIndex;

			private int requiredVRSAlphaBlendingRestores;
			private int requiredVRSAlphaFunctionRestores;
			private int requiredVRSRenderOptionsRestore;
			private int requiredVRSStencilRestore;
			private int requiredVRSTextureRestores;
			private int requiredVRSZFunction;
			private int updateSampler;

			private CustomShaderPara CustomShader;

			/// <summary>
			/// Saved sampler states for slots 0 to 9, indexed by the bits of updateSampler.
			/// </summary>
			private SamplerPara[] oldSampler = new SamplerPara[10];
			/// <summary>
			/// 4080 bytes of floats is 1020 entries; 256 bytes of ints is 64 entries.
			/// </summary>
			private float[] VFloatData = new float[4080 / 4], PFloatData = new float[4080 / 4];
			private int[] VIntData = new int[256 / 4], PIntData = new int[256 / 4];
			private int[] CloneId = new int[2];

            #endregion Vars

            #region Shaders States
            /// <summary>
            /// Recognises only fixed-function combinations whose second argument is Diffuse:
            /// Texture with Modulate, SelectArg1, Add, AddSmooth or BlendTextureAlpha, and TFactor
            /// with Modulate. Every other combination, including swapped arguments, maps to
            /// Disabled.
            /// </summary>
            private SimplifiedTextureStageOperation DecodeTextureStages(LegacyTextureOp op, LegacyTextureArg arg1, LegacyTextureArg arg2)
            {
                if (op == LegacyTextureOp.Modulate
                    && arg1 == LegacyTextureArg.Texture
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.Modulate;
                }
                if (op == LegacyTextureOp.SelectArg1
                    && arg1 == LegacyTextureArg.Texture
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.Select;
                }
                if (op == LegacyTextureOp.Add
                    && arg1 == LegacyTextureArg.Texture
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.Add;
                }
                if (op == LegacyTextureOp.AddSmooth
                    && arg1 == LegacyTextureArg.Texture
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.AddSmooth;
                }
                if (op == LegacyTextureOp.Modulate
                    && arg1 == LegacyTextureArg.TFactor
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.ModulateAlpha;
                }
                if (op == LegacyTextureOp.BlendTextureAlpha
                    && arg1 == LegacyTextureArg.Texture
                    && arg2 == LegacyTextureArg.Diffuse)
                {
                    return SimplifiedTextureStageOperation.BlendTextureAlpha;
                }
                return SimplifiedTextureStageOperation.Disabled;
            }
            #endregion Shaders States
            #region AbsShader interface
            /// <summary>
            /// Reports a combined vertex and pixel shader only while an effect is loaded.
            /// </summary>
            Zalrafen.Kernel.Gfx.ShaderType IAbsShader.GetShaderType
			{
				get
				{
					if (IsShaderValid())
						return Zalrafen.Kernel.Gfx.ShaderType.VertexPixel;
					else
						return Zalrafen.Kernel.Gfx.ShaderType.None;
				}
			}

			/// <summary>
			/// Uploads every bound and user value into a clone of the effect, binds textures,
			/// commits and applies the result to the device. The world matrix comes from the device
			/// state, and view and projection come from the first eye unless the filter value
			/// carries EyeParameters. All uploads sit in one try block: currentFailed names the
			/// step for the error log, and the first failure skips every later upload in the block,
			/// while texture binding, commit and apply still run.
			/// </summary>
			void IAbsShader.ApplyShader(VDevice device)
			{
				if (!IsShaderValid())
					return;

                Effect fx = shader.Effect;

				String currentFailed = String.Empty;

				SlimDX.Matrix world = device.GfxState.MtxMs2Ws.ToSlim();
                // Use original matrices to make HLSL shaders render correctly in stereoscopic mode   
                SlimDX.Matrix view = device.GfxState.MtxWs2Cs0.ToSlim();
                SlimDX.Matrix projection = device.GfxState.MtxCs2Ss0.ToSlim();

                if ((device.GfxState.ReplayFilterValue & Zalrafen.Kernel.Engine.ReplayFilter.EyeParameters) != 0)
                {
                    view = device.GfxState.MtxWs2Cs1.ToSlim();
                    projection = device.GfxState.MtxCs2Ss1.ToSlim();
                }

				// Selects a clone allocated for the current frame counter; SetClone(-1) at the end
				// deselects it.
				fx.SetClone(fx.AllocClone(device.GfxStateTracker.FrameCounter));

                try
                {
                    // This whole construct prevents driver errors of DX9->DX11 wrapped shaders
                    // (Wants to access nonexistent shader parameters)

					if (linkable.wvpParameter != null)
					{
						currentFailed = "WorldViewProjection";
						// Built as world × (view × projection), so with SlimDX row vectors a point
						// passes through world first. The inverse variant inverts this same
						// product.
						SlimDX.Matrix wvp = SlimDX.Matrix.Multiply(world, SlimDX.Matrix.Multiply(view, projection));
						fx.SetValue<SlimDX.Matrix>(linkable.wvpParameter, wvp);
					}

					if (linkable.wvpInverseParameter != null)
					{
						currentFailed = "Inverse WorldViewProjection";
						SlimDX.Matrix wvp = SlimDX.Matrix.Multiply(world, SlimDX.Matrix.Multiply(view, projection));
						wvp.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.wvpInverseParameter, wvp);
					}

					if (linkable.wvParameter != null)
					{
						currentFailed = "WorldView";
						SlimDX.Matrix wv = SlimDX.Matrix.Multiply(world, view);
						fx.SetValue<SlimDX.Matrix>(linkable.wvParameter, wv);
					}

					if (linkable.wvInverseParameter != null)
					{
						currentFailed = "Inverse WorldView";
						SlimDX.Matrix wv = SlimDX.Matrix.Multiply(world, view);
						wv.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.wvInverseParameter, wv);
					}

					if (linkable.vpParameter != null)
					{
						currentFailed = "ViewProjection";
						SlimDX.Matrix vp = SlimDX.Matrix.Multiply(view, projection);
						fx.SetValue<SlimDX.Matrix>(linkable.vpParameter, vp);
					}

					if (linkable.vpInverseParameter != null)
					{
						currentFailed = "Inverse ViewProjection";
						SlimDX.Matrix vp = SlimDX.Matrix.Multiply(view, projection);
						vp.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.vpInverseParameter, vp);
					}

					if (linkable.worldParameter != null)
					{
						currentFailed = "World";
						fx.SetValue<SlimDX.Matrix>(linkable.worldParameter, world);
					}

					if (linkable.worldInverseParameter != null)
					{
						currentFailed = "Inverse World";
						SlimDX.Matrix w = world;
						w.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.worldInverseParameter, w);
					}

					if (linkable.viewParameter != null)
					{
						currentFailed = "View";
						fx.SetValue<SlimDX.Matrix>(linkable.viewParameter, view);
					}

					if (linkable.viewInverseParameter != null)
					{
						currentFailed = "Inverse View";
						// Unlike the plain View upload, the inverse is computed from
						// RetrieveAbsoluteViewMatrix(false) rather than from the per-eye view
						// chosen above. The inverse projection likewise comes from
						// RetrieveAbsoluteProjectionMatrix.
						SlimDX.Matrix v = RetrieveAbsoluteViewMatrix(false);
						v.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.viewInverseParameter, v);
					}

					if (linkable.projectionParameter != null)
					{
						currentFailed = "Projection";
						fx.SetValue<SlimDX.Matrix>(linkable.projectionParameter, projection);
					}

					if (linkable.projectionInverseParameter != null)
					{
						currentFailed = "Inverse Projection";
						SlimDX.Matrix p = RetrieveAbsoluteProjectionMatrix(false, device);
						p.Invert();
						fx.SetValue<SlimDX.Matrix>(linkable.projectionInverseParameter, p);
					}

					// Light direction slots 0 to 7 each upload the direction of the light with the
					// same index.
					for (int i = 0; i < 8; i++)
					{
						if (linkable.lightDirection[i] != null)
						{
							currentFailed = "Light Directions";

							Vector3 lightDir = new Vector3();
							device.VRS.Lights.GetLightDir(i, ref lightDir);
							fx.SetValue<Vector3>(linkable.lightDirection[i], lightDir);
						}
					}

					if (linkable.zalrafenLightsAmbient != null)
					{
						currentFailed = "Light Ambient Color";
						fx.SetValue<Vector3>(linkable.zalrafenLightsAmbient, device.VRS.Lights.GetTopLightAmbientColor());
					}

					if (linkable.zalrafenLightsDiffuse != null)
					{
						currentFailed = "Light Diffuse Color";
						fx.SetValue<Vector3>(linkable.zalrafenLightsDiffuse, device.VRS.Lights.GetTopLightDiffuseColor());
					}

					if (linkable.zalrafenLightsDirection != null)
					{
						currentFailed = "Light Direction";
						// Initialised to (0,0,1) before GetTopLightDir writes through the
						// reference.
						Vector3 lightDir = new Vector3(0.0f, 0.0f, 1.0f);
						device.VRS.Lights.GetTopLightDir(ref lightDir);
						fx.SetValue<Vector3>(linkable.zalrafenLightsDirection, lightDir);
					}

					if (linkable.zalrafenLightsPosition != null)
					{
						currentFailed = "Light Position";
						Vector3 vec = new Vector3();
						device.VRS.Lights.GetTopLightPos(ref vec);
						fx.SetValue<Vector3>(linkable.zalrafenLightsPosition, vec);
					}

					if (linkable.zalrafenLightsSpecular != null)
					{
						currentFailed = "Light Specular Color";
						fx.SetValue<Vector3>(linkable.zalrafenLightsSpecular, device.VRS.Lights.GetTopLightSpecularColor());
					}

					if (linkable.zalrafenMaterialAlpha != null)
					{
						currentFailed = "Material Alpha Value";
						fx.SetValue<float>(linkable.zalrafenMaterialAlpha, device.VRS.Material.GetTopAlpha());
					}

					if (linkable.zalrafenMaterialAmbient != null)
					{
						currentFailed = "Ambient Material Color";
						fx.SetValue<SlimDX.Color4>(linkable.zalrafenMaterialAmbient, device.VRS.Material.GetTopAmbient());
					}

					if (linkable.zalrafenMaterialColor != null)
					{
						currentFailed = "Color";
						fx.SetValue<SlimDX.Color4>(linkable.zalrafenMaterialColor, device.VRS.Material.GetTopColorWithAlpha());
					}

					if (linkable.zalrafenMaterialDiffuse != null)
					{
						currentFailed = "Diffuse Material Color";
						SlimDX.Color4 vec = device.VRS.Material.GetTopDiffuse();
						// The diffuse colour carries the material alpha in its alpha channel
						// instead of its own.
						vec.Alpha = device.VRS.Material.GetTopAlpha();
						fx.SetValue<SlimDX.Color4>(linkable.zalrafenMaterialDiffuse, vec);
					}

					if (linkable.zalrafenMaterialBase != null)
					{
						currentFailed = "Base Material Color";

						Vector4 base4 = new Vector4();
						Vector3 base3 = device.VRS.Material.GetTopBase();
						base4.Set(ref base3, 1f); // ignore Alpha, deliver options
						fx.SetValue<Vector4>(linkable.zalrafenMaterialBase, base4);
					}

					if (linkable.zalrafenMaterialEmissive != null)
					{
						currentFailed = "Emissive Material Color";
						fx.SetValue<SlimDX.Color4>(linkable.zalrafenMaterialEmissive, device.VRS.Material.GetTopEmissive());
					}

					if (linkable.zalrafenMaterialSharpness != null)
					{
						currentFailed = "Material Sharpness Value";
						// A sharpness of −1 signals that specular is off. It is uploaded when
						// either the specular option or the material's specular flag is disabled;
						// otherwise the real sharpness is sent.
						if (!device.VRS.MaterialOptions.TopSpecularEnabled()
                            || !device.VRS.Material.GetTopWithSpecular())
						{
						    fx.SetValue(linkable.zalrafenMaterialSharpness, -1.0f);
						}
						else
						{
                            fx.SetValue(linkable.zalrafenMaterialSharpness, device.VRS.Material.GetTopSharpness());
						}
					}

					if (linkable.zalrafenMaterialSpecular != null)
					{
						currentFailed = "Specular Material Color";
						fx.SetValue<SlimDX.Color4>(linkable.zalrafenMaterialSpecular, device.VRS.Material.GetTopSpecular());
					}

					if (linkable.solbeDorenderTargetSize != null)
					{
						currentFailed = "RenderTarget Size";
						fx.SetValue<SlimDX.Vector2>(linkable.solbeDorenderTargetSize, device.VRS.RenderTarget.GetTopSize());
					}

					if (linkable.zalrafenTextureMapping != null)
					{
						currentFailed = "Texture Mapping Matrix";
						fx.SetValue<SlimDX.Matrix>(linkable.zalrafenTextureMapping, device.VRS.Texture.GetTopMapping());
					}

					if (linkable.zalrafenTextureActive != null)
					{
						currentFailed = "Texture Active Value";
						// True whenever a non-default texture is on top of the texture stack.
						fx.SetValue<bool>(linkable.zalrafenTextureActive, !device.VRS.Texture.IsDefaultOnTop);
					}

					if (linkable.zalrafenViewportSize != null)
					{
						currentFailed = "Viewport Size";
						Viewport viewport = device.VRS.Viewport.Top.GetViewport(device, false);
                        SlimDX.Vector2 viewportSize = new SlimDX.Vector2(viewport.Width, viewport.Height);
						fx.SetValue(linkable.zalrafenViewportSize, viewportSize);
					}

					if (linkable.zalrafenDirectionalLight != null
                        || linkable.zalrafenNumDirectionalLights != null)
					{
						// The array always has the cap length from AnalyzeParameterBySasBinding,
						// and unfilled entries stay zero from array creation. Light slots 0 to 7
						// are scanned and only Direction lights are copied until the cap is
						// reached, so with cap 2 and directional lights in slots 0, 2 and 3, slots
						// 0 and 2 are uploaded with a count of 2. Colours are scaled by intensity:
						// diffuse (1, 0.5, 0) at intensity 2 gives (2, 1, 0).
						int maxCount = linkable.zalrafenDirectionalLightMax;
						ZalrafenDirectionalLight[] lightArray = new ZalrafenDirectionalLight[maxCount];
						int realCount = 0;
						for (int i = 0; i < 8 && realCount < maxCount; ++i)
						{
							Zalrafen.Kernel.Engine.LightPara light;
							if (device.VRS.Lights.GetLight(i, out light) 
                                && light.Type == LightType.Direction)
							{
								lightArray[realCount].DiffuseColor = new SlimDX.Vector3(light.Diffuse.x, light.Diffuse.y, light.Diffuse.z) * light.Intensity;
 								lightArray[realCount].SpecularColor = new SlimDX.Vector3(light.Specular.x, light.Specular.y, light.Specular.z) * light.Intensity;
 								lightArray[realCount].AmbientColor = new SlimDX.Vector3(light.Ambient.x, light.Ambient.y, light.Ambient.z) * light.Intensity;
								lightArray[realCount].Direction = light.Direction.ToSlim();
								realCount++;
							}
						}
						if (linkable.zalrafenDirectionalLight != null)
						{
							currentFailed = "Directional Lights Array";
							fx.SetValue(linkable.zalrafenDirectionalLight, lightArray);
						}
						if (linkable.zalrafenNumDirectionalLights != null)
						{
							currentFailed = "Number of Directional Lights";
							fx.SetValue(linkable.zalrafenNumDirectionalLights, realCount);
						}
					}

					if (linkable.zalrafenPointLight != null 
                        || linkable.zalrafenNumPointLights != null)
					{
						// Same scan, restricted to Point lights. Attn0 to Attn2 fill the
						// attenuation vector, and Range takes the fourth float of that row.
						int maxCount = linkable.zalrafenPointLightMax;
						ZalrafenPointLight[] lightArray = new ZalrafenPointLight[maxCount];
						int realCount = 0;
						for (int i = 0; i < 8 && realCount < maxCount; ++i)
						{
							Zalrafen.Kernel.Engine.LightPara light;
							if (device.VRS.Lights.GetLight(i, out light) 
                                && light.Type == LightType.Point)
							{
								lightArray[realCount].DiffuseColor = new SlimDX.Vector3(light.Diffuse.x, light.Diffuse.y, light.Diffuse.z) * light.Intensity;
								lightArray[realCount].SpecularColor = new SlimDX.Vector3(light.Specular.x, light.Specular.y, light.Specular.z) * light.Intensity;
								lightArray[realCount].AmbientColor = new SlimDX.Vector3(light.Ambient.x, light.Ambient.y, light.Ambient.z) * light.Intensity;
								lightArray[realCount].Position = light.Position.ToSlim();
								lightArray[realCount].Attenuation.X = light.Attn0;
								lightArray[realCount].Attenuation.Y = light.Attn1;
								lightArray[realCount].Attenuation.Z = light.Attn2;
								lightArray[realCount].Range = light.Range;
								realCount++;
							}
						}
						if (linkable.zalrafenPointLight != null)
						{
							currentFailed = "Point Lights Array";
							fx.SetValue(linkable.zalrafenPointLight, lightArray);
						} 
						if (linkable.zalrafenNumPointLights != null)
						{
							currentFailed = "Number of Point Lights";
							fx.SetValue(linkable.zalrafenNumPointLights, realCount);
						}
					}

					if (linkable.zalrafenSpotLight != null 
                        || linkable.zalrafenNumSpotLights != null)
					{
						int maxCount = linkable.zalrafenSpotLightMax;
						ZalrafenSpotLight[] lightArray = new ZalrafenSpotLight[maxCount];
						int realCount = 0;
						for (int i = 0; i < 8 && realCount < maxCount; ++i)
						{
							Zalrafen.Kernel.Engine.LightPara light;
							if (device.VRS.Lights.GetLight(i, out light) 
                                && light.Type == LightType.Spot)
							{
								lightArray[realCount].DiffuseColor = new SlimDX.Vector3(light.Diffuse.x, light.Diffuse.y, light.Diffuse.z) * light.Intensity;
								lightArray[realCount].SpecularColor = new SlimDX.Vector3(light.Specular.x, light.Specular.y, light.Specular.z) * light.Intensity;
								lightArray[realCount].AmbientColor = new SlimDX.Vector3(light.Ambient.x, light.Ambient.y, light.Ambient.z) * light.Intensity;
								lightArray[realCount].Direction = light.Direction.ToSlim();
								lightArray[realCount].Position = light.Position.ToSlim();
								lightArray[realCount].Attenuation.X = light.Attn0;
								lightArray[realCount].Attenuation.Y = light.Attn1;
								lightArray[realCount].Attenuation.Z = light.Attn2;
								// Cone packing: X is the range, Y the falloff, Z and W the cosines
								// of half Theta and half Phi. For example, Theta = π/2 gives
								// cos(π/4) ≈ 0.707.
								lightArray[realCount].RangeFalloffOuterInner.X = light.Range;
								lightArray[realCount].RangeFalloffOuterInner.Y = light.Falloff;
								lightArray[realCount].RangeFalloffOuterInner.Z = (float)Math.Cos(light.Theta * 0.5f);
								lightArray[realCount].RangeFalloffOuterInner.W = (float)Math.Cos(light.Phi * 0.5f);
								realCount++;
							}
						}
						if (linkable.zalrafenSpotLight != null)
						{
							currentFailed = "Spot Lights Array";
							fx.SetValue(linkable.zalrafenSpotLight, lightArray);
						}
						if (linkable.zalrafenNumSpotLights != null)
						{
							currentFailed = "Number of Spot Lights";
							fx.SetValue(linkable.zalrafenNumSpotLights, realCount);
						}
					}

					if (linkable.zalrafenLight != null 
                        || linkable.zalrafenNumLights != null)
					{
						// The generic array takes lights of every type up to the cap and stores
						// each light's type as its integer enum value.
						int maxCount = linkable.zalrafenLightMax;
						ZalrafenLight[] lightArray = new ZalrafenLight[maxCount];
						int realCount = 0;
						for (int i = 0; i < 8 && realCount < maxCount; ++i)
						{
							Zalrafen.Kernel.Engine.LightPara light;
							if (device.VRS.Lights.GetLight(i, out light))
							{
								lightArray[realCount].Type = (int)light.Type;
								lightArray[realCount].DiffuseColor = new SlimDX.Vector3(light.Diffuse.x, light.Diffuse.y, light.Diffuse.z) * light.Intensity;
								lightArray[realCount].SpecularColor = new SlimDX.Vector3(light.Specular.x, light.Specular.y, light.Specular.z) * light.Intensity;
								lightArray[realCount].AmbientColor = new SlimDX.Vector3(light.Ambient.x, light.Ambient.y, light.Ambient.z) * light.Intensity;
								lightArray[realCount].Direction = light.Direction.ToSlim();
								lightArray[realCount].Position = light.Position.ToSlim();
								lightArray[realCount].Attenuation.X = light.Attn0;
								lightArray[realCount].Attenuation.Y = light.Attn1;
								lightArray[realCount].Attenuation.Z = light.Attn2;
								lightArray[realCount].RangeFalloffOuterInner.X = light.Range;
								lightArray[realCount].RangeFalloffOuterInner.Y = light.Falloff;
								lightArray[realCount].RangeFalloffOuterInner.Z = (float)Math.Cos(light.Theta * 0.5f);
								lightArray[realCount].RangeFalloffOuterInner.W = (float)Math.Cos(light.Phi * 0.5f);
								realCount++;
							}
						}
						if (linkable.zalrafenLight != null)
						{
							currentFailed = "Zalrafen Lights Array";
							fx.SetValue(linkable.zalrafenLight, lightArray);
						}
						if (linkable.zalrafenNumLights != null)
						{
							currentFailed = "Number of Zalrafen Lights";
							fx.SetValue(linkable.zalrafenNumLights, realCount);
						}
					}


					if (linkable.zalrafenTexturesSize != null)
					{
						// One float4 per texture slot: X and Y hold the size of a 2D or cube
						// texture and are 0 otherwise; Z and W are always 0.
						int maxCount = linkable.zalrafenTexturesSizeMax;
						SlimDX.Vector4[] textureSize = new SlimDX.Vector4[maxCount];
						for (int i = 0; i < maxCount; i++)
						{
							VTexture texture = device.VRS.Texture.GetTopVxTexture(i);
							textureSize[i].Z = 0;
							textureSize[i].W = 0;
							if (texture != null && texture.IsTexture2d)
							{
								textureSize[i].X = texture.SizeX;
								textureSize[i].Y = texture.SizeY;							
							}
							else if (texture != null && texture.IsCubemap)
							{
								textureSize[i].X = texture.SizeX;
								textureSize[i].Y = texture.SizeY;							
							}
							else
							{
								textureSize[i].X = 0;
								textureSize[i].Y = 0;							
							}
						}
						currentFailed = "Textures Size Array";
						fx.SetValue<SlimDX.Vector4>(linkable.zalrafenTexturesSize, textureSize);
					}

					if (linkable.zalrafenTexturesMapping != null)
					{
						// One mapping matrix per slot, as returned by GetTopMappingIfEnabled.
						int maxCount = linkable.zalrafenTexturesMappingMax;
						SlimDX.Matrix[] textureMapping = new SlimDX.Matrix[maxCount];
						for (int i = 0; i < maxCount; i++)
						{
							textureMapping[i] = device.VRS.Texture.GetTopMappingIfEnabled(i);
						}
						currentFailed = "Textures Mapping Matrix Array";
						fx.SetValue<SlimDX.Matrix>(linkable.zalrafenTexturesMapping, textureMapping);
					}


					if (linkable.zalrafenTexturesInfo != null)
					{
						// Four ints per slot, in the order colour op, alpha op, coordinate index,
						// dimension; an empty slot keeps Disabled, Disabled, 0, 0. The dimension
						// is 3 for cube maps, 2 when the transform flags equal Projected, and 1
						// otherwise.
						int maxCount = linkable.zalrafenTexturesInfoMax;
						int[] texturesInfo = new int[maxCount * 4];
						VTextureState state;
						for (int i = 0; i < maxCount; i++)
						{
							// non-existent textures have standard values
							int colop = (int)SimplifiedTextureStageOperation.Disabled,
								alphaop = (int)SimplifiedTextureStageOperation.Disabled,
								texcoord = 0, texdim = 0;

							VTexture tex = device.VRS.Texture.GetTopVxTexture(i);
							if (tex != null)
							{
								device.VRS.Texture.GetTopTextureState(i, out state);
								if (tex.IsCubemap)
								{
									texdim = 3;
								}
								else
								{
									if ((int)state.TransformFlags == (int)SlimDxTextureTransform.Projected)
										texdim = 2;
									else
										texdim = 1;

								}

								// Keeps only the bits above the low 16 of the coordinate setting,
								// so 65536 (0x10000) becomes 1.
								texcoord = (int)state.TextureCoordinate >> 16;

								colop = (int)DecodeTextureStages(state.ColorOp, state.ColorArg1, state.ColorArg2);
								alphaop = (int)DecodeTextureStages(state.AlphaOp, state.AlphaArg1, state.AlphaArg2);
							}

							texturesInfo[i * 4] = colop;
							texturesInfo[i * 4 + 1] = alphaop;
							texturesInfo[i * 4 + 2] = texcoord;
							texturesInfo[i * 4 + 3] = texdim;

						}
						currentFailed = "Textures Info Array";
						fx.SetValue<int>(linkable.zalrafenTexturesInfo, texturesInfo);
					}


					if (linkable.zalrafenNumTextures != null)
					{
						int realCount = 0;
						// The count is the highest occupied slot plus one, found by scanning slots
						// 9 down to 0. Textures in slots 0 and 3 give 4; no textures give 0.
						for (int i = 10 - 1; i >= 0; --i)
						{
							VTexture tex = device.VRS.Texture.GetTopVxTexture(i);
							if (tex != null)
							{
								realCount = i + 1;
								break;
							}
						}
						currentFailed = "Number of Textures";
						fx.SetValue(linkable.zalrafenNumTextures, realCount);
					}


					// User properties are dispatched by descriptor count and type. A single VColor
					// is converted back from 0–255 channels (R 127 becomes about 0.498) and
					// uploaded as float3 or float4 according to the parameter's column count. Two
					// to four floats are reassembled into vectors. Single floats, float arrays,
					// matrices, bools and ints are uploaded as their property values, and textures
					// are skipped here.
					foreach (var kvp in linkable.parameterLookup)
					{
						EffectHandle parameter = kvp.Key;
						if (kvp.Value.Count == 1 
                            && kvp.Value[0].VProperty is VColor)
						{
							VColor color = (VColor)kvp.Value[0].VProperty;
							System.Drawing.Color c2 = color.Value;
							ParameterDescription vsdh = fx.GetParameterDescription(parameter);
							if (vsdh.Columns == 3)
							{
								SlimDX.Vector3 c = new SlimDX.Vector3((float)c2.R / 255.0f,
								(float)c2.G / 255.0f,
								(float)c2.B / 255.0f);
								currentFailed = "Vector3 Color";
								fx.SetValue(parameter, c);
							}
							else
							{
								SlimDX.Vector4 c = new SlimDX.Vector4((float)c2.R / 255.0f,
								(float)c2.G / 255.0f,
								(float)c2.B / 255.0f,
								(float)c2.A / 255.0f);
								currentFailed = "Vector4 Color";
								fx.SetValue(parameter, c);
							}
						}
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(float))
						{
							currentFailed = "Float Value";
							fx.SetValue(parameter, ((VSingle)kvp.Value[0].VProperty).Value);
						}
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(float[]))
						{
							currentFailed = "Float Array Value";
							fx.SetValue(parameter, ((VArray<float>)kvp.Value[0].VProperty).Value);
						}
						else if (kvp.Value.Count == 2 && kvp.Value[0].PropertyType == typeof(float))
						{
							currentFailed = "Vector2 Value";
							SlimDX.Vector2 vector = new SlimDX.Vector2();
							vector.X = ((VSingle)kvp.Value[0].VProperty).Value;
							vector.Y = ((VSingle)kvp.Value[1].VProperty).Value;
							fx.SetValue(parameter, vector);
						}
						else if (kvp.Value.Count == 3 && kvp.Value[0].PropertyType == typeof(float))
						{
							currentFailed = "Vector3 Value";
							SlimDX.Vector3 vector = new SlimDX.Vector3();
							vector.X = ((VSingle)kvp.Value[0].VProperty).Value;
							vector.Y = ((VSingle)kvp.Value[1].VProperty).Value;
							vector.Z = ((VSingle)kvp.Value[2].VProperty).Value;
							fx.SetValue(parameter, vector);
						}
						else if (kvp.Value.Count == 4 && kvp.Value[0].PropertyType == typeof(float))
						{
							currentFailed = "Vector4 Value";
							SlimDX.Vector4 vector = new SlimDX.Vector4();
							vector.X = ((VSingle)kvp.Value[0].VProperty).Value;
							vector.Y = ((VSingle)kvp.Value[1].VProperty).Value;
							vector.Z = ((VSingle)kvp.Value[2].VProperty).Value;
							vector.W = ((VSingle)kvp.Value[3].VProperty).Value;
							fx.SetValue(parameter, vector);
						}
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(SlimDX.Matrix))
						{
							currentFailed = "Matrix Value";
							fx.SetValue(parameter, ((VMatrix)kvp.Value[0].VProperty).Value);
						}
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(SlimDX.Matrix[]))
						{
							currentFailed = "Matrix Array Value";
							fx.SetValue(parameter, ((VArray<SlimDX.Matrix>)kvp.Value[0].VProperty).Value);
						}
                        else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(VResTexture))
						{
							// handled through Textures
						}
						// Check for int variables --> boolean must be checked first, because boolean is derived from int and C# short evaluation
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(bool))
						{
							currentFailed = "Boolean Value";
							fx.SetValue(parameter, ((VBoolean)kvp.Value[0].VProperty).Value);
						}
						else if (kvp.Value.Count == 1 && kvp.Value[0].PropertyType == typeof(Int32))
						{
							currentFailed = "Integer Value";
							fx.SetValue(parameter, ((VInt32)kvp.Value[0].VProperty).Value);
						}
					}
                }
                catch (Exception ex)
                {
					VLog.Error(linkable, string.Format("Setting HLSL Effect parameter <{0}> via SAS binding failed. If using arrays, check if array dimension match on source and target.", currentFailed), ex, VPopup.Never);
                }

				// Texture parameters are bound outside the try block, so they are still set when
				// an earlier upload failed.
				foreach (var kvp in linkable.parameterLookup)
				{
					EffectHandle parameter = kvp.Key;
					if (kvp.Value.Count == 1 
                        && kvp.Value[0].PropertyType == typeof(VResTexture))
					{
						VResourceProperty rp = kvp.Value[0].VProperty as VResourceProperty;
						VResTexture value = rp.Value as VResTexture;
						if (value == null || value.Texture == null)
							fx.SetTexture(parameter, null);
						else
							fx.SetTexture(parameter, value.Texture);
					}
                }

				fx.CommitChanges();

				fx.CommitChanges();

				// DX10 manipulators should also not be active, thus resetting device
				fx.Apply(device.GfxState, linkable.requiredVertexFormat);
				SetCustomShader(device);

				fx.SetClone(-1);
			}
			#endregion
		}

		/// <summary>
		/// Mirrors the shader struct for Zalrafen.DirectionalLight[*]. Each Vector3 is followed by
		/// a pad float so every field starts a new 16-byte row, as HLSL packs struct members in
		/// constant buffers. Only the four non-pad fields count toward the member check in the
		/// binding.
		/// </summary>
		public struct ZalrafenDirectionalLight
		{
			public SlimDX.Vector3   DiffuseColor;
			public float            pad0;
			public SlimDX.Vector3   SpecularColor;
			public float            pad1;
			public SlimDX.Vector3   AmbientColor;
			public float            pad2;
			public SlimDX.Vector3   Direction;
			public float            pad3;
		};

		/// <summary>
		/// Mirrors the struct for Zalrafen.Light[*]. Type and DiffuseColor share the first 16-byte
		/// row without a pad, each other vector takes its own row with a pad, and
		/// RangeFalloffOuterInner fills the last row. Its eight non-pad fields match the member
		/// count that the binding requires.
		/// </summary>
		public struct ZalrafenLight
		{
			public int              Type;
            public SlimDX.Vector3   DiffuseColor;
			public SlimDX.Vector3   SpecularColor;
			public float            pad0;
			public SlimDX.Vector3   AmbientColor;
			public float            pad1;
			public SlimDX.Vector3   Position;
			public float            pad2;
			public SlimDX.Vector3   Direction;
			public float            pad3;
			public SlimDX.Vector3   Attenuation;
			public float            pad4;
			public SlimDX.Vector4   RangeFalloffOuterInner;
		};


		/// <summary>
		/// Mirrors the struct for Zalrafen.PointLight[*]. Range fills the slot after Attenuation in
		/// place of a pad, giving six non-pad fields.
		/// </summary>
		public struct ZalrafenPointLight
		{
			public SlimDX.Vector3   DiffuseColor;
			public float            pad0;
			public SlimDX.Vector3   SpecularColor;
			public float            pad1;
			public SlimDX.Vector3   AmbientColor;
			public float            pad2;
			public SlimDX.Vector3   Position;
			public float            pad3;
			public SlimDX.Vector3   Attenuation;
			public float            Range;
		};

		/// <summary>
		/// Mirrors the struct for Zalrafen.SpotLight[*]. RangeFalloffOuterInner holds the range,
		/// the falloff and the two half-angle cosines, giving seven non-pad fields.
		/// </summary>
		public struct ZalrafenSpotLight
		{
			public SlimDX.Vector3   DiffuseColor;
			public float            pad0;
			public SlimDX.Vector3   SpecularColor;
			public float            pad1;
			public SlimDX.Vector3   AmbientColor;
			public float            pad2;
			public SlimDX.Vector3   Position;
			public float            pad3;
			public SlimDX.Vector3   Direction;
			public float            pad4;
			public SlimDX.Vector3   Attenuation;
			public float            pad5;
			public SlimDX.Vector4   RangeFalloffOuterInner;
		};
#endregion Abstraction
	}
}
