namespace Zalrafen.Kernel
{
    /// <summary>
    /// The colour scheme that the licensed edition picks when the user's choice is "Automatic"
    /// (see <see cref="ZalrafenStyle"/>).
    /// </summary>
    public enum ZalrafenAutomaticScheme
    {
        Professional,
        ProfessionalPLE,
        Basic,
        Broadcast
    }
}
