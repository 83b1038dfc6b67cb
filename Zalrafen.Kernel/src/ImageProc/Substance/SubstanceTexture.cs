/*
 * Describes a Substance texture request as a value-type parameter set and builds resources from it
 * through one process-wide generator. GenerateResource unboxes the SubstancePS, reuses or creates
 * a VResSubstance and configures it with the shared linker context. The linker context lasts as
 * long as the generator, while the engine context is built lazily and released in OnExit.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using System;
using System.Drawing.Imaging;
using System.Drawing.Text;
using SubstanceInterop;




namespace Zalrafen.ImageProc.Substance
{
    /// <summary>
    /// Equality compares all four fields, using Object.Equals for FileURI so two null URIs count as
    /// equal.
    /// </summary>
    public struct SubstancePS : IEquatable<SubstancePS>
    {
        public Uri FileURI;
        public int GraphIndex;
        public TextureFlags TexFlags;
        public bool CoalesceChannels;


        public override bool Equals(object obj)
        {
            if (!(obj is SubstancePS))
                return false;

            var other = (SubstancePS)obj;

            return Equals(other);
        }

        public bool Equals(SubstancePS ps)
        {
            if (!Object.Equals(this.FileURI, ps.FileURI))
                return false;
            if (this.GraphIndex != ps.GraphIndex)
                return false;
            if (this.TexFlags != ps.TexFlags)
                return false;
            if (this.CoalesceChannels != ps.CoalesceChannels)
                return false;

            return true;
        }

        /// <summary>
        /// Only FileURI and GraphIndex feed the hash, which stays consistent with Equals; a null
        /// URI starts from 0, so a null URI with graph 3 hashes to 3.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            if(this.FileURI != null) hash = this.FileURI.GetHashCode();
            hash ^= this.GraphIndex;

            return hash;
        }
    }
}
namespace Zalrafen.ImageProc.Substance
{ 
    class SubstanceRG : IResourceGenerator, IRunlevel
    {
        public static SubstanceRG SINGLETON = new SubstanceRG();

        /// <summary>
        /// Registering here hooks the singleton into runlevel callbacks as soon as the static field
        /// is initialized.
        /// </summary>
        private SubstanceRG()
        {
            UInt32 Version = 65538u;

            linkerCtx = new SubstanceLinker.Context(Version, 11u);

            Runlevels.Register(this);
        }

        ~SubstanceRG()
        {
            // this is bad anyway but calling a native function inside finalizer is very bad
            linkerCtx.Dispose();
        }

        readonly SubstanceLinker.Context linkerCtx;
        SubstanceEngine.Context engineCtx;

        internal SubstanceEngine.Context GetEngineContext()
        {
            // The lock keeps concurrent first calls from creating more than one engine context.
            lock(this)
            {
                if(engineCtx == null)
                {
                    UInt32 Version2 = 65544u;
                    SubstanceEngine.Device Device = new SubstanceEngine.Device();

                    this.engineCtx = new SubstanceEngine.Context(Device, Version2, SubstanceEngine.EngineIDEnum.EngineID_INVALID);
                }
            }

            return engineCtx;
        }

        #region IResourceGenerator Members
        public VResource GenerateResource(Zalrafen.Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse,
                                          ValueType parameterSet, VDevice device)
        {
            // A null or non-VResSubstance reuse argument is ignored and a new resource is made;
            // the cast below throws if parameterSet is not a boxed SubstancePS.
            VResSubstance result = reuse as VResSubstance ?? new VResSubstance(manager, device);

            result.Set(linkerCtx, (SubstancePS)parameterSet);

            return result;
        }

        public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }

        public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken { get { return VResourceManager.VResMiscToken; } }
        #endregion

        #region IRunlevel Members
        void IRunlevel.OnInit(Runlevel level)
        {
        }

        bool IRunlevel.OnExit(Runlevel level)
        {
            if(this.engineCtx != null)
            {
                this.engineCtx.Dispose();
                // Clearing the field lets GetEngineContext build a fresh context if one is
                // requested later.
                this.engineCtx = null;
            }
            return true;
        }

        Runlevel IRunlevel.Filter { get { return Runlevel.Resource; } }

        RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Machine; } }
        #endregion
    }

}
