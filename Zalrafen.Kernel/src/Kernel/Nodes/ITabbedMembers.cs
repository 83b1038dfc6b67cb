using System.Collections.Generic;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// An object whose members the editor shows in tabs: one tab per group, and the index of the
    /// tab shown (null when none is).
    /// </summary>
    public interface ITabbedMembers
    {
        IEnumerable<TabbedMemberGroup> Groups { get; }

        int? ActiveTab { get; set; }
    }
}
