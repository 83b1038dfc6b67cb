// Stand-in for the native renderer's particle engine, driven by the kernel's
// Zalrafen.Kernel.Particles.ParticleEngine. The real one simulates and draws particles on the GPU; this
// plain stand-in simulates and draws nothing. It hands out handles for engines, streams and modules, gives
// each module a zeroed parameter block of the size the caller asks for (kept until the engine is
// destroyed, so the caller may write through the pointer), and lists an engine's streams and a stream's
// modules. Primitives and pointers only.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Native
{
    public static class NativeParticles
    {
        /// <summary>The handle kinds, after those the kernel's EngineApi uses.</summary>
        public const int KindEngine = 100, KindStream = 101, KindModule = 102;

        sealed class Part
        {
            public int Id, Count;
            public IntPtr Para;
            public readonly List<uint> Children = new List<uint>();
        }

        static readonly object sync = new object();
        static readonly Dictionary<uint, Part> parts = new Dictionary<uint, Part>();

        static Part Get(uint h)
        {
            Part p;
            lock (sync) return parts.TryGetValue(h, out p) ? p : null;
        }

        static uint Add(int kind, uint owner, int id, int count)
        {
            uint h = NativeRenderer.Create(kind);
            lock (sync)
            {
                parts[h] = new Part { Id = id, Count = count };
                Part o;
                if (owner != 0 && parts.TryGetValue(owner, out o)) o.Children.Add(h);
            }
            return h;
        }

        public static uint CreateEngine() { return Add(KindEngine, 0, 0, 0); }

        /// <summary>A stream of up to maxParticles particles in the engine; 0 when there is no such engine.</summary>
        public static uint AddStream(uint engine, int maxParticles)
        {
            return Get(engine) != null ? Add(KindStream, engine, 0, maxParticles) : 0;
        }

        /// <summary>A module of the caller's id in the stream, with a zeroed parameter block of paraBytes.</summary>
        public static uint AddModule(uint stream, int moduleId, int paraBytes, out IntPtr para)
        {
            para = IntPtr.Zero;
            if (Get(stream) == null) return 0;
            uint h = Add(KindModule, stream, moduleId, 0);
            Part m = Get(h);
            if (paraBytes > 0)
            {
                m.Para = para = Marshal.AllocHGlobal(paraBytes);
                Marshal.Copy(new byte[paraBytes], 0, para, paraBytes);
            }
            return h;
        }

        public static int GetModuleId(uint module) { Part m = Get(module); return m != null ? m.Id : -1; }

        public static int GetStreamSize(uint stream) { Part s = Get(stream); return s != null ? s.Count : 0; }

        /// <summary>The children (streams of an engine, modules of a stream) in the order they were added.</summary>
        public static uint[] GetChildren(uint h)
        {
            Part p = Get(h);
            if (p == null) return new uint[0];
            lock (sync) return p.Children.ToArray();
        }

        /// <summary>Destroys an engine, stream or module with all it holds, and frees the parameter blocks.</summary>
        public static void Destroy(uint h)
        {
            Part p = Get(h);
            if (p == null) return;
            foreach (uint c in GetChildren(h)) Destroy(c);
            lock (sync) parts.Remove(h);
            if (p.Para != IntPtr.Zero) Marshal.FreeHGlobal(p.Para);
            p.Para = IntPtr.Zero;
            NativeRenderer.Destroy(h);
        }
    }
}
