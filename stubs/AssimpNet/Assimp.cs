// Stand-in for AssimpNet (the Open Asset Import Library for .NET), a whole model-import library that
// no registry serves: the scene model, I/O and logging types the kernel's geometry import names.
// No importer is behind it: AssimpContext lists no import formats and ImportFile throws an
// AssimpException, which the import run reports as a failed import.
using System;
using System.Collections.Generic;
using System.IO;

namespace Assimp
{
    public class AssimpException : Exception
    {
        public AssimpException(string message) : base(message) { }
    }

    [Flags]
    public enum PostProcessSteps
    {
        None = 0, CalculateTangentSpace = 0x1, JoinIdenticalVertices = 0x2, MakeLeftHanded = 0x4, Triangulate = 0x8,
        RemoveComponent = 0x10, GenerateNormals = 0x20, GenerateSmoothNormals = 0x40, SplitLargeMeshes = 0x80,
        PreTransformVertices = 0x100, LimitBoneWeights = 0x200, ValidateDataStructure = 0x400, ImproveCacheLocality = 0x800,
        RemoveRedundantMaterials = 0x1000, FixInFacingNormals = 0x2000, SortByPrimitiveType = 0x8000,
        FindDegenerates = 0x10000, FindInvalidData = 0x20000, GenerateUVCoords = 0x40000, TransformUVCoords = 0x80000,
        FindInstances = 0x100000, OptimizeMeshes = 0x200000, OptimizeGraph = 0x400000, FlipUVs = 0x800000,
        FlipWindingOrder = 0x1000000, SplitByBoneCount = 0x2000000, Debone = 0x4000000,
    }

    public static class PostProcessPreset
    {
        public static PostProcessSteps ConvertToLeftHanded => PostProcessSteps.MakeLeftHanded | PostProcessSteps.FlipUVs | PostProcessSteps.FlipWindingOrder;
        public static PostProcessSteps TargetRealTimeFast => PostProcessSteps.CalculateTangentSpace | PostProcessSteps.GenerateNormals | PostProcessSteps.JoinIdenticalVertices | PostProcessSteps.Triangulate | PostProcessSteps.GenerateUVCoords | PostProcessSteps.SortByPrimitiveType;
        public static PostProcessSteps TargetRealTimeQuality => TargetRealTimeFast | PostProcessSteps.GenerateSmoothNormals | PostProcessSteps.ImproveCacheLocality | PostProcessSteps.LimitBoneWeights | PostProcessSteps.RemoveRedundantMaterials | PostProcessSteps.SplitLargeMeshes | PostProcessSteps.FindDegenerates | PostProcessSteps.FindInvalidData;
        public static PostProcessSteps TargetRealTimeMaximumQuality => TargetRealTimeQuality | PostProcessSteps.FindInstances | PostProcessSteps.ValidateDataStructure | PostProcessSteps.OptimizeMeshes;
    }

    public enum FileIOMode { Read, Write, ReadBinary, WriteBinary, ReadText, WriteText, ReadAppend, WriteAppend }
    public enum Origin { Set = 0, Cur = 1, End = 2 }
    public enum ReturnCode { Success = 0, Failure = -1, OutOfMemory = -3 }

    [Flags] public enum PrimitiveType { Point = 1, Line = 2, Triangle = 4, Polygon = 8 }
    public enum LightSourceType { Undefined, Directional, Point, Spot, Ambient, Area }
    public enum TextureMapping { FromUV, Sphere, Cylinder, Box, Plane, Unknown }
    public enum TextureType { None, Diffuse, Specular, Ambient, Emissive, Height, Normals, Shininess, Opacity, Displacement, Lightmap, Reflection, Unknown }

    public delegate void LoggingCallback(string msg, string userData);

    /// <summary>Receives the importer's log messages while attached; no importer runs, so none arrive.</summary>
    public class LogStream : IDisposable
    {
        public LogStream(LoggingCallback callback) { Callback = callback; }
        public LoggingCallback Callback { get; }
        public bool IsAttached { get; private set; }
        /// <summary>
        /// Only sets the flag. In AssimpNet, Attach hooks the callback into the native logger so
        /// that messages reach it. Here Callback is never called.
        /// </summary>
        public void Attach() { IsAttached = true; }
        public void Detach() { IsAttached = false; }
        public void Dispose() { Detach(); }
    }

    /// <summary>Lets the caller serve the files the importer opens.</summary>
    public abstract class IOSystem : IDisposable
    {
        public abstract IOStream OpenFile(string pathToFile, FileIOMode fileMode);
        public bool IsDisposed { get; private set; }
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { IsDisposed = true; }
    }

    public abstract class IOStream : IDisposable
    {
        protected IOStream(string pathToFile, FileIOMode fileMode) { PathToFile = pathToFile; FileMode = fileMode; }
        public string PathToFile { get; }
        public FileIOMode FileMode { get; }
        public bool IsDisposed { get; private set; }
        public abstract bool IsValid { get; }
        public abstract long Write(byte[] dataToWrite, long count);
        public abstract long Read(byte[] dataRead, long count);
        public abstract ReturnCode Seek(long offset, Origin seekOrigin);
        public abstract long GetPosition();
        public abstract long GetFileSize();
        public abstract void Flush();
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { IsDisposed = true; }
    }

    /// <summary>The importer. The stand-in has none: it knows no formats and ImportFile fails.</summary>
    public class AssimpContext : IDisposable
    {
        readonly Dictionary<string, Configs.PropertyConfig> configs = new Dictionary<string, Configs.PropertyConfig>();
        public IOSystem IOSystem { get; private set; }
        public bool IsDisposed { get; private set; }

        public void SetIOSystem(IOSystem ioSystem) { IOSystem = ioSystem; }
        /// <summary>
        /// Configs are kept by name but nothing reads them. AssimpNet applies the stored configs to
        /// the importer on each import.
        /// </summary>
        public void SetConfig(Configs.PropertyConfig config) { configs[config.Name] = config; }
        public string[] GetSupportedImportFormats() => new string[0];

        public Scene ImportFile(string file, PostProcessSteps postProcessFlags, Action<int, string> progress)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(AssimpContext));
            throw new AssimpException("No model importer is available to read " + Path.GetFileName(file) + ".");
        }

        public void Dispose() { IsDisposed = true; IOSystem = null; }
    }
}

namespace Assimp.Configs
{
    public abstract class PropertyConfig
    {
        protected PropertyConfig(string name) { Name = name; }
        public string Name { get; }
    }

    public class BooleanPropertyConfig : PropertyConfig
    {
        public BooleanPropertyConfig(string name, bool value) : base(name) { Value = value; }
        public bool Value { get; }
    }
}
