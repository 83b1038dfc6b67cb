/*
 * Gathers what a member carries into a list of descriptors: its plain value, incoming and outgoing
 * bindings, an exposing member and an expression. Each descriptor can turn itself into a key/value
 * pair and can replay itself onto a target. The model-side Create overloads build the list from
 * live objects, filtered by the context's MigrationData flags, and add parts in the order value,
 * exposing, in-bindings, out-bindings, expression. The pair-based Create rebuilds the list from
 * pairs read back from JSON. Descriptors yields the pairs for writing, and ApplyOnTarget passes
 * the member name, target and flags to each descriptor in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel
{

  /// <summary>
  /// Class used to write complex values through a IValueSelectionObject
  /// </summary>
  public sealed class ComplexValue
  {
    /// <summary>
    /// Holds the plain value under the key "Value".
    /// </summary>
    private sealed class ValueDescriptor : DescriptorBase
    {
      public object Value;

      public override KeyValuePair<string, object> GetKvp(StreamingContext context)
      {
        return new KeyValuePair<string, object>("Value", Value);
      }

      /// <summary>
      /// Returns null for any other key so the caller can try the next descriptor kind.
      /// </summary>
      public static DescriptorBase Create(KeyValuePair<string, object> kvp, JsonSerializerContext context)
      {
        if (kvp.Key == "Value")
        {
          return new ValueDescriptor() { Value = kvp.Value };
        }
        else
        {
          return null;
        }
      }

      public override bool ApplyOnTarget(string name, IValueSelectionObject target, bool fromLocalProcess, MigrationData migrateData, JsonSelection.MigrationIssues issues)
      {
        // Writes only when the Values flag is set and returns SetValue's result. An exception is
        // recorded as an issue with the member name and message, and the method returns false.
        if ((migrateData & MigrationData.Values) != 0)
        {
          try
          {
            IMember np;
            return (target as IValueSelectionObjectWritable).SetValue(name, Value, null, out np);
          }
          catch (Exception ex)
          {
            issues?.Add(string.Format(SR.E21608, name, ex.Message));
          }
        }

        return false;
      }
    }

    /// <summary>
    /// IsSourceOf false means bindings into this member, written under "Bound". True means bindings
    /// from this member to others, written under "SourceOf".
    /// </summary>
    private sealed class BoundDescriptor : DescriptorBase
    {
      public bool IsSourceOf = false;
      /// <summary>
      /// One end of a binding, named by an owner ID ("Project", "Scene" or a component Guid) and a
      /// member name, written as "ID:MemberName".
      /// </summary>
      private class SingleBinding
      {
        public string ID;
        public string MemberName;

        public override string ToString()
        {
          return ID + ":" + MemberName;
        }

        public static SingleBinding FromString(string str)
        {
          if (str != null)
          {
            var parts = str.Split(':');
            // Exactly one colon is required. "Scene:Speed" gives ID Scene and member Speed, while
            // "Speed" or "a:b:c" gives null, which Create later filters out.
            if (parts != null && parts.Length == 2)
            {
              return new SingleBinding()
              {
                ID = parts[0],
                MemberName = parts[1]
              };
            }
          }
          return null;
        }

        public bool ApplyOnTarget(bool isOutBinding, string name, IValueSelectionObject target, IMember member, JsonSelection.MigrationIssues issues)
        {
          // "Project" resolves to the project's animation data, "Scene" to the scene data of the
          // site owning the member, and a Guid to a component on that same site. Any other ID
          // leaves the owner null and ends in the not-found issue.
          IValueSelectionObject owner = null;
          if (string.Equals(ID, "Project", StringComparison.InvariantCultureIgnoreCase))
          {
            owner = VCommonRemoting2.Renderer?.ProjectFile?.ProjectData?.Animation;
          }
          else if (string.Equals(ID, "Scene", StringComparison.InvariantCultureIgnoreCase))
          {
            owner = (member?.Owner?.Site as Zalrafen.Kernel.Sys.VScene)?.SceneData;
          }
          else if (Guid.TryParse(ID, out Guid gid))
          {
            owner = member?.Owner?.Site?.Components?[gid];
          }

          // Find member
          IMember source = null;
          // On an animation owner the name may be a channel Guid, as written by Create for
          // non-data channels, so the channel's member is tried before a lookup by name.
          if (owner is Zalrafen.Kernel.Animation.Animation anim && Guid.TryParse(MemberName, out Guid chid))
          {
            source = anim.Channels[chid]?.Member;
          }

          if (source != null || (owner?.TryGetMember(MemberName, out source) ?? false))
          {
            try
            {
              // For an out binding the restored member is passed to Bind first and the found
              // member second; for an in binding the order is swapped. The member passed second
              // has its current property binding disposed before Bind is called. Success means
              // Bind returned a binding.
              if (isOutBinding)
              {
                (source.Binding as VPropertyBinding)?.Dispose();
                return VBinding.Bind(member, source) != null;
              }
              else
              {
                (member.Binding as VPropertyBinding)?.Dispose();
                return VBinding.Bind(source, member) != null;
              }
            }
            catch (Exception ex)
            {
              issues?.Add(string.Format(SR.E21609, name, ex.Message));
            }
          }
          else
          {
            // The issue names the side that was not found: Target for out bindings, Source for in
            // bindings.
            issues?.Add(string.Format(SR.E21616, name, isOutBinding ? "Target" : "Source", MemberName));
          }

          return false;
        }
      }
      private SingleBinding[] Bindings;

      /// <summary>
      /// Entries are joined with ", " and split on ',' with empty entries removed, and each entry is
      /// trimmed before parsing.
      /// </summary>
      public override KeyValuePair<string, object> GetKvp(StreamingContext context)
      {
        return new KeyValuePair<string, object>
          ( IsSourceOf ? "SourceOf" : "Bound"
          , string.Join(", ", Bindings.Select(b => b.ToString()))
          );
      }

      public static DescriptorBase Create(KeyValuePair<string, object> kvp, JsonSerializerContext context)
      {
        // "Bound" maps to false, "SourceOf" to true, and any other key to null, which means the
        // pair is not a binding.
        var set =
          kvp.Key == "Bound" ?
            false
          : kvp.Key == "SourceOf" ?
            true
          : (bool?)null;

        if (set != null)
        {
          // "Project:Gain, Scene:Level" gives two bindings. Entries are trimmed and malformed ones
          // are dropped, so a non-empty string with no valid entry still yields a descriptor
          // holding an empty array.
          var strs = (kvp.Value as string)?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
          if (strs?.Length > 0)
          {
            return new BoundDescriptor()
            {
              IsSourceOf = set.Value,
              Bindings = strs.Select(t => SingleBinding.FromString(t.Trim())).Where(b => b != null).ToArray()
            };
          }
        }

        return null;
      }

      public override bool ApplyOnTarget(string name, IValueSelectionObject target, bool fromLocalProcess, MigrationData migrateData, JsonSelection.MigrationIssues issues)
      {
        // Both directions require the BindingsIn flag and fromLocalProcess; without them nothing
        // is bound and false is returned.
        if (Bindings != null && fromLocalProcess && (migrateData & MigrationData.BindingsIn) != 0)
        {
          if (target.TryGetMember(name, out var member))
          {
            bool ret = true;
            // Every binding is attempted even after one fails. The result is true only when all
            // succeed, and it is also true for an empty list.
            foreach (var b in Bindings)
            {
              if (b != null)
              {
                if (!b.ApplyOnTarget(IsSourceOf, name, target, member, issues))
                {
                  ret = false;
                }
              }
            }

            return ret;
          }
          else
          {
            issues?.Add(string.Format(SR.E21610, name));
          }
        }

        return false;
      }

      /// <summary>
      /// Builds the written form from live bindings by naming the far end of each: the target
      /// member for out bindings, the source member for in bindings.
      /// </summary>
      public static DescriptorBase Create(bool isOutBindings, VBinding[] bindings)
      {
        var sb = bindings
          .Where(b => b != null)
          .Select(b => 
          {
            var m = isOutBindings ? b.TargetMember : b.SourceMember;
            var id = string.Format("{0}", m.Owner.ID);

            var properties = m.Owner?.Properties;

            // Project and scene data get the fixed IDs "Project" and "Scene". Other owners use
            // their ID as text.
            if (isOutBindings ? b.TargetIsProjectData : b.SourceIsProjectData)
              return new SingleBinding() { ID = "Project", MemberName = m.Name };
            else if (isOutBindings ? b.TargetIsSceneData : b.SourceIsSceneData)
              return new SingleBinding() { ID = "Scene", MemberName = m.Name };
            else if (m.Owner is Zalrafen.Kernel.Animation.Animation)
            {
              // The channel comes from the property's channel descriptor or, for an animation
              // event, from the event itself.
              var c = ((Zalrafen.Kernel.Animation.ChannelBase)((m as VProperty)?.PropertyDescriptor as Zalrafen.Kernel.Animation.PropertyChannel.VPropertyChannelPD)?.Channel)
                     ?? ((m as AnimationEvent)?.Channel);

              // Data channels are found again by member name and other channels by channel ID,
              // which SingleBinding.ApplyOnTarget parses as a Guid. A member with no channel is
              // skipped.
              if (c is IDataChannel)
                return new SingleBinding() { ID = id, MemberName = m.Name };
              else if(c != null)
                return new SingleBinding() { ID = id, MemberName = c.ID.ToString() };
              else
                return null;
            }
            else
              return new SingleBinding() { ID = id, MemberName = m.Name };
          })
          .Where(s => s != null).ToArray();

        // Null when no binding end could be named; AddDescriptor ignores null.
        if (sb != null && sb.Length > 0)
        {
          return new BoundDescriptor()
          {
            IsSourceOf = isOutBindings,
            Bindings = sb
          };
        }
        else
          return null;
      }
    }

    /// <summary>
    /// Holds an expression text that is applied as an Lfo to single-valued members.
    /// </summary>
    private sealed class ExpressionDescriptor : DescriptorBase
    {
      public string Expression;

      public override KeyValuePair<string, object> GetKvp(StreamingContext context)
      {
        // A null expression is written as an empty string.
        return new KeyValuePair<string, object>("Expression", Expression ?? "");
      }

      public static DescriptorBase Create(KeyValuePair<string, object> kvp, JsonSerializerContext context)
      {
        if (kvp.Key == "Expression" && (kvp.Value as string) is string expr)
        {
          return new ExpressionDescriptor() { Expression = expr };
        }
        else
        {
          return null;
        }
      }

      /// <summary>
      /// No migration flag is checked here. The expression applies only when the member exists, is
      /// a VSingle and the text parses as an Lfo; otherwise it returns false without recording an
      /// issue.
      /// </summary>
      public override bool ApplyOnTarget(string name, IValueSelectionObject target, bool fromLocalProcess, MigrationData migrateData, JsonSelection.MigrationIssues issues)
      {
        // Try to find existing target property
        if (target.TryGetMember(name, out var member) &&
          member is VSingle vs &&
          Lfo.TryParse(Expression, out var lfo))
        {
          Lfo.Acquire(vs, lfo);
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Refers to the member that exposes this one, written as that member's object ID in the
    /// serializer context.
    /// </summary>
    private sealed class ExposedDescriptor : DescriptorBase
    {
      public IMember ExposingMember;

      public override KeyValuePair<string, object> GetKvp(StreamingContext context)
      {
        var jsonCtx = context.Context as JsonSerializerContext;
        // The ID is 0 when the context is not a JsonSerializerContext or has no ID for the member.
        // Only a positive ID records the member as LastExposing.
        var id = jsonCtx?.GetObjectID(ExposingMember) ?? 0;
        if (id > 0)
        {
          jsonCtx.LastExposing = ExposingMember;
        }

        return new KeyValuePair<string, object>("Exposed", id);
      }

      public static DescriptorBase Create(KeyValuePair<string, object> kvp, JsonSerializerContext context)
      {
        // JSON integers arrive as long, hence the long pattern and the narrowing cast for the
        // context lookup. An ID with no object, or one whose object is not a member, yields null.
        if (kvp.Key == "Exposed" && 
              kvp.Value is long id && 
              context.TryGetObject((int)id, out object obj))
        {
          if (obj is IMember member)
          {
            return new ExposedDescriptor() { ExposingMember = member };
          }
        }

        return null;
      }

      public override bool ApplyOnTarget(string name, IValueSelectionObject target, bool fromLocalProcess, MigrationData migrateData, JsonSelection.MigrationIssues issues)
      {
        // Points the exposing member at the target's member of this name. A missing, mismatched or
        // unsupported member is recorded as an issue and gives false.
        if (target.TryGetMember(name, out var member))
        {
          // Exposed method
          if (ExposingMember is VExposedMethod exMet)
          {
            if (member is VMethod method)
            {
              exMet.SetRealMethod(null, method);
              return true;
            }
            else
            {
              issues?.Add(string.Format(SR.E21611, name));
              return false;
            }
          }

          // Exposed property
          if (ExposingMember is VProperty exProp)
          {
            if (member is VProperty prop)
            {
              try
              {
                // The exposing property is pointed at the new real property first. The new
                // property then takes over the exposing link and the old property's binding, and
                // finally the old property is cleared of both.
                var oldProp = exProp.RealProp;
                exProp.SetRealProp(prop);
                prop._SetExposingAndBinding(exProp, oldProp.Binding);
                oldProp._SetExposingAndBinding(null, null);

                // Move property descriptor
                var expd = exProp.PropertyDescriptor as VExposurePropertyDescriptor;
                
                // Try with the old exposing prop, if none the old prop
                var exAttrib = expd?.ExposeAttributes ?? oldProp.deserExAttr;

                // The old exposure descriptor is removed from the owner's properties and a fresh
                // one is built for the exposing property, carrying over the expose attributes
                // found above.
                if (expd != null)
                  VComponent.SaveRemoveProperty(exProp.Owner.Properties, expd);

                expd = new VExposurePropertyDescriptor(exProp);

                exProp.Owner.Properties.Add(expd);
                if (exAttrib != null)
                  expd.ExposeAttributes = exAttrib.Value;

                return true;
              }
              catch (Exception ex)
              {
                issues?.Add(string.Format(SR.E21614, name, ex.Message));
                return false;
              }
            }
            else
            {
              issues?.Add(string.Format(SR.E21615, name));
              return false;
            }
          }
          else
          {
            issues?.Add(string.Format(SR.E21612, name));
            return false;
          }
        }
        else
        {
          issues?.Add(string.Format(SR.E21613, name));
          return false;
        }
      }
    }

    /// <summary>
    /// Common shape of the four descriptor kinds: GetKvp gives the key and value to write, and
    /// ApplyOnTarget restores onto a named member and reports success.
    /// </summary>
    private abstract class DescriptorBase
    {
      public abstract KeyValuePair<string, object> GetKvp(StreamingContext context);

      public abstract bool ApplyOnTarget(string name, IValueSelectionObject target, bool fromLocalProcess, MigrationData migrateData, JsonSelection.MigrationIssues issues);
    }

    /// <summary>
    /// Stays null until the first descriptor is added; Descriptors and ApplyOnTarget treat null as
    /// empty.
    /// </summary>
    private List<DescriptorBase> descriptors;

    private ComplexValue()
    {
    }

    /// <summary>
    /// The value itself is never included. Returns null rather than an empty wrapper when no
    /// flag-enabled part is present, and a null context enables all flags.
    /// </summary>
    public static object Create(
        JsonSerializerContext context,
        string expression,
        IMember exposing,
        VBinding[] outBindings,
        VBinding[] inBindings)
    {
      var flags = context?.MigrateData ?? MigrationData.All;

      ComplexValue ret = null;

      if ((flags & MigrationData.Exposings) != 0 && exposing != null)
        (ret ?? (ret = new ComplexValue())).AddExposing(exposing);

      if ((flags & MigrationData.BindingsIn) != 0 && inBindings != null && inBindings.Length != 0)
        (ret ?? (ret = new ComplexValue())).AddBinding(false, inBindings);

      if ((flags & MigrationData.BindingsOut) != 0 && outBindings != null && outBindings.Length != 0)
        (ret ?? (ret = new ComplexValue())).AddBinding(true, outBindings);

      if ((flags & MigrationData.Expressions) != 0 && expression != null)
        (ret ?? (ret = new ComplexValue())).AddExpression(expression);

      return ret;
    }

    public static object Create(
        JsonSerializerContext context,
        object value,
        string expression,
        IMember exposing,
        VBinding[] outBindings,
        VBinding[] inBindings)
    {
      var flags = context?.MigrateData ?? MigrationData.All;

      ComplexValue ret = null;

      // The value is added whenever the Values flag is set, even when it is null.
      if ((flags & MigrationData.Values) != 0)
        (ret ?? (ret = new ComplexValue())).AddValue(value);

      if ((flags & MigrationData.Exposings) != 0 && exposing != null)
        (ret ?? (ret = new ComplexValue())).AddExposing(exposing);

      if ((flags & MigrationData.BindingsIn) != 0 && inBindings != null && inBindings.Length != 0)
        (ret ?? (ret = new ComplexValue())).AddBinding(false, inBindings);

      if ((flags & MigrationData.BindingsOut) != 0 && outBindings != null && outBindings.Length != 0)
        (ret ?? (ret = new ComplexValue())).AddBinding(true, outBindings);

      if ((flags & MigrationData.Expressions) != 0 && expression != null)
        (ret ?? (ret = new ComplexValue())).AddExpression(expression);

      // With nothing added, or with only the value descriptor, the raw value is returned, so a
      // plain value is written plainly instead of being wrapped.
      if (ret == null)
      {
        return value;
      }

      if (ret.descriptors.Count == 1 &&
          ret.descriptors[0] is ValueDescriptor)
        return value;

      return ret;
    }

    /// <summary>
    /// Each pair is offered to the descriptor kinds in the order value, binding, exposed,
    /// expression, and the first kind that accepts it wins. A pair none accepts, such as the "@"
    /// type marker, is dropped.
    /// </summary>
    public static ComplexValue Create(
      IEnumerable<KeyValuePair<string, object>> kvps,
      JsonSerializerContext context)
    {
      var ret = new ComplexValue();

      if (kvps != null)
      {
        foreach (var kvp in kvps)
        {
          ret.AddDescriptor(
            ValueDescriptor.Create(kvp, context) ??
            BoundDescriptor.Create(kvp, context) ??
            ExposedDescriptor.Create(kvp, context) ??
            ExpressionDescriptor.Create(kvp, context)
            );
        }
      }

      return ret;
    }

    internal IEnumerable<KeyValuePair<string, object>> Descriptors(StreamingContext context)
    {
      if(descriptors != null)
      {
        foreach(var desc in descriptors)
        {
          yield return desc.GetKvp(context);
        }
      }
    }

    private void AddDescriptor(DescriptorBase desc)
    {
      if (desc == null)
        return;

      if(descriptors == null)
        descriptors = new List<DescriptorBase>();

      descriptors.Add(desc);
    }

    private void AddValue(object value)
    {
      AddDescriptor(new ValueDescriptor() { Value = value });
    }

    /// <summary>
    /// Adds nothing for empty input or when no binding end could be named.
    /// </summary>
    private void AddBinding(bool isOutBindings, params VBinding[] bindings)
    {
      if (bindings != null && bindings.Length > 0)
      {
        AddDescriptor(BoundDescriptor.Create(isOutBindings, bindings));
      }
    }
    private void AddExpression(string expression)
    {
      // Blank or whitespace-only expressions are not stored.
      if (string.IsNullOrWhiteSpace(expression))
        return;

      AddDescriptor(new ExpressionDescriptor() { Expression = expression });
    }
    private void AddExposing(IMember exposing)
    {
      if (exposing == null)
        return;

      AddDescriptor(new ExposedDescriptor() { ExposingMember = exposing });
    }

    /// <summary>
    /// Each descriptor's result is ignored, so failures surface only through issues.
    /// </summary>
    public void ApplyOnTarget(
      string name, 
      IValueSelectionObject target, 
      bool fromLocalProcess, 
      MigrationData migrateData,
      JsonSelection.MigrationIssues issues)
    {
      if (descriptors != null)
      {
        foreach (var desc in descriptors)
        {
          desc.ApplyOnTarget(name, target, fromLocalProcess, migrateData, issues);
        }
      }
    }
  }
}
