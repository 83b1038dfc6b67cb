/*
 * Declares the contracts for handles to loaded scenes and for the parties that load and use them,
 * plus small enums for validation level, scene file format, importers and pipe roles. An
 * ISceneUser loads, creates, ingests and releases scenes and gets ISceneHandle objects back. A
 * handle is itself an ISceneUser, so one scene can hold and load others. It lists its own users in
 * Users and their combined kinds in UsedBy.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.IO;
using System.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Not a flags enum, so a value names one level: None, Partially or Fully.
    /// </summary>
    public enum Validated
    {
        None,
        Partially,
        Fully,
    }

    public interface ISceneHandle : ISceneUser
    {
        String Identity { get; }

        System.Uri Uri { get; set; }

        VScene Scene { get; }

        String InstanceId { get; }

        Remoting4.IID IID { get; }

        bool NeedSave { get; set; }

        bool SceneValid { get; }

        ICollection<ISceneUser> Users { get; }

        SceneUserType UsedBy { get; }



        Validated Validated { get; set; }

        uint Generation { get; }

        /// <summary>
        /// Ports can be looked up either by ordinal or by name, and both indexers return the same
        /// IScenePort type.
        /// </summary>
        IScenePort this[int portIndex] { get; }
        IScenePort this[string portName] { get; }

        IScenePort Port { get; }
        int PortOrdinal { get; }
        string PortSceneID { get; }

        bool IsLayoutScene { get; }
        bool IsInternalScene { get; }
        /// <summary>True for a runtime scene (*.vrs), which is played and not edited.</summary>
        bool IsRuntimeScene { get; }

        Nullable<int> PipeIndex { get; }

        void ProcessScheduledCommands(ulong time);

        String GetDisplayName(bool withFolder, bool withNeedSave);

        Nullable<int> LayoutChannelIndex { get; set; }

        Remoting2.SceneStatus SceneStatus { get; }

        /// <summary>
        /// Returns nothing; problems come back through the errors out array rather than as a return
        /// value.
        /// </summary>
        void SetSceneProperties(string[] properties, object[] values, string[] methods, object[] args, out string[] errors, bool legacy);

        /// <summary>
        /// Values return as an object array, and problems are reported through the errors out
        /// array.
        /// </summary>
        object[] GetSceneProperties(
            string[] properties,
            out string[] errors,
            bool legacy);
    }

    public interface ISceneUser
    {
        SceneUserType UserType { get; }

        ICollection<ISceneHandle> Scenes { get; }

        ISceneHandle LoadScene(Uri sceneUri, UriManager uriManager);

        ISceneHandle CreateSceneHandle(System.Uri sceneUri);
        void LoadScene(ISceneHandle sceneHandle, System.Uri sceneUri, UriManager uriManager);
        void LoadScene(ISceneHandle sceneHandle, Stream sceneStream);
        void ReleaseScene(ISceneHandle sceneHandle);
        ISceneHandle IngestScene(VScene scene, String identity, Uri uri);
        Nullable<int> GetPipeIndex(Nullable<int> bestFound);
    }

    /// <summary>
    /// VBin and Internal are separate bits, so one value can carry both, and None is zero.
    /// </summary>
    [Flags]
    public enum SceneFormat
    {
        None = 0,
        VBin = 1,
        Internal = 2,
    }

    public interface ISceneImporter
    {
        VScene Import(UriManager urimanager, System.Uri uri);
    }

    /// <summary>
    /// Each pipe role owns one bit, so Program | Active = 5 marks an active program pipe.
    /// </summary>
    [Flags]
    public enum PipeFlags
    {
        None = 0,
        Program = 1,
        Preview = 2,
        Active = 4,
        /// <summary>The pipe may show a preview (set from the sign of its index).</summary>
        Previewable = 8,
    }
}
