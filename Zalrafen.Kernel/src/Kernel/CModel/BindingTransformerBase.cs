/*
 * Matches bindings against the property and event member pairs of an InterfaceDecl. When exactly
 * one binding matches, it rewrites that binding with a property or event transformer built from
 * the matching pair. One private matcher serves all three public methods. In test mode it stops at
 * the first match; otherwise it collects every match together with its pair in two parallel lists.
 * Transform requires exactly one match and chooses the transformer by binding kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zalrafen.Kernel.CModel
{
  partial class BindingTransformerBase
  {
    /// <summary>
    /// Returns null rather than an empty list when nothing matches or the input is too small: a
    /// null declaration or bindings, fewer than two declaration members, no bindings, or no pairs.
    /// A property binding matches a property pair only when neither source-to-subtype nor
    /// subtype-to-target would bind directly. An event binding matches every event pair. A binding
    /// that matches several pairs is added once per pair, so the two lists stay aligned index by
    /// index.
    /// </summary>
    private static ICollection CanTransform(InterfaceDecl interfaceDecl, ICollection bindings, out ICollection _retPairs, bool justTest)
    {
      _retPairs = null;

      // check
      bool notSufficient =
        interfaceDecl == null ||
        bindings == null ||
        interfaceDecl.Count < 2 ||
        bindings.Count == 0;

      if (notSufficient) return null;

      ArrayList retVal = null;
      ArrayList retPairs = null;

      MemberPair[] mparray = interfaceDecl.GetPairs();

      if (mparray == null || mparray.Length == 0)
        return null;

      // try each binding
      foreach (VBinding vb in bindings)
      {
        VPropertyBinding pb = vb as VPropertyBinding;
        VEventBinding eb = vb as VEventBinding;

        if (pb != null)
        {
          foreach (MemberPair mp in mparray)
          {
            if (!mp.IsProperty) continue;

            if (VPropertyBinding.ExamineMethod(pb.SourceP.PropertyDescriptor.PropertyType, mp.SubType) == VPropertyBindMethod.Direct)
              continue;

            if (VPropertyBinding.ExamineMethod(mp.SubType, pb.TargetP.PropertyDescriptor.PropertyType) == VPropertyBindMethod.Direct)
              continue;

            if (retVal == null)
            {
              retVal = new ArrayList ();
              retPairs = new ArrayList();
              // The out list is only set when the first match is found, so it is null whenever the
              // return value is null.
              _retPairs = retPairs;
            }

            //found it
            retVal.Add(pb);
            retPairs.Add(mp);

            // In test mode the list returned holds exactly one binding; callers only check it for
            // null.
            if (justTest) return retVal;
          }
        }
        else if (eb != null)
        {
          foreach (MemberPair mp in mparray)
          {
            if (!mp.IsEvent) continue;

            if (retVal == null)
            {
              retVal = new ArrayList ();
              retPairs = new ArrayList();
              _retPairs = retPairs;
            }

            //found it
            retVal.Add(eb);
            retPairs.Add(mp);

            if (justTest) return retVal;
          }
        }
      }

      // return the identified bindings
      return retVal;
    }

    public static bool CanTransform(InterfaceDecl interfaceDecl, ICollection bindings)
    {
      ICollection dummy;
      return CanTransform(interfaceDecl, bindings, out dummy, true) != null;
    }

    public static ICollection FilterBindings(InterfaceDecl interfaceDecl, ICollection bindings)
    {
      ICollection dummy;
      return CanTransform(interfaceDecl, bindings, out dummy, false);
    }

    public static void Transform(
      InterfaceDecl interfaceDecl, ICollection bindings, IVComponent component)
    {
      ICollection pairs;    // matching member pairs
      ICollection bnds = CanTransform(interfaceDecl, bindings, out pairs, false);
      // Exactly one match is required. Two matching bindings, or one binding matching two pairs,
      // both give a count of 2, and nothing is transformed.
      if (bnds == null || bnds.Count != 1) return;

      VBinding[] _bnds = new VBinding[1];
      bnds.CopyTo(_bnds, 0);

      MemberPair[] _pairs = new MemberPair[1];
      // pairs is not null here, because it was assigned together with the first match and has the
      // same count.
      pairs.CopyTo(_pairs, 0);

      // The matched pair's input and output names fill a property transformer attribute; the
      // remaining arguments are null.
      if (_bnds[0] is VPropertyBinding && _pairs[0].IsProperty)
      {
        // try to property
        PropertyBindingTransformerAttribute.PropertyBindingTransformer t = new
          PropertyBindingTransformerAttribute.PropertyBindingTransformer(
            new PropertyBindingTransformerAttribute(null, null,
            _pairs[0].InputName, _pairs[0].OutputName), component);

        t.Transform(bnds, component);
      }
      else if (_bnds[0] is VEventBinding && _pairs[0].IsEvent)
      {
        // try to event
        EventBindingTransformerAttribute.EventBindingTransformer t = new
          EventBindingTransformerAttribute.EventBindingTransformer(
          new EventBindingTransformerAttribute(_pairs[0].InputName, _pairs[0].OutputName));

        // The event case builds its attribute from the same input and output pair names.
        t.Transform(bnds, component);
      }
    }
  }
}
