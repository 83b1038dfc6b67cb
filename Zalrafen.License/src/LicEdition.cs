using System;

namespace Zalrafen.License
{
    /// <summary>
    /// Licensed edition. The values are flags (EditionBrowsableAttribute combines them) and their
    /// numeric order matters: LicInfo compares editions with &lt; and &gt;=, so Express &lt;
    /// Professional &lt; Broadcast. ZalrafenStyle reads the number: 1 Express, 2 and 4 the two
    /// Professional kinds, 8 Broadcast.
    /// </summary>
    [Flags]
    public enum LicEdition
    {
        None = 0,
        Express = 0x1,
        Professional = 0x2,
        /// <summary>Professional in one-screen (PLE) mode, requested with -ple or -trial.</summary>
        _Professional_PLE = 0x4,
        Broadcast = 0x8,

        // Editions that other versions of the program name. No licence of this version grants
        // them, so a check for one of them never holds here.
        Basic = 0x10,
        BC = 0x20,
        EduPro = 0x40,
        Expression = 0x80,
        Free = 0x100,
        IK = 0x200,
        Master = 0x400,
        Node = 0x800,
        PRO = 0x1000,
        Preview = 0x2000,
        Prime = 0x4000,
        Pro = 0x8000,
        STD = 0x10000,
        Standard = 0x20000,
        Trial = 0x40000,
        VE = 0x80000,
        ViewOnly = 0x100000,

        /// <summary>
        /// Above every edition a licence grants, so a request for it is never met and the licence
        /// dialog opens (InitializeLicenseManager).
        /// </summary>
        Unavailable = 0x40000000
    }

    /// <summary>
    /// Licensed application. LicInfo compares the values, so the order is
    /// None &lt; Runtime &lt; RuntimeProject &lt; Designer. VerifiedLicense packs it into 4 bits.
    /// </summary>
    public enum LicApplication
    {
        None = 0,
        Runtime = 1,
        RuntimeProject = 2,
        Designer = 3
    }

    /// <summary>
    /// How a licence holds. VerifiedLicense ranks by it after edition and application, so among
    /// otherwise equal licences a full one sorts above a trial.
    /// </summary>
    public enum LicMode
    {
        None = 0,
        Temp = 1,
        PLE = 2,
        Full = 3
    }
}
