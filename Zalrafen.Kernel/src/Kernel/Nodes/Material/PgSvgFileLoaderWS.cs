/*
 * Concrete, metadata-tagged variant of PgSvgFileLoader whose constructor always passes true as the
 * base's third argument.
 */
namespace Zalrafen.Kernel.Nodes.Material
{
    using Zalrafen.Kernel.CModel;

    [MetaData]
    public class PgSvgFileLoaderWS : PgSvgFileLoader
    {
        public PgSvgFileLoaderWS(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset, true)
        {
        }
    }
}
