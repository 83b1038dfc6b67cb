/*
 * Wraps the jacks of a DVS board handle. DvsJackList discovers every jack index that sv_jack_find
 * accepts and exposes fixed roles by position. DvsJack reads and writes per-jack options through
 * the native option calls on the same handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace Zalrafen.Kernel.Sys.DVS
{
  public class DvsJackList : ICollection
  {
    IntPtr sv;
    ArrayList jacks;

    internal DvsJackList(IntPtr sv) {
      this.sv = sv;

      // build jacks list
      jacks = new ArrayList();
      // Probes indexes from 0 upward and stops at the first one the native lookup rejects, so the
      // list holds the contiguous jacks starting at 0.
      for (int i = 0; ; ++i) {
        try {
          jacks.Add(new DvsJack(sv, i));
        } catch (IndexOutOfRangeException) {
          break;
        }
      }

      {
        // Reads an option from jack 0 right after building the list; with no jacks, this[0] throws
        // ArgumentOutOfRangeException from the ArrayList.
        DvsJack jack = DefaultOutput;
        int mode = jack[DvsOption.IOMODE];
      }
    }

    public DvsJack this[int jack] { get { return (DvsJack)jacks[jack]; } }
    
    public DvsJack DefaultOutput { get { return this[0]; } }
    public DvsJack DefaultInput { get { return this[1]; } }
    /// <summary>
    /// Input A and the default input are the same jack, at position 1.
    /// </summary>
    public DvsJack InputA { get { return this[1]; } }
    /// <summary>
    /// Returns the input B jack if there is one, null otherwise
    /// </summary>
    public DvsJack InputB { get { return (jacks.Count < 4 ? null : this[3]); } }

    #region ICollection Members

    public bool IsSynchronized { get { return false; } }

    public int Count { get { return jacks.Count; } }

    public void CopyTo(Array array, int index) { }
    public object SyncRoot { get { return this; } }

    #endregion

    #region IEnumerable Members

    public IEnumerator GetEnumerator() { return null; }

    #endregion
  }

  public class DvsJack
  {
    private IntPtr sv;
    int jack;
    string name;

    [DllImport("dvsoem.dll")] static extern int sv_jack_find(
      IntPtr sv, int jack, IntPtr pstring, int stringsize, out int pjack);
    [DllImport("dvsoem.dll")] static extern int sv_jack_option_get(
      IntPtr sv, int jack, DvsOption option, out int pvalue);
    [DllImport("dvsoem.dll")] static extern int sv_jack_option_set(
      IntPtr sv, int jack, DvsOption option, int pvalue);

    public int Index { get { return jack; } }
    
    public int this[DvsOption option]
    {
      get { int value; DvsException.ApiCall(sv_jack_option_get(sv, jack, option, out value), "sv_jack_option_get failed"); return value; }
      set { DvsException.ApiCall(sv_jack_option_set(sv, jack, option, value), "sv_jack_option_set failed"); }
    }

    internal DvsJack(IntPtr sv, int index) {
      this.sv = sv;

      // A 256-byte unmanaged buffer receives the ANSI jack name; it is freed in finally whether or
      // not the lookup succeeds.
      IntPtr name = Marshal.AllocHGlobal(256);
      try {
        if (sv_jack_find(sv, index, name, 256, out jack) != 0) {
          // A non-zero status becomes IndexOutOfRangeException, which the list constructor uses as
          // its end-of-enumeration signal.
          throw new IndexOutOfRangeException();
        }

        this.jack = index;

        this.name = Marshal.PtrToStringAnsi(name);
      } finally {
        Marshal.FreeHGlobal(name);
      }
    }
  }
}
