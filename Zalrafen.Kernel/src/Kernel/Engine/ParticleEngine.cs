// The managed side of the renderer's particle engine: an engine holds streams, a stream holds modules, and
// each module has a parameter block that the kernel's particle nodes write through a pointer. The renderer
// (the stand-in Zalrafen.Kernel.Native.NativeParticles, stubs/Zalrafen.Kernel.Native) owns the blocks and the simulation; it
// is handed primitives and pointers only.
using System;
using System.Text;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Native;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>A particle engine: its streams are simulated, sorted and drawn together (by the renderer; the
    /// stand-in simulates and draws nothing, so the calls that drive it only accept what they are given).</summary>
    public sealed class ParticleEngine
    {
        uint handle;

        public ParticleEngine() { handle = NativeParticles.CreateEngine(); }

        /// <summary>A new stream of up to maxParticles particles.</summary>
        public ParticleStream AddStream(int maxParticles) { return new ParticleStream(NativeParticles.AddStream(handle, maxParticles)); }

        /// <summary>Called once all streams and modules are added, before the first Update.</summary>
        public void Prepare() { }

        /// <summary>Steps the simulation by the given time, in as many steps.</summary>
        public void Update(float seconds, int steps) { }

        /// <summary>Simulates the ticks elapsed up to the cluster clock.</summary>
        public void Compute(ulong clusterClock, int ticks, float funcTime) { }

        public void Render(GfxState state, int absNodeId) { }

        /// <summary>Starts the simulation over.</summary>
        public void Reset() { }

        /// <summary>Frees the engine with its streams and parameter blocks.</summary>
        public void Exit()
        {
            NativeParticles.Destroy(handle);
            handle = 0;
        }

        /// <summary>The plane (through the eye, along the view) that sorting measures depth from.</summary>
        public void SetSortPlane(ref Vector4 plane, ref Vector41 eye) { }

        /// <summary>The touch ray that touch modules react to; a NaN eye z clears it.</summary>
        public void SetTouchRay(ref Vector41 pos, ref Vector40 dir, bool pressed, float maxZ, float range = 0) { }

        /// <summary>One line per stream: its size and its modules.</summary>
        public string DebugString()
        {
            StringBuilder sb = new StringBuilder();
            uint[] streams = NativeParticles.GetChildren(handle);
            for (int n = 0; n < streams.Length; n++)
            {
                sb.Append("Stream ").Append(n).Append(": ").Append(NativeParticles.GetStreamSize(streams[n])).Append(" particles;");
                foreach (uint m in NativeParticles.GetChildren(streams[n]))
                    sb.Append(' ').Append((ModuleName)NativeParticles.GetModuleId(m));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }

    /// <summary>A stream of particles and the modules that emit, animate and draw them, in order.</summary>
    public sealed unsafe class ParticleStream
    {
        readonly uint handle;

        internal ParticleStream(uint handle) { this.handle = handle; }

        /// <summary>The module names, as ParticleStream.ModuleName.</summary>
        public static class ModuleName
        {
            public const Particles.ModuleName AnimPathForward = Particles.ModuleName.AnimPathForward;
            public const Particles.ModuleName AnimSpeedForward = Particles.ModuleName.AnimSpeedForward;
        }

        /// <summary>Keeps the stream's particles as they are, without simulating them.</summary>
        public void DisableComputation(bool disable) { NativeRenderer.SetValue(handle, "disableComputation", disable ? 1 : 0); }

        /// <summary>Adds a module; para receives its parameter block, which lives as long as the engine.</summary>
        public ParticleModule AddModule(Particles.ModuleName name, out IntPtr para)
        {
            uint h = NativeParticles.AddModule(handle, (int)name, ParaSize(name), out para);
            return h != 0 ? new ParticleModule(h, name) : null;
        }

        /// <summary>The size of the parameter block of each module.</summary>
        static int ParaSize(Particles.ModuleName name)
        {
            switch (name)
            {
                case Particles.ModuleName.PKSYS_MODID_EMITSPLINE: return sizeof(ParaWriteExtruder);
                case Particles.ModuleName.PKSYS_MODID_EMITDATA: return sizeof(ParaEmitData);
                case Particles.ModuleName.PKSYS_MODID_EMITSPLINE2: return sizeof(ParaEmitSplinePath);
                case Particles.ModuleName.ANIMACCELERATE: return sizeof(ParaAnimAccelerate);
                case Particles.ModuleName.ANIMREMAP: return sizeof(ParaAnimRemap);
                case Particles.ModuleName.ANIMMATH: return sizeof(ParaAnimMath);
                case Particles.ModuleName.AnimData: return sizeof(ParaAnimData);
                case Particles.ModuleName.AnimAnimation: return sizeof(ParaAnimAnimation);
                case Particles.ModuleName.AnimConstColor: return sizeof(ParaAnimConstColor);
                case Particles.ModuleName.AnimCurl: return sizeof(ParaAnimCurl);
                case Particles.ModuleName.GravityAnim: return sizeof(ParaAnimDirGravity);
                case Particles.ModuleName.Forces: return sizeof(ParaAnimForce);
                case Particles.ModuleName.AnimGradient: return sizeof(ParaAnimGradient);
                case Particles.ModuleName.AnimPathForward: return sizeof(ParaAnimPathForward);
                case Particles.ModuleName.AnimSpeedForward: return sizeof(ParaAnimSpeedForward);
                case Particles.ModuleName.AnimRotate: return sizeof(ParaAnimRotate);
                case Particles.ModuleName.AnimSwizzle: return sizeof(ParaAnimSwizzle);
                case Particles.ModuleName.AnimTexture: return sizeof(ParaAnimTexture);
                case Particles.ModuleName.Emit: return sizeof(ParaEmitSource);
                case Particles.ModuleName.MeshEmitter: return sizeof(ParaWriteMeshEmitters);
                case Particles.ModuleName.Lines: return sizeof(ParaWriteLines);
                case Particles.ModuleName.ChunkGeometry: return sizeof(ParaWriteChunk);
                case Particles.ModuleName.Sprite: return sizeof(ParaWriteSprite);
                case Particles.ModuleName.Repeater: return sizeof(ParaRepeater);
                case Particles.ModuleName.WriteSimulateCC: return sizeof(ParaWriteSimulateCC);
                case Particles.ModuleName.Zalrafen_AnimWobble: return sizeof(ParaAnimWobble);
                case Particles.ModuleName.Zalrafen_AnimNoise: return sizeof(ParaAnimNoise);
                case Particles.ModuleName.WriteSimulate: return sizeof(ParaWriteSimulate);
                case Particles.ModuleName.AnimTimeoutEvent: return sizeof(ParaAnimTimeoutEvent);
                case Particles.ModuleName.AnimCollisionPlane: return sizeof(ParaAnimCollisionPlane);
                case Particles.ModuleName.AnimTouch: return sizeof(ParaAnimTouch);
                case Particles.ModuleName.EmitSecondary: return sizeof(ParaEmitSecondary);
                case Particles.ModuleName.LinkIn: return sizeof(ParaEmitLinkIn);
                case Particles.ModuleName.LinkOut: return sizeof(ParaWriteLinkOut);
                case Particles.ModuleName.EmitGrid: return sizeof(ParaEmitGrid);
                case Particles.ModuleName.EmitLissajous: return sizeof(ParaEmitLissajous);
                case Particles.ModuleName.EmitMeshVertex: return sizeof(ParaEmitMeshVertex);
                case Particles.ModuleName.EmitNexusMesh: return sizeof(ParaEmitNexusMesh);
                case Particles.ModuleName.EmitNexusRandom: return sizeof(ParaEmitNexusRandom);
                case Particles.ModuleName.WriteNexus: return sizeof(ParaWriteNexus);
                default: throw new ArgumentOutOfRangeException("name", name, null);
            }
        }
    }

    public static class ParticleStreamExtensions
    {
        /// <summary>AddModule with the parameter block's pointer passed by reference.</summary>
        public static ParticleModule AddModule(this ParticleStream stream, ModuleName name, ref IntPtr para)
        {
            return stream.AddModule(name, out para);
        }
    }

    /// <summary>A module in a stream.</summary>
    public sealed class ParticleModule
    {
        readonly uint handle;
        readonly ModuleName name;

        internal ParticleModule(uint handle, ModuleName name) { this.handle = handle; this.name = name; }

        /// <summary>The module's error, or null when it has none.</summary>
        public string GetError() { return handle != 0 && NativeRenderer.IsAlive(handle) ? null : "Module " + name + " is gone"; }

        /// <summary>What the engine made of the module: the stand-in simulates nothing.</summary>
        public void GetInfo(ref ModuleInfo info) { info.Simulation = Base.ParticleSimulateType.None; }

        /// <summary>Data the module reads besides its parameter block (emitter points, arrays), for the renderer
        /// to copy; the stand-in draws nothing with it.</summary>
        public void SetExtraData(int bytes, IntPtr data) { }
    }
}

namespace Zalrafen.Kernel.Particles.Base
{
    /// <summary>Where a stream's particles are simulated.</summary>
    public enum ParticleSimulateType
    {
        None = 0,
        CPU = 1,
        GPU = 2,
    }
}
