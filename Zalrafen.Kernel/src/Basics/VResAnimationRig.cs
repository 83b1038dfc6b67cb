/*
 * Wraps an engine-owned animation rig handle as a resource and reads the engine's descriptor of
 * the rig, giving a joint count and named time slices. The constructor keeps the handle, then
 * parses the descriptor if one is given. Eval passes pinned parameter and output arrays to the
 * engine, or fills the outputs with identity matrices when there is no rig. Disposal destroys the
 * native rig and zeroes the counts before raising OnDisposeResource. Watch and Unwatch register
 * this resource with the renderer's URI manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
    [Description("Path")]
    public class VResAnimationRig : VResource
    {
        /// <summary>
        /// IntPtr.Zero means no rig or a disposed one, and IsAlive, IsValid, ResourceMemoryUse and
        /// Eval all test it.
        /// </summary>
        IntPtr rig = IntPtr.Zero;
        uint nJoints;
        uint nSlices;
        Uri watchUri;

        public struct SliceDef
        {
            public string Name;
            public float minT;
            public float maxT;
        }
        SliceDef[] sliceDefs;

        public Action<VResAnimationRig> OnDisposeResource;

        /// <summary>
        /// The engine's rig <paramref name="blob"/> (IntPtr.Zero for none; <paramref name="blobSize"/>
        /// bytes), with what it tells of itself at <paramref name="data"/> (<paramref name="dataSize"/>
        /// bytes): its joint count, its slice count, then each slice's start and end time and its name
        /// (a count of UTF-16 characters, then those).
        /// </summary>
        public VResAnimationRig(VResourceManager manager, IntPtr blob, uint blobSize, IntPtr data, uint dataSize)
            : base(manager, null)
        {
            // The handle is kept even when the descriptor is missing, so such a rig counts as
            // valid but has zero joints and no slices.
            rig = blob;
            sliceDefs = new SliceDef[0];
            if (blob == IntPtr.Zero || data == IntPtr.Zero || dataSize < 8)
                return;

            // The descriptor is copied into a managed buffer so BinaryReader can parse it; the
            // Unicode encoding makes ReadChars take two bytes per character.
            var bytes = new byte[dataSize];
            System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, bytes.Length);
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes), System.Text.Encoding.Unicode))
            {
                nJoints = r.ReadUInt32();
                nSlices = r.ReadUInt32();
                sliceDefs = new SliceDef[nSlices];
                for (int n = 0; n < nSlices; n++)
                {
                    sliceDefs[n].minT = r.ReadSingle();
                    sliceDefs[n].maxT = r.ReadSingle();
                    // A length prefix of 4 followed by 8 bytes reads a four-character name.
                    sliceDefs[n].Name = new string(r.ReadChars(r.ReadInt32()));
                }
            }
        }


        public override bool IsAlive => rig != IntPtr.Zero;


        public override object Value => rig;


        public override bool IsValid => rig != IntPtr.Zero;


        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (rig == IntPtr.Zero)
                    return ResourceMemoryLoad.None;

                // Probably less, but we probably can't ask for it...
                return ResourceMemoryLoad.Unknown;
            }
        }


        public override ResourceInfo ResourceInformation
        {
            get
            {
                return new ResourceInfo(ResourceCategories.Geometry, (ParameterSet as IResourcePSName)?.GetResourcePSName());
            }
        }


        public override string ToString()
        {
            return ParameterSet?.ToString() ?? base.ToString();
        }

        public override void Watch(Uri uri)
        {
            // Any earlier registration is dropped first, so at most one URI is watched at a time.
            Unwatch();
            if (uri == null)
                return;
            try
            {
                ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
                watchUri = uri;
            }
            catch
            {
                // When registration throws, nothing is recorded, so Unwatch has nothing to
                // unregister later.
                watchUri = null;
            }
        }

        public override void Unwatch()
        {
            if (watchUri == null)
                return;
            try
            {
                ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
            }
            finally
            {
                // The URI is cleared even if unregistering throws.
                watchUri = null;
            }
        }

        protected override void DisposeResourceInternal()
        {
            EngineApi.DestroyAnimationRig(rig);
            rig = IntPtr.Zero;
            // With the counts zeroed, AllocResult returns an empty array after disposal.
            nJoints = 0;
            nSlices = 0;
            base.DisposeResourceInternal();

            OnDisposeResource?.Invoke(this);
        }

        public Matrix44[] AllocResult()
        {
            // Returns one matrix per joint; for example, a rig with 3 joints gives an array of 3
            // matrices.
            return new Matrix44[nJoints];
        }

        public unsafe void Eval(AnimRigEvalPara[] para, int nPara, Matrix44[] skins, Matrix44[] worlds)
        {
            if (para == null)
                throw new ArgumentException(nameof(para));


            if (rig == IntPtr.Zero)
            {
                // Without a rig, every element of both output arrays becomes identity, and nPara
                // is not used.
                for (int a = 0; a < skins.Length; a++)
                    skins[a] = Matrix44.Identity;
                for (int a = 0; a < worlds.Length; a++)
                    worlds[a] = Matrix44.Identity;
                return;
            }

            // The arrays are pinned so the garbage collector cannot move them while the engine
            // reads the parameters and writes into skins and worlds.
            fixed (AnimRigEvalPara* ppara = para)
            fixed (Matrix44* pskins = skins)
            fixed (Matrix44* pworlds = worlds)
            {
                EngineApi.EvalAnimationRig(rig, (IntPtr)ppara, nPara, (IntPtr)pskins, (IntPtr)pworlds);
            }

        }

        public IReadOnlyList<SliceDef> Slices
        {
            get { return sliceDefs; }
        }
    }
}
