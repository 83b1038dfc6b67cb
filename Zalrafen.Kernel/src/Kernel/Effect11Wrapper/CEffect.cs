/*
 * Wraps a native effect library through P/Invoke and exposes a handle-based API for techniques,
 * passes, parameters and annotations. The description classes all derive from the empty
 * EffectHandle, so callers hold one handle type and Effect methods recover the concrete kind with
 * "as" casts, returning null on a mismatch. Effect keeps the native effect pointer, the
 * description lists and a small render state. Begin, BeginPass, Apply, EndPass and End must run in
 * that order for Apply to reach the native ApplyGfxState call. Clone ids from AllocClone and
 * SetClone choose which instance Apply uses, and EffectCompiler builds an Effect from source text,
 * throwing when compilation fails.
 */
using System;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using ShaderFlags = SlimDX.Direct3D9.ShaderFlags;

namespace Zalrafen.Kernel.Effect11Wrapper
{
    /// <summary>
    /// Static cdecl bindings into the native library; every entry point except CreateEffect takes
    /// the native effect pointer, and for ApplyGfxState it is the third argument rather than the
    /// first.
    /// </summary>
    public class EffectApi
    {
        private const string DLL_NAME = "Zalrafen.Pure.dll";

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)] 
        public unsafe static extern EffectObj* CreateEffect([MarshalAs(UnmanagedType.LPStr)] string source, ref int ok, byte** errors, int nodevice);
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)] 
        public unsafe static extern void DestroyEffect(EffectObj* fx);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern byte* GetDissassembly(EffectObj* fx);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetEffectDesc(EffectObj* fx, out EffectInternal desc);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetTechniqueDesc(EffectObj* fx, int techindex, out TechniqueInternal desc);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetPassDesc(EffectObj* fx, int techindex, int passindex, out PassInternal desc);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetParameterDesc(EffectObj* fx, int paraindex, out ParameterInternal desc);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetTechniqueAnno(EffectObj* fx, int techindex, int annoindex, out AnnotationInternal anno);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetPassAnno(EffectObj* fx, int techindex, int passindex, int annoindex, out AnnotationInternal anno);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetParameterAnno(EffectObj* fx, int paraindex, int annoindex, out AnnotationInternal anno);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void SetClone(EffectObj* fx, int cloneindex);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void SetValue(EffectObj* fx, int paraindex, IntPtr data);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void SetValueArray(EffectObj* fx, int paraindex, IntPtr data, int offset, int count);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void SetValueTexture(EffectObj* fx, int paraindex, uint texture);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetValue(EffectObj* fx, int paraindex, IntPtr data);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void GetValueArray(EffectObj* fx, int paraindex, IntPtr data, int offset, int count);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void Apply(EffectObj* fx, int techindex, int passindex, int cloneindex);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public unsafe static extern void ApplyGfxState(IntPtr gfxprivate, Zalrafen.Kernel.Engine.VertexFormat fmt, EffectObj* fx, int techindex, int passindex, int cloneindex);
    }

    /// <summary>
    /// Empty base type, so techniques, passes, parameters and annotations can all travel through
    /// the same handle parameter.
    /// </summary>
    public class EffectHandle
    {
    }

    /// <summary>
    /// None of the Effect lookups here cast to this type, so passing it to them yields null, or a
    /// null technique when assigned to Technique.
    /// </summary>
    public class EffectHandleString : EffectHandle
    {
        public String Value;

        public EffectHandleString() { }
        public EffectHandleString(String s) { Value = s; }
    }

    /// <summary>
    /// Describes both real parameters and annotations; IsAnnotation tells the two apart and decides
    /// which members apply.
    /// </summary>
    public class ParameterDescription : EffectHandle
    {
        public String Name;
        public String Semantic;

        public ParameterType Type;
        public int Elements;
        public int Bytes;

        public int Columns;
        public int Rows;

        public int StructMembers;
        public int Annotations;

        /// <summary>
        /// Set to true only by MakeAnno; GetString and GetAnnotation branch on it.
        /// </summary>
        internal bool IsAnnotation = false;
        internal AnnotationValue AnnotationValue;

        /// <summary>
        /// Annotations of a real parameter; GetAnnotation ignores this list when IsAnnotation is
        /// true.
        /// </summary>
        internal System.Collections.Generic.List<ParameterDescription> AnnoList = new System.Collections.Generic.List<ParameterDescription>();
        /// <summary>
        /// Native parameter index sent to SetValueTexture.
        /// </summary>
        internal int Index;
    }

    public class PassDescription : EffectHandle
    {
        public String Name;
        public int Annotations;

        internal System.Collections.Generic.List<ParameterDescription> AnnoList = new System.Collections.Generic.List<ParameterDescription>();
        /// <summary>
        /// Native pass index within its technique.
        /// </summary>
        internal int Index;
    }

    public class TechniqueDescription : EffectHandle
    {
        public String Name;

        public int Passes;
        public int Annotations;

        /// <summary>
        /// Indexed by GetPass; only the upper bound is checked there.
        /// </summary>
        internal System.Collections.Generic.List<PassDescription> PassList = new System.Collections.Generic.List<PassDescription>();
        internal System.Collections.Generic.List<ParameterDescription> AnnoList = new System.Collections.Generic.List<ParameterDescription>();
        /// <summary>
        /// Native technique index that Apply passes to ApplyGfxState.
        /// </summary>
        internal int Index;
    }

    public partial class Effect : IDisposable
    {
        /// <summary>
        /// Native effect pointer handed to every EffectApi call made by this class.
        /// </summary>
        protected unsafe EffectObj* fx;

        private System.Collections.Generic.List<ParameterDescription> ParaDescs = new System.Collections.Generic.List<ParameterDescription>();
        private System.Collections.Generic.List<TechniqueDescription> TechDescs = new System.Collections.Generic.List<TechniqueDescription>();
        private EffectDescription EffectDesc;

        /// <summary>
        /// Null when no technique is set or a non-technique handle was assigned, which makes Apply
        /// do nothing.
        /// </summary>
        private TechniqueDescription technique;
        private IEffectStateManager stateManager;

        /// <summary>
        /// True from Begin until End.
        /// </summary>
        private bool currentEnable;
        /// <summary>
        /// -1 means no pass is active; BeginPass sets it and EndPass resets it.
        /// </summary>
        private int currentPass = -1;

        /// <summary>
        /// Clock value of the last AllocClone call. It starts at 0, so on a fresh Effect a first
        /// call with clock 0 takes the else branch and returns 1, while any other clock returns 0.
        /// </summary>
        private UInt64 lastFrame;
        private int CloneCount = 0;
        /// <summary>
        /// Clone id stored by SetClone and forwarded on every Apply.
        /// </summary>
        private int CurrentClone = 0;

        #region x
        /// <summary>
        /// Converts a native annotation into a ParameterDescription flagged as an annotation. For
        /// Bool and Int the string form is rebuilt from ValueInt, e.g. Int 3 gives "3" and Bool 1
        /// gives "True"; other types keep the native string.
        /// </summary>
        private unsafe ParameterDescription MakeAnno(ref AnnotationInternal anno)
        {
            ParameterDescription d = new ParameterDescription();

            d.Name = GetString(anno.Name);
            d.IsAnnotation = true;

            d.AnnotationValue.Type = anno.Type;
            // The native string is copied first so that types other than Bool and Int keep it
            // unchanged.
            d.AnnotationValue.ValueString = GetString(anno.ValueString);
            d.AnnotationValue.ValueInt = anno.ValueInt;

            switch (anno.Type)
            {
                case ParameterType.Bool:
                    d.AnnotationValue.ValueString = (anno.ValueInt != 0).ToString();
                    break;
                case ParameterType.Int:
                    d.AnnotationValue.ValueString = anno.ValueInt.ToString();
                    break;
            }

            return d;
        }

        /// <summary>
        /// Returns null for an index past the end; a negative index is not checked and throws. The
        /// first argument is ignored.
        /// </summary>
        public EffectHandle GetParameter(EffectHandle hnd, int index)
        {
            if (index >= ParaDescs.Count) return null;
            return ParaDescs[index];
        }

        public EffectHandle GetTechnique(String tech)
        {
            // Uses ordinal, case-sensitive string equality and returns the first technique whose
            // name matches.
            foreach (TechniqueDescription d in TechDescs)
                if (d.Name == tech)
                    return d;

            return null;
        }

        /// <summary>
        /// Only the upper bound is checked; a negative index throws.
        /// </summary>
        public EffectHandle GetTechnique(int tech)
        {
            if (tech >= TechDescs.Count) return null;
            return TechDescs[tech];
        }

        /// <summary>
        /// Returns null when the handle is not a technique or the pass index is past the end.
        /// </summary>
        public EffectHandle GetPass(EffectHandle tech, int pass)
        {
            // A handle that is not a technique, a pass handle for example, gives null rather than
            // throwing.
            TechniqueDescription d = tech as TechniqueDescription;
            if (d == null) return null;

            if (pass >= d.PassList.Count) return null;
            return d.PassList[pass];
        }

        public ParameterDescription GetParameterDescription(EffectHandle hnd)
        {
            return (hnd as ParameterDescription);
        }

        public TechniqueDescription GetTechniqueDescription(EffectHandle tech)
        {
            return (tech as TechniqueDescription);
        }

        public PassDescription GetPassDescription(EffectHandle pass)
        {
            return (pass as PassDescription);
        }

        /// <summary>
        /// Returns the first annotation with the given name, or null when none match.
        /// </summary>
        private EffectHandle FindAnno(ref System.Collections.Generic.List<ParameterDescription> list, String name)
        {
            foreach (ParameterDescription p in list)
                if (p.Name == name)
                    return p;

            return null;
        }

        /// <summary>
        /// Parameters that are themselves annotations have no annotations, so they fall through to
        /// null.
        /// </summary>
        public EffectHandle GetAnnotation(EffectHandle hnd, String name)
        {
            ParameterDescription d = hnd as ParameterDescription;
            if (d != null && d.IsAnnotation == false)
                return FindAnno(ref d.AnnoList, name);

            TechniqueDescription t = hnd as TechniqueDescription;
            if (t != null)
                return FindAnno(ref t.AnnoList, name);

            PassDescription p = hnd as PassDescription;
            if (p != null)
                return FindAnno(ref p.AnnoList, name);

            return null;
        }

        /// <summary>
        /// Only the upper bound is checked, so a negative index throws; annotation handles and
        /// unknown handle types give null.
        /// </summary>
        public EffectHandle GetAnnotation(EffectHandle hnd, int index)
        {
            ParameterDescription d = hnd as ParameterDescription;
            if (d != null && d.IsAnnotation == false)
            {
                if (index >= d.AnnoList.Count) return null;
                return d.AnnoList[index];
            }

            TechniqueDescription t = hnd as TechniqueDescription;
            if (t != null)
            {
                if (index >= t.AnnoList.Count) return null;
                return t.AnnoList[index];
            }

            PassDescription p = hnd as PassDescription;
            if (p != null)
            {
                if (index >= p.AnnoList.Count) return null;
                return p.AnnoList[index];
            }

            return null;
        }

        /// <summary>
        /// Only annotations carry a string value; any other handle gives null.
        /// </summary>
        public string GetString(EffectHandle hnd)
        {
            ParameterDescription d = hnd as ParameterDescription;
            if (d != null && d.IsAnnotation)
                return d.AnnotationValue.ValueString;
            return null;
        }

        /// <summary>
        /// Assigning a handle that is not a technique sets the technique to null, which turns Apply
        /// into a no-op.
        /// </summary>
        public EffectHandle Technique
        {
            set
            {
                technique = value as TechniqueDescription;
            }
            get
            {
                return technique;
            }
        }

        public IEffectStateManager StateManager
        {
            set
            {
                stateManager = value;
            }
            get
            {
                return stateManager;
            }
        }

        public EffectDescription Description
        {
            get { return EffectDesc; }
        }

        /// <summary>
        /// Clone ids restart at 0 on the first call with a new clock value and count up on each
        /// further call with the same value. With clock 7 three calls give 0, 1, 2; a call with
        /// clock 8 then gives 0.
        /// </summary>
        public int AllocClone(UInt64 clusterclock)
        {
            // With clock 5 the first call resets the count and returns 0, and the next two return
            // 1 and 2.
            if (lastFrame != clusterclock)
            {
                lastFrame = clusterclock;
                CloneCount = 0;
            }
            else
            {
                CloneCount++;
            }

            return CloneCount;
        }

        /// <summary>
        /// The chosen clone is stored for Apply and also passed to the native side.
        /// </summary>
        public unsafe void SetClone(int cloneid)
        {
            // Call this before Apply, because Apply sends CurrentClone rather than reading it back
            // from the native side.
            CurrentClone = cloneid;
            EffectApi.SetClone(fx, cloneid);
        }

        /// <summary>
        /// Always reports one pass; the flags are ignored.
        /// </summary>
        public int Begin(FX flags)
        {
            currentEnable = true;
            return 1;
        }

        public void BeginPass(int pass)
        {
            // The pass index is stored without a bounds check; it is checked only against -1 in
            // Apply and then handed to the native side.
            currentPass = pass;
        }

        /// <summary>
        /// Render state is applied only between Begin and End, with a pass selected by BeginPass
        /// and a technique set; otherwise nothing happens.
        /// </summary>
        public unsafe void Apply(GfxState gfx, VertexFormat fmt)
        {
            if (technique != null && currentEnable && currentPass >= 0)
            {
                unsafe
                {
                    // The technique is identified to the native side by its Index, and the clone
                    // by the value last given to SetClone.
                    EffectApi.ApplyGfxState(gfx.GetPrivateIntPtr(), fmt, fx, technique.Index, currentPass, CurrentClone);
                }
            }
        }

        public void EndPass()
        {
            // Resetting to -1 turns any Apply after EndPass into a no-op until the next BeginPass.
            currentPass = -1;
        }

        public void End()
        {
            // Clearing the flag stops Apply from reaching the native side until Begin is called
            // again.
            currentEnable = false;
        }

        /// <summary>
        /// Has an empty body, so calling it changes nothing.
        /// </summary>
        public void CommitChanges()
        {
        }

        /// <summary>
        /// Handles that are not ParameterDescription are ignored silently.
        /// </summary>
        public unsafe void SetTexture(EffectHandle parameter, VTexture tex)
        {
            ParameterDescription p = parameter as ParameterDescription;
            if (p != null)
            {
                // A null texture is sent as -1 cast to uint, i.e. all bits set.
                EffectApi.SetValueTexture(fx, p.Index, (uint)(tex != null ? (int)tex.Handle.Handle : -1));
            }
        }
        #endregion

        /// <summary>
        /// Backs the read-only Disposed property.
        /// </summary>
        private bool disposedValue;
        public bool Disposed
        {
            get { return disposedValue; }
        }
        public void Dispose()
        {
            // Forwards to the Dispose(bool) overload with true.
            Dispose(true);
        }
    }

    /// <summary>
    /// An Effect that is built from HLSL-style source text and can return its disassembly.
    /// </summary>
    public class EffectCompiler : Effect
    {
        /// <summary>
        /// Builds the object without compiling any source.
        /// </summary>
        public EffectCompiler()
        {
        }

        /// <summary>
        /// The macros, flags and dummy argument are not used. A failed Init throws a
        /// CompilationException carrying the error text.
        /// </summary>
        public EffectCompiler(String source, Macro[] defines, object dummy,
                              ShaderFlags flags, out String errors)
        {
            // Init receives the source and the constant 4; when it returns false, its errors out
            // value becomes the exception message.
            if (Init(source, out errors, 4) == false)
            {
                throw new SlimDX.CompilationException(errors);
            }
        }

        /// <summary>
        /// Has an empty body; the flags are not used.
        /// </summary>
        public void CompileEffect(ShaderFlags flags)
        {
        }

        public unsafe String Dissassemble()
        {
            // Converts the native pointer with the byte-pointer GetString overload, which is
            // separate from GetString(EffectHandle).
            byte* str = EffectApi.GetDissassembly(fx);
            return GetString(str);
        }
    }

    /// <summary>
    /// Empty type that only fills the defines parameter type of the EffectCompiler constructor.
    /// </summary>
    public class Macro
    {
    }
}
