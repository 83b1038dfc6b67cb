namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// Severity of a legacy entry in the class metadata (its "Severity" attribute, matched ignoring
    /// case; Error when absent). Fatal holds both bits, so masking with Fatal keeps the severity.
    /// </summary>
    public enum LegacySeverity
    {
        Warning = 1,
        Error = 2,
        Fatal = 3,
    }
}
