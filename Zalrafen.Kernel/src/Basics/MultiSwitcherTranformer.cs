/*
 * Combines one binding transformer per MultiSwitcher output type, so a set of bindings can become
 * a new switcher output of whichever type fits. The constructor registers every per-type
 * transformer with the same starting input and output names. Transform picks one entry, renames it
 * to the switcher's next slot, adds an output of that type and delegates the work. Rename,
 * filtering, the capability checks and Untransform fan out over all registered entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Windows.Forms;

namespace Zalrafen.Basics
{
	internal class MultiSwitcherTranformer : BindingTransformerBase
	{
		public override bool CanTransformAll
		{
			get { return true; }
		}

		public MultiSwitcherTranformer()
		{
			
			// These are starting names shared by every entry. Transform renames the chosen entry
			// before using it.
			string propInput = "A00"; 
			string propOutput = "A";

			transformers = new Dictionary<MultiSwitcherOutputTypes,BindingTransformerBase>();
			transformers.Add(MultiSwitcherOutputTypes.Single, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(float), typeof(VSingle), propInput, propOutput), typeof(MultiSwitcher)));
			transformers.Add(MultiSwitcherOutputTypes.Double, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(double), typeof(VDouble), propInput, propOutput), typeof(MultiSwitcher)));
			transformers.Add(MultiSwitcherOutputTypes.Integer, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(int), typeof(VInt32), propInput, propOutput), typeof(MultiSwitcher)));
			transformers.Add(MultiSwitcherOutputTypes.Boolean, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(bool), typeof(VBoolean), propInput, propOutput), typeof(MultiSwitcher)));
			transformers.Add(MultiSwitcherOutputTypes.String, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(string), typeof(VString), propInput, propOutput), typeof(MultiSwitcher)));
			// Texture bindings go through a VResourceProperty wrapper, so outputType is set to
			// VResTexture explicitly. The other value types pair a plain CLR type with its V
			// wrapper.
			transformers.Add(MultiSwitcherOutputTypes.Texture, new PropertyBindingTransformerAttribute.PropertyBindingTransformer(new PropertyBindingTransformerAttribute(typeof(VResTexture), typeof(VResourceProperty), propInput, propOutput), typeof(MultiSwitcher)) { outputType = typeof(VResTexture) });
			// The event entry takes only the two names, with no value type.
			transformers.Add(MultiSwitcherOutputTypes.Event, new EventBindingTransformerAttribute.EventBindingTransformer(new EventBindingTransformerAttribute(propInput, propOutput)));
		}

		public override void Rename(string input, string output)
		{
			// Renames every entry, not only one, so all of them stay on the same names.
			foreach (var t in transformers)
				t.Value.Rename(input, output);
		}

		public override ICollection FilterBindings(ICollection bindings)
		{
			List<object> result = new List<object>();

			foreach (var t in transformers)
			{
				// Each entry filters the full input set. Merging with the Contains check means a
				// binding accepted by two entries is listed once.
				var matched = t.Value.FilterBindings(bindings.OfType<object>().ToArray());

				foreach (var m in matched)
				{
					if (!result.Contains(m))
						result.Add(m);
				}
			}

			return result;
		}

		public override bool CanTransform(ICollection bindings)
		{
			foreach (var t in transformers)
			{
				// Returns true as soon as any one entry accepts the whole collection.
				if (t.Value.CanTransform(bindings))
					return true;
			}

			return false;
		}

		public override void Transform(ICollection bindings, IVComponent component)
		{
			MultiSwitcher switcher = component as MultiSwitcher;
			if (switcher == null) return;

			// A null Value marks that there is no match yet, which the checks below rely on.
			var bestMatch = new KeyValuePair<MultiSwitcherOutputTypes, BindingTransformerBase>(default(MultiSwitcherOutputTypes), null);
			ICollection bestMatchBindings = null;

			foreach (var t in transformers)
			{
				// First preference is an entry that narrows the set to exactly one binding; only
				// that binding is then transformed. An entry yielding zero or several matches is
				// passed over, and the first qualifying entry in enumeration order wins.
				var filtered = t.Value.FilterBindings(bindings.OfType<object>().ToArray()).OfType<object>().ToArray();

				if (filtered.Length == 1)
				{
					bestMatch = t;
					bestMatchBindings = filtered;
					break;
				}
			}

			if (bestMatch.Value == null)
			{
				// As a fallback, the first entry that accepts the whole collection is used, and
				// the collection is transformed unfiltered.
				foreach (var t in transformers)
				{
					if (t.Value.CanTransform(bindings))
					{
						bestMatch = t;
						bestMatchBindings = bindings;
						break;
					}
				}
			}

			// If no entry matched, the switcher is left unchanged.
			if (bestMatch.Value != null)
			{
				// Names are taken from NumOutputs before AddOutput runs. For example, with 2
				// outputs the slot names are GetInputName(2, 0) and GetOutputName(2).
				string inputName = MultiSwitcher.GetInputName(switcher.NumOutputs, 0);
				string outputName = MultiSwitcher.GetOutputName(switcher.NumOutputs);
				// Rename must come before Transform so the delegate binds to the new slot's names.
				// The entry keeps these names until it is renamed again.
				bestMatch.Value.Rename(inputName, outputName);
				switcher.AddOutput(bestMatch.Key);
				bestMatch.Value.Transform(bestMatchBindings, switcher);
			}
		}

		public override bool CanUntransform(IVComponent component)
		{
			foreach (var t in transformers)
			{
				if (t.Value.CanUntransform(component))
					return true;
			}

			return false;
		}

		public override void Untransform(IVComponent component)
		{
			foreach (var t in transformers)
			{
				if (t.Value.CanUntransform(component))
				{
					// Every entry that reports it can untransform runs its Untransform, not only
					// the first one.
					t.Value.Untransform(component);
				}
			}
		}


		/// <summary>
		/// Keyed by output type and filled only in the constructor.
		/// </summary>
		Dictionary<MultiSwitcherOutputTypes, BindingTransformerBase> transformers;
	}
}
