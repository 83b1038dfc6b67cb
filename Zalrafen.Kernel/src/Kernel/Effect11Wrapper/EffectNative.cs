/*
 * Mirrors, as enums and sequential structs, the descriptions a native effect library fills, and
 * implements the part of Effect that compiles, describes, reads, writes and frees an effect. Init
 * compiles the source, then reads every parameter, technique and pass with their annotations once
 * into ParaDescs and TechDescs. Each description keeps its position as Index, and that position is
 * what later goes back to EffectApi. SetValue and GetValue marshal values through unmanaged
 * buffers freed in finally blocks. Dispose destroys the native effect once.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Kernel.Effect11Wrapper
{
    /// <summary>The type of an effect parameter or annotation.</summary>
    public enum ParameterType
    {
        /// <summary>
        /// Values count from 0 in this order and are read directly from the *Internal structs, so
        /// reordering changes how native types are read.
        /// </summary>
        Void = 0,
        Bool,
        Int,
        Float,
        String,
        Texture,
        Texture1D,
        Texture2D,
        Texture3D,
        TextureCube,
        Sampler,
        Struct,
    }

    /// <summary>How Begin saves the device state around an effect.</summary>
    [Flags]
    public enum FX
    {
        /// <summary>
        /// Flags combine; DoNotSaveState | DoNotSaveSamplerState is 5.
        /// </summary>
        None = 0,
        DoNotSaveState = 1,
        DoNotSaveShaderState = 2,
        DoNotSaveSamplerState = 4,
    }

    /// <summary>What a compiled effect holds.</summary>
    public struct EffectDescription
    {
        /// <summary>
        /// Both counts are copied from EffectInternal in Init.
        /// </summary>
        public int Techniques;
        public int Parameters;
    }

    /// <summary>The value an annotation carries: its type, its text and, for Bool and Int, its number.</summary>
    public struct AnnotationValue
    {
        /// <summary>
        /// GetValue uses ValueInt only when Type is Bool or Int; for other types it converts
        /// ValueString.
        /// </summary>
        public ParameterType Type;
        public string ValueString;
        public int ValueInt;
    }

    /// <summary>The object that sets the device state an effect's passes ask for (the shader node).</summary>
    public interface IEffectStateManager
    {
    }

    // The descriptions Zalrafen.Pure.dll fills; strings are its zero-terminated ANSI strings.

    [StructLayout(LayoutKind.Sequential)]
    public struct EffectInternal
    {
        public int Techniques;
        public int Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct TechniqueInternal
    {
        /// <summary>
        /// Pointers to native zero-terminated strings; GetString copies them, and a null pointer
        /// gives null.
        /// </summary>
        public byte* Name;
        public int Passes;
        public int Annotations;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PassInternal
    {
        public byte* Name;
        public int Annotations;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ParameterInternal
    {
        public byte* Name;
        public byte* Semantic;
        public ParameterType Type;
        public int Elements;
        public int Bytes;
        public int Columns;
        public int Rows;
        public int StructMembers;
        public int Annotations;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AnnotationInternal
    {
        public byte* Name;
        public ParameterType Type;
        public byte* ValueString;
        public int ValueInt;
    }

    /// <summary>
    /// The effect's making from source (<see cref="Init"/>: its parameters, techniques, passes and their
    /// annotations are read once), its values and its end.
    /// </summary>
    public partial class Effect
    {
        /// <summary>Compiles <paramref name="source"/>; false (with the compiler's errors) when it fails.</summary>
        public unsafe bool Init(string source, out string errors, int nodevice)
        {
            int ok = 0;
            byte* err = null;
            // fx is stored even when compiling fails, and ok stays 0 unless the native side
            // reports success.
            fx = EffectApi.CreateEffect(source, ref ok, &err, nodevice);
            // The compiler's messages are read on success too, so warnings come back with a true
            // result.
            errors = GetString(err);
            if (ok == 0 || fx == null) return false;

            EffectInternal ed;
            EffectApi.GetEffectDesc(fx, out ed);
            EffectDesc = new EffectDescription { Techniques = ed.Techniques, Parameters = ed.Parameters };

            // Clearing first keeps a second Init from appending to the old descriptions.
            ParaDescs.Clear();
            for (int i = 0; i < ed.Parameters; i++)
            {
                ParameterInternal pi;
                EffectApi.GetParameterDesc(fx, i, out pi);
                // Index i is the parameter's position, used later by SetValue and GetValue.
                ParameterDescription d = new ParameterDescription
                {
                    Name = GetString(pi.Name), Semantic = GetString(pi.Semantic), Type = pi.Type, Elements = pi.Elements,
                    Bytes = pi.Bytes, Columns = pi.Columns, Rows = pi.Rows, StructMembers = pi.StructMembers,
                    Annotations = pi.Annotations, Index = i,
                };
                for (int a = 0; a < pi.Annotations; a++)
                {
                    AnnotationInternal anno;
                    EffectApi.GetParameterAnno(fx, i, a, out anno);
                    d.AnnoList.Add(MakeAnno(ref anno));
                }
                ParaDescs.Add(d);
            }

            TechDescs.Clear();
            for (int t = 0; t < ed.Techniques; t++)
            {
                TechniqueInternal ti;
                EffectApi.GetTechniqueDesc(fx, t, out ti);
                TechniqueDescription td = new TechniqueDescription { Name = GetString(ti.Name), Passes = ti.Passes, Annotations = ti.Annotations, Index = t };
                for (int a = 0; a < ti.Annotations; a++)
                {
                    AnnotationInternal anno;
                    EffectApi.GetTechniqueAnno(fx, t, a, out anno);
                    td.AnnoList.Add(MakeAnno(ref anno));
                }
                // Passes are nested inside their technique, each with its own annotations.
                for (int p = 0; p < ti.Passes; p++)
                {
                    PassInternal pa;
                    EffectApi.GetPassDesc(fx, t, p, out pa);
                    PassDescription pd = new PassDescription { Name = GetString(pa.Name), Annotations = pa.Annotations, Index = p };
                    for (int a = 0; a < pa.Annotations; a++)
                    {
                        AnnotationInternal anno;
                        EffectApi.GetPassAnno(fx, t, p, a, out anno);
                        pd.AnnoList.Add(MakeAnno(ref anno));
                    }
                    td.PassList.Add(pd);
                }
                TechDescs.Add(td);
            }
            return true;
        }

        protected static unsafe string GetString(byte* s)
        {
            return s == null ? null : Marshal.PtrToStringAnsi((IntPtr)s);
        }

        /// <summary>Sets a parameter to a value (a float, vector, matrix, colour, bool or int).</summary>
        public unsafe void SetValue<T>(EffectHandle parameter, T value) where T : struct
        {
            ParameterDescription p = parameter as ParameterDescription;
            // Handles that are not parameter descriptions, and annotations, are ignored without an
            // error.
            if (p == null || p.IsAnnotation) return;
            // The buffer is sized to T's marshaled size and freed even if the native call throws.
            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            try
            {
                Marshal.StructureToPtr(value, mem, false);
                EffectApi.SetValue(fx, p.Index, mem);
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>Sets the elements of an array parameter.</summary>
        public unsafe void SetValue<T>(EffectHandle parameter, T[] values) where T : struct
        {
            ParameterDescription p = parameter as ParameterDescription;
            if (p == null || p.IsAnnotation || values == null) return;
            int size = Marshal.SizeOf(typeof(T));
            // Math.Max(1, ...) still allocates for an empty array, whose count passed on is 0.
            IntPtr mem = Marshal.AllocHGlobal(size * Math.Max(1, values.Length));
            try
            {
                // Element i goes at byte offset i * size.
                for (int i = 0; i < values.Length; i++) Marshal.StructureToPtr(values[i], mem + i * size, false);
                EffectApi.SetValueArray(fx, p.Index, mem, 0, values.Length);
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>The value of a parameter, or of an annotation (its number, or its text read as T).</summary>
        public unsafe T GetValue<T>(EffectHandle parameter) where T : struct
        {
            ParameterDescription p = parameter as ParameterDescription;
            if (p == null) return default(T);
            if (p.IsAnnotation)
            {
                AnnotationValue v = p.AnnotationValue;
                if (v.Type == ParameterType.Bool || v.Type == ParameterType.Int)
                    return (T)Convert.ChangeType(v.Type == ParameterType.Bool ? (object)(v.ValueInt != 0) : v.ValueInt, typeof(T));
                // Other types parse the text with the invariant culture, so "0.5" read as float
                // gives 0.5 whatever the locale.
                return (T)Convert.ChangeType(v.ValueString, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            // The buffer covers the parameter's full Bytes even when T is smaller: a 16-byte
            // float4 read as float allocates 16 bytes and returns the first 4.
            IntPtr mem = Marshal.AllocHGlobal(Math.Max(Marshal.SizeOf(typeof(T)), p.Bytes));
            try
            {
                EffectApi.GetValue(fx, p.Index, mem);
                return (T)Marshal.PtrToStructure(mem, typeof(T));
            }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>The first <paramref name="count"/> elements of an array parameter.</summary>
        public unsafe T[] GetValue<T>(EffectHandle parameter, int count) where T : struct
        {
            ParameterDescription p = parameter as ParameterDescription;
            // The result always has Max(0, count) elements and stays zero-filled when the handle
            // is invalid.
            T[] result = new T[Math.Max(0, count)];
            if (p == null || p.IsAnnotation || count <= 0) return result;
            int size = Marshal.SizeOf(typeof(T));
            IntPtr mem = Marshal.AllocHGlobal(size * count);
            try
            {
                // count elements are read from element 0 and laid out at size-byte steps.
                EffectApi.GetValueArray(fx, p.Index, mem, 0, count);
                for (int i = 0; i < count; i++) result[i] = (T)Marshal.PtrToStructure(mem + i * size, typeof(T));
            }
            finally { Marshal.FreeHGlobal(mem); }
            return result;
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            // A second call returns at once, so DestroyEffect runs at most once; the disposing
            // argument is not consulted.
            if (disposedValue) return;
            if (fx != null) EffectApi.DestroyEffect(fx);
            fx = null;
            disposedValue = true;
        }
    }
}
