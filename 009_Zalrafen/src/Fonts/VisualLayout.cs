namespace Zalrafen.Fonts
{
    /// <summary>
    /// The reading direction VScript gives a Uniscribe item: left to right, right to left, a digit
    /// run (laid out left to right) or a neutral run that takes the direction of its neighbours.
    /// </summary>
    public enum VisualLayout
    {
        LTR,
        RTL,
        Digit,
        Neutral
    }
}
