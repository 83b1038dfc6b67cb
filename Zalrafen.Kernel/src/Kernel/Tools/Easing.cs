/*
 * Names easing curve shapes and modes, plus an interface whose generic GetPara and SetPara read
 * and write a parameter of a type the caller picks.
 */
namespace Zalrafen.Kernel.Tools
{
    public enum EasingFunctionType
    {
        Linear = 0,
        Back = 1,
        Bounce = 2,
        Circle = 3,
        Elastic = 4,
        Sine = 5,
        Quadratic = 6,
        Cubic = 7,
        Quatic = 8,
        Quintic = 9,
        Exponential = 10,
        Power = 11,
    }

    public enum EasingMode
    {
        In = 0,
        Out = 1,
        InOut = 2,
        OutIn = 3,
    }

    public interface IEasingType
    {
        T GetPara<T>();
        void SetPara<T>(T value);
    }
}
