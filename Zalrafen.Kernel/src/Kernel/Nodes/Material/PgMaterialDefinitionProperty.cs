/*
 * Exposes a material definition taken from a referenced provider. Validate resolves the
 * MaterialRef controller into a cached provider when the A group is set, then raises BGroup.pg.
 * MaterialDefinition reads through that cache.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgMaterialDefinitionProperty : PgMaterialDefinitionSource, Basics.IReferencePG
    {
        [OrdinaryProperty(Category = "Material", BGroup = BGroup.A)]
        protected VController<IMaterialDefinitionProvider> MaterialRef;
        /// <summary>
        /// Stays null until a validation with the A group set; MaterialDefinition then yields null.
        /// </summary>
        IMaterialDefinitionProvider materialDefinitionProvider;

        public override IMaterialDefinition MaterialDefinition
        {
            get { return materialDefinitionProvider?.MaterialDefinition; }
        }

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return "";} }

        public PgMaterialDefinitionProperty(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                materialDefinitionProvider = MaterialRef.Value;
                groups |= BGroup.pg;
            }
        }

        /// <summary>
        /// Gives IReferencePG access to the controller property that holds the provider reference.
        /// </summary>
        public CModel.VProperty RefProperty
        {
            get { return MaterialRef; }
        }
    }
}
