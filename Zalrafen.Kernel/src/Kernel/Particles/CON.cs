namespace Zalrafen.Kernel.Particles
{
    /// <summary>
    /// Display names that particle source attributes share with the attributes they read
    /// (SourceAttr.Age and SourceAttr.Animation).
    /// </summary>
    internal static class CON
    {
        internal const string OLDAGE = "Age";
        internal const string ANIM = "Animation";
    }
}
