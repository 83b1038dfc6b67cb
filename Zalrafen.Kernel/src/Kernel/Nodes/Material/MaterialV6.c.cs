/*
 * A node that keeps a material definition in a property group and acts as its own material
 * provider through a controller output. The constructor picks the PgMaterialDefinition preset and
 * points MaterialRef at the node, and finishing deserialization sets that self-reference again.
 * Validation carries changes in group A on to output group a. Listing URIs and reloading textures
 * only happen when the group holds a PgMaterialDefinition.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Linq;

namespace Zalrafen.Kernel.Nodes.Material {
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Gfx;
	
	using Draw = System.Drawing;

	using N = MaterialV6;
	
	[Zalrafen.Kernel.CModel.CustomVerbsAttribute("Zalrafen.Designer.Wizards.MaterialV5CV, Zalrafen.Designer",
		typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
	[MetaData]
	public class MaterialV6C : VComponent, IMaterialDefinitionProvider, ISwitchableControllerInterface, IFinalDeserializationCallback,
		IDynamicIcon, IUriLoader, IUriUpdate, Zalrafen.Basics.IProviderNode, IHelpFilter
								{
												void IHelpFilter.Filter(HelpInfo helpInfo)
						{
							// N.FilterHelp decides for each tag whether its entry is hidden; when
							// the definition is not a PgMaterialDefinition, the as cast hands it
							// null.
							helpInfo.HideEntries((string tag) => N.FilterHelp(MaterialDefinition as PgMaterialDefinition, tag));
						}
						        #region Material (PropertyGroup)
        
        [OrdinaryProperty(Category = "Material")]
        [PropertyGroupOption(typeof(PgMaterialDefinition))]
        protected VGroupProperty<PgMaterialDefinitionSource>	Material;
        
        [OrdinaryProperty(Category = "Material", BGroup=BGroup.a)]
        protected VController<IMaterialDefinitionProvider> MaterialRef;
        
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }
        
        #endregion

		#region IMaterialDefinitionProvider Members

		public IMaterialDefinition MaterialDefinition => Material?.Value?.MaterialDefinition;

		public VProperty SourceProperty => Material;

		public VProperty OutputProperty => MaterialRef;

		#endregion
		
        public MaterialV6C(VSite site, string name)
            : base(site, name)
        {
			// New nodes start with the PgMaterialDefinition preset, shown expanded.
			Material.SelectPreset<PgMaterialDefinition>(null).Collapsed = false;
			// The node is its own provider, so whatever reads MaterialRef gets this instance's
			// MaterialDefinition.
			MaterialRef.Value = this;
        }

		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
		{
			// Sets the same self-reference on loaded nodes that the constructor sets on new ones.
			MaterialRef.Value = this;
		}

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // A change in input group A also flags output group a; other bits pass through as they
            // are.
            if ((groups & BGroup.A) != 0)
            {
                groups |= BGroup.a;
            }

            return groups;
        }

		#region IDynamicIcon Members

		Draw.Image IDynamicIcon.GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			// The class icon is used when there is no definition or it returns no image.
			return MaterialDefinition?.GetImage(classIconProvider, renderer) ?? classIconProvider.GetClassIcon(GetType());
		}
		#endregion

		#region IUriLoader Members

		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			if (Material.Value is PgMaterialDefinition)
			{
				var ret = new List<Uri>();

				base.GetResourceURIsFromPropertyGroups(uriManager, context, ret);

				return ret.ToArray();
			}
			// Other definition sources give null, not an empty array.
			return null;
		}
		#endregion

		#region IUriUpdate Members

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			// Always reports success; replaces only when test is not set.
			if (!test)
				base.ReplaceURIsInPropertyGroups(oldUri, newUri);

			return true;
		}

		void IUriUpdate.Reload()
		{
			if (Material.Value is PgMaterialDefinition)
			{
				ReloadPropertyGroupTextures();
			}
		}
		#endregion
	}
}
