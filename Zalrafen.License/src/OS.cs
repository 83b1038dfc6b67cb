namespace Zalrafen.License
{
    /// <summary>
    /// Operating system kind found by OSInfo. The first five values index OSInfo's name tables.
    /// </summary>
    public enum OS
    {
        Unsupported = 0,
        WindowsXP = 1,
        WindowsVista = 2,
        Windows7 = 3,
        Future = 4,
        Linux = 5
    }
}
