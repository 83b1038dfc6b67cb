/*
 * Maps an input string to its zero-based position in a comma-separated list of names and publishes
 * that position on R8, or -1 when nothing matches. Validation runs in two stages. When R1
 * validates, the list is split, trimmed, optionally lowercased and indexed into a hashtable that
 * is cached in instance fields. Then, on R0 or R1, the input is folded the same way and looked up
 * against that cache. The trimmed names keep their original case for GetNames, which supplies the
 * choices offered for the Input property.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Text
{
  [VToolBoxItem(Category="Logic", Name="Enumeration", Text="Enum", 
   VIcon="Icons.Enum.png", VAssembly="Zalrafen.Nodes.Design")]
  [ClassIcon("Icons.Enum.png", Export=true, Assembly="Zalrafen.Nodes.Design")] 
  [Sort(35)]
  public class StringEnumeration : VComponent, IManagedCategories, IStringEnum
  {
    /// <summary>
    /// This is the result slot on R8, and it is written only by ValidateComponent2.
    /// </summary>
    VInt32 _Index;
    protected VString _Names;
    protected VString _Input;
    protected VBoolean _CaseSensitive;

    protected override BGroup InputGroups
    {
      get { return (BGroup.R0 | BGroup.R1); }
    }

    /// <summary>
    /// The lookup runs when R0 or R1 validates, so a change to Names or CaseSensitive also re-runs
    /// it against the new list.
    /// </summary>
    public StringEnumeration(VSite site, string name)
      : base(site, name)
    {
      _Names = new VString(BGroup.R1, this, @"On, Off");
      _CaseSensitive = new VBoolean(BGroup.R1, this, false);
      // The default 'On' matches the first default name, so the first validation yields Index 0.
      _Input = new VString(BGroup.R0 | BGroup.R1, this, @"On");
      _Index = new VInt32(BGroup.R8, this);
    }

    [VBindable(true)]
    public int Index
    {
      get { return _Index.Value; }
    }

    [TextEditor(VTextType.Value, false), 
    Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    [Category("Enumeration"), DefaultValue(""), Sort(0)]
    public string Names
    {
      get { return _Names.Value; }
      set { _Names.SetValue(value); }
    }

    [StringEnum()]
    [Category("Enumeration"), DefaultValue(""), Sort(2)]
    public string Input
    {
      get { return _Input.Value; }
      set { _Input.SetValue(value); }
    }

    [Category("Enumeration"), DefaultValue(false), Sort(1)]
    public bool CaseSensitive
    {
      get { return _CaseSensitive.Value; }
      set { _CaseSensitive.SetValue(value); }
    }

    protected override void Serialize(
      ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      // This order must mirror Deserialize exactly. The cached count, toks, toksOrig and hash are
      // not written, and they are rebuilt only when R1 next validates.
      serializer.WriteVersion(1);
      serializer.Write(_Names);
      serializer.Write(_CaseSensitive);
      serializer.Write(_Input);
      serializer.Write(_Index);
    }

    protected override void Deserialize(
      IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);
      _Names = (VString)deserializer.ReadObject();
      _CaseSensitive = (VBoolean)deserializer.ReadObject();
      _Input = (VString)deserializer.ReadObject();
      _Index = (VInt32)deserializer.ReadObject();
    }

    /// <summary>
    /// The R1 stage builds this cache: toks holds the names ready for comparison, toksOrig the
    /// trimmed originals, and hash maps each comparison name to its index. Before the first R1
    /// pass, count is 0 and the arrays are null.
    /// </summary>
    int count;
    string[] toksOrig;
    string[] toks;

    System.Collections.Hashtable hash;

    /// <summary>
    /// This snapshot of CaseSensitive is taken in the R1 stage, so the input is folded by the same
    /// rule that was applied to the names.
    /// </summary>
    private bool caseSensitive;

    protected override BGroup ValidateComponent2(VRenderer renderer, 
      VDevice device, BGroup groups)
    {
      if ((groups & BGroup.R1) != 0)
      {
        count = 0;
        caseSensitive = _CaseSensitive.Value;

        string names;
        names = _Names.Value;
        // A null list is treated as empty. Split on an empty string yields one empty token, so
        // count becomes 1 and an empty Input matches index 0.
        if (names == null) names = "";
        
        toks = names.Split(',');

        count = toks.Length;
        toksOrig = new string[count];

        if (hash == null)
          hash = new System.Collections.Hashtable();
        else
          hash.Clear();

        for (int i = 0; i < count; i++)
        {
          toks[i] = toks[i].Trim();
          toksOrig[i] = toks[i];
          if (!caseSensitive) toks[i] = toks[i]
            .ToLower(CultureInfo.InvariantCulture);
          
          // With case folding, 'On' and 'on' collapse to one key, and a repeated key keeps the
          // later index.
          hash[toks[i]] = i;
        }
      }

      if ((groups & (BGroup.R0 | BGroup.R1)) != 0)
      {
        string val = _Input.Value;
        if (!caseSensitive && val != null) val = val
          .ToLower(CultureInfo.InvariantCulture);

        int newIdx = -1;

        // One or two names are compared directly, and three or more go through the hashtable. For
        // example, Names 'On, Off' without case sensitivity gives toks 'on' and 'off', so Input
        // 'OFF' folds to 'off' and yields 1. A null Input or no match leaves -1.
        if (val != null) switch (count)
        {
          case 0: break;
          case 1: if (toks[0].Equals(val)) newIdx = 0; break;
          case 2:
            if (toks[0].Equals(val)) newIdx = 0;
            else if (toks[1].Equals(val)) newIdx = 1;
            break;
          default:
            object o = hash[val];
            if (o != null) newIdx = (int)o;
            break;
        }

        // R8 is added to the returned groups only when SetValue on the index returns true.
        if (_Index.SetValue(newIdx))
          groups |= BGroup.R8;
      }

      return groups;
    }

    #region IManagedCategories Members

    public bool CanSort
    {
      get { return true; }
    }

    public string[] GetDefaultCollapsed()
    {
      return null;
    }

    public string[] GetSortedCats()
    {
      return new string[] { "Text", "Separator" };
    }

    #endregion

    #region IStringEnum Members

    public string[] GetNames(string property)
    {
      // Returns null for any property other than Input, and also returns null for Input until the
      // first R1 validation fills toksOrig.
      if (property == "Input")
        return toksOrig;
      return null;
    }

    #endregion
  }
}
