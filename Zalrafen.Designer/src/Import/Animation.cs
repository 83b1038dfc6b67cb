namespace Zalrafen.Import
{
  /// <summary>
  /// Defines the type of the animation target (Camera, Axis, ...)
  /// </summary>
  public enum AnimationTargetType
  {
    /// <summary>No type</summary>
    None = 0,

    /// <summary>Axis type (Position + Rotation)</summary>
    Axis = 1,

    /// <summary>Camera with position + rotation</summary>
    SimpleCamera = 2,

    /// <summary>LookAt Camera</summary>
    LookAtCamera = 3,

    /// <summary>Orbit Camera</summary>
    OrbitCamera = 4,
  }

  /// <summary>
  /// Specifies the type of camera for imported cameras and its animation
  /// </summary>
  public enum CameraType
  {
    /// <summary>No camera info</summary>
    None = 0,

    /// <summary>Classical position + orientation</summary>
    PosRot = 1,

    /// <summary>Camera looking from one object to another</summary>
    LookAt = 2,

    /// <summary>Camera orbiting around an object</summary>
    Orbit = 3,
  }

  /// <summary>
  /// Defines the color component for the different channels containing color values
  /// </summary>
  public enum ColorComponent
  {
    /// <summary>Diffuse component, RGB only</summary>
    Diffuse = 1,

    /// <summary>Specular component, RGB only</summary>
    Specular = 2,

    /// <summary>Emissive component, RGB only</summary>
    Emissive = 3,

    /// <summary>Ambient component, RGB only</summary>
    Ambient = 4,
  }

}
