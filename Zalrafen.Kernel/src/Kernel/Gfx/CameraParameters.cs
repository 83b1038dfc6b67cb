/*
 * Holds a snapshot of the camera and model pose: two rotation matrices, two quaternions, three
 * positions and a radius. It writes that snapshot through the kernel's versioned serializer and
 * reads it back field for field. Serialize and Deserialize must keep the same field order and the
 * same version number, because the reader takes values by position and has no field tags.
 */
using Zalrafen.Kernel.IO;
using SlimDX;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Gfx
{
  public class CameraParameters : IVSerializable
  {
    public Matrix ModelRotation;
    public Matrix CameraRotation;
    public Quaternion WorldQuaternion;
    public Quaternion ViewQuaternion;
    public Vector3 ModelCenter;
    public Vector3 CameraPosition;
    public Vector3 TargetPosition;
    public float Radius;

    public CameraParameters(Matrix modelRotation,
      Matrix cameraRotation,
      Quaternion worldQuaternion,
      Quaternion viewQuaternion,
      Vector3 modelCenter,
      Vector3 cameraPosition,
      Vector3 targetPosition,
      float radius)
    {
      ModelRotation = modelRotation;
      CameraRotation = cameraRotation;
      WorldQuaternion = worldQuaternion;
      ViewQuaternion = viewQuaternion;
      ModelCenter = modelCenter;
      CameraPosition = cameraPosition;
      TargetPosition = targetPosition;
      Radius = radius;
    }

    public void Serialize(ISerializer serializer, StreamingContext context)
    {
      // Deserialize passes this same number to ReadVersion, so the two sides must change together
      // whenever a field is added or reordered.
      serializer.WriteVersion(2);
      serializer.WriteStruct(ModelRotation);
      serializer.WriteStruct(CameraRotation);
      serializer.WriteStruct(WorldQuaternion);
      serializer.WriteStruct(ViewQuaternion);
      serializer.WriteStruct(ModelCenter);
      serializer.WriteStruct(CameraPosition);
      serializer.WriteStruct(TargetPosition);
      serializer.Write(Radius);
    }

    public void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      deserializer.ReadVersion(2);
      ModelRotation = deserializer.ReadStruct<Matrix>();
      CameraRotation = deserializer.ReadStruct<Matrix>();
      WorldQuaternion = deserializer.ReadStruct<Quaternion>();
      ViewQuaternion = deserializer.ReadStruct<Quaternion>();
      ModelCenter = deserializer.ReadStruct<Vector3>();
      CameraPosition = deserializer.ReadStruct<Vector3>();
      TargetPosition = deserializer.ReadStruct<Vector3>();
      // Radius goes through ReadSingle to match the plain float Write in Serialize, not through
      // ReadStruct like the other fields.
      Radius = deserializer.ReadSingle();
    }
  }
}
