// The namespaces the node files import beside Zalrafen.Kernel.CModel (MatrixMorph, MatrixSwitch,
// VectorTransform). Their types stand in Zalrafen.Kernel.CModel and Zalrafen.Kernel.Gfx; no type
// the code names is missing from these namespaces, so they are declared empty.
namespace Zalrafen.Kernel.CModel.Editing { }
namespace Zalrafen.Kernel.CModel.Enumeration { }
namespace Zalrafen.Kernel.CModel.Shared { }
// The namespace that Sys/TrackingOverrideHack.cs imports; it uses no type of it.
namespace Zalrafen.Kernel.Host { }
