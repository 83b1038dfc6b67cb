/*
 * A plain grouping node: a single-linkable with no settings of its own and no input groups. Its
 * serialized form is only the base data followed by a version tag.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Native;

namespace Zalrafen.Basics
{
  [ClassIcon("Icons.Group.png", "Zalrafen.Designer")]
  [VToolBoxItem("Group", "", "Icons.Group.png", "Zalrafen.Designer")]
  [System.ComponentModel.Category("World")]
	[Sort(90)]
  public class Group : VSingleLinkable
	{
    protected override BGroup InputGroups { get { return BGroup.None; } }

		public Group(VSite site, string name)
      : base(site, name)
    {
		}

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // Only a version tag follows the base data, and Deserialize checks the same version, so any
      // added field must be written and read in both methods in the same order.
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
    }
		
	}
}
