/*
 * Static references to the main form, project manager, renderer, mouse capture and keyboard
 * capture, shared across the designer; the private constructor keeps it from being instantiated
 * outside the class.
 */
using System;

namespace Zalrafen.Designer
{
  public sealed class Global
  {

    #region Init
    private Global() 
    {    
    }

    static Global()
    {

    }
    #endregion

    #region class NullServiceProvider
    /// <summary>
    /// Provider with no services
    /// </summary>
    class NullServiceProvider : IServiceProvider
    {
      /// <summary>
      /// Returns null for every requested type, so callers always find the service absent.
      /// </summary>
      public object GetService(Type serviceType)
      {
        return null;
      }
    }
    #endregion

    internal static Zalrafen.Designer.Mainform Mainform;
    internal static Zalrafen.Designer.ProjectManager ProjectManager;

    public static Zalrafen.Kernel.Gfx.VRenderer Renderer;

    internal static DxMouseCapture MouseCapture;

    internal static Zalrafen.Kernel.DxKeyboard KeyCapture;
  }
}
