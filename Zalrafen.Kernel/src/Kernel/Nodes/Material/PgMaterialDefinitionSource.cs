/*
 * Abstract property group whose subclasses expose a material definition; it stays expanded only
 * when its component is a MaterialV6 or MaterialV6C node.
 */
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public abstract class PgMaterialDefinitionSource : PropertyGroup
    {
        /// <summary>
        /// Each subclass chooses which definition it returns.
        /// </summary>
        public abstract IMaterialDefinition MaterialDefinition { get; }

        public override bool AlwaysExpanded
        {
            get
            {
                // Any other component type returns false.
                return Component is Zalrafen.Kernel.Nodes.Material.MaterialV6 || Component is Zalrafen.Kernel.Nodes.Material.MaterialV6C;
            }
        }

        public PgMaterialDefinitionSource(IGroupProperty groupProperty, PropertyGroupPreset preset) :
            base(groupProperty, preset)
        {
        }
    }
}
