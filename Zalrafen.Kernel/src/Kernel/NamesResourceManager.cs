using System.Reflection;
using System.Resources;

namespace Zalrafen.License.Names
{
    /// <summary>
    /// The resource manager that the metadata manager registers for each of its embedded
    /// "MetaData.*.xml" files: it reads the resources of that base name in the given assembly.
    /// </summary>
    public class NamesResourceManager : ResourceManager
    {
        public NamesResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
        {
        }
    }
}
