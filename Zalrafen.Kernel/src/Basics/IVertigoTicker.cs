using System.Collections;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// A ticker whose items carry values for the properties of the nodes it drives.
    /// </summary>
    public interface IVertigoTicker
    {
        /// <summary>
        /// Maps each driven node's name to a table of its browsable properties by name.
        /// </summary>
        Hashtable GetVirtualPropertyNames();
    }
}
