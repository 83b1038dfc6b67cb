// The generator interfaces and enums of the fractal noise generators, moved here from src/Basics/Rime/rime.cs.
namespace Zalrafen.ImageProc.FNG
{
    /// <summary>
    /// SmoothNoise is first, so it is the default.
    /// </summary>
    public enum NoiseType
    {
        SmoothNoise,    // Smooth noise   (no turbulence)
        FBM,            // Fractal brownian motion noise  
        Turbulence,     // Fractal turbulence noise (only bipolar noise)
        Hetero,         // Fractal noise based on exponential filter
        Ridged          // Fractal noise based on spectral noise (mountain range)
    }

    /// <summary>
    /// These names index the tunable parameters of a generator's state.
    /// </summary>
    public enum FNGStateParameter { Octaves, Lacunarity, Persistence, Offset, Gain }

    /// <summary>
    /// Base interface giving access to the generator's state.
    /// </summary>
    public interface FNG {
        FNGState State { get; set; }
    }
    /// <summary>
    /// One-dimensional generator.
    /// </summary>
    public interface FNG1D :  FNG 
    {
        float Next(float x);
        
        /// <summary>
        /// Takes the coordinates as an array, so one signature serves any dimension.
        /// </summary>
        float Next(float[] v);
    }
    public interface FNG2D :  FNG1D, FNG
    {
        /// <summary>
        /// Each dimension adds one overload of Next.
        /// </summary>
        float Next(float x, float y);
    }
    /// <summary>
    /// Three-dimensional generator that also inherits the lower-dimensional overloads.
    /// </summary>
    public interface FNG3D :  FNG2D, FNG1D, FNG
    {
        float Next(float x, float y, float z);
    }

    /// <summary>
    /// A generator that combines two others, both exposed as read-only.
    /// </summary>
    public interface DualFNG : FNG
    {
        /// <summary>
        /// The two generators combined by this one.
        /// </summary>
        FNG FirstGenerator { get; }
        FNG SecondGenerator { get; } 
    }

    /// <summary>
    /// Linear is first, so it is the default.
    /// </summary>
    public enum ColorInterpolation
    {
        /// <summary>Do a linear interpolation in RGBA color space.</summary>
        Linear,

        /// <summary>Uses a smooth step formula for a smoother interpolation</summary> 
        SmoothStep,
        
        /// <summary>Does not generate a smooth gradient, but a flat pattern.</summary> 
        Constant,
    }

    /// <summary>
    /// Produces a color between from and to.
    /// </summary>
    public interface IColorInterpolator
    {
        /// <summary>
        /// t is the blend factor between the from and to colors.
        /// </summary>
        System.Drawing.Color Interpolate(System.Drawing.Color from, System.Drawing.Color to, float t);
    }
}
