namespace Zalrafen.Kernel.Engine
{
    /// <summary>
    /// How a light's shadow is made (LightPara, ShadowPara): None is 0, so a cleared light casts none.
    /// </summary>
    public enum ShadowType
    {
        None = 0,
        /// <summary>The engine renders the shadow with the scene each frame.</summary>
        Dynamic = 1,
        /// <summary>The shadow is replayed into the light's own shadow texture (on demand or every frame).</summary>
        Static = 2,
    }
}
