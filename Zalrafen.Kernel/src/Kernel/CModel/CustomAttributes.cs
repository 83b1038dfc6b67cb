/*
 * Attributes on a component class say how the component can be spliced into an existing
 * connection, and each nested transformer makes that splice and can undo it. The property
 * transformer turns a source-to-target property binding into two bindings: source to the
 * component's input property, and the component's output property to the old target. The event
 * transformer does the same for an event-to-method binding, using a named method and event on the
 * component. CanTransform and FilterBindings pick the eligible bindings and Transform rewires
 * them; Untransform, and its test-only form CanUntransform, binds the original ends directly
 * again. The third attribute names a transformer type that is created by reflection instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Config;

namespace Zalrafen.Kernel.CModel
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PropertyBindingTransformerAttribute : Attribute
	{
		private Type inputProperyType;
		/// <summary>
		/// Optional VProperty class; when it is set, _CanTransform can accept a binding by the
		/// runtime type of the source VProperty, without checking value types.
		/// </summary>
		private Type inputVProperyType;
		private string inputPropery;
		private string outputProperty;

		public Type InputPropertyType
		{
			get { return inputProperyType; }
		}
		public Type InputVPropertyType
		{
			get { return inputVProperyType; }
		}
		public string InputProperty
		{
			get { return inputPropery; }
		}
		public string OutputProperty
		{
			get { return outputProperty; }
		}

		public PropertyBindingTransformerAttribute(Type inputProperyType, Type inputVProperyType, string inputPropery, string outputProperty)
		{
			this.inputProperyType = inputProperyType;
			this.inputVProperyType = inputVProperyType;
			this.inputPropery = inputPropery;
			this.outputProperty = outputProperty;
		}
		public override bool Equals(object obj)
		{
			if (obj is PropertyBindingTransformerAttribute)
			{
				PropertyBindingTransformerAttribute a = (PropertyBindingTransformerAttribute)obj;
				// Equality and hash use only the two property names and ignore both types, so
				// attributes that differ only in their types compare equal.
				return (a.inputPropery == inputPropery) && (a.outputProperty == outputProperty);
			}
			return false;
		}
		public override int GetHashCode()
		{
			return inputPropery.GetHashCode() ^ outputProperty.GetHashCode();
		}
		

		internal class PropertyBindingTransformer : BindingTransformerBase
		{
			/// <summary>
			/// Every call reads the property names from this attribute, so Rename on the
			/// transformer changes which properties later calls look up.
			/// </summary>
			private PropertyBindingTransformerAttribute pbt;
			private Type inputType;
			internal Type outputType { get; set; }

			internal PropertyBindingTransformer(PropertyBindingTransformerAttribute pbt, Type componentType)
			{
				this.pbt = pbt;
				try
				{
					PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(componentType);
					// When InputPropertyType is null, the input type is taken from the component's
					// own InputProperty descriptor; the output type always comes from the
					// OutputProperty descriptor.
					inputType = (pbt.InputPropertyType != null)
						? pbt.InputPropertyType
						: properties[pbt.InputProperty].PropertyType;
					outputType = properties[pbt.OutputProperty].PropertyType;
				}
				catch
				{
			
				}
			}
			/// <summary>
			/// Resolves types the same way as the type-based constructor, but reads the descriptors
			/// from the component instance instead of its type.
			/// </summary>
			internal PropertyBindingTransformer(PropertyBindingTransformerAttribute pbt, IVComponent component)
			{
				this.pbt = pbt;
				try
				{
					PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(component);
					inputType = (pbt.InputPropertyType != null)
						? pbt.InputPropertyType
						: properties[pbt.InputProperty].PropertyType;
					outputType = properties[pbt.OutputProperty].PropertyType;
				}
				catch
				{
				}
			}

			#region VComponentBindingTransformerBase Overrides

			public override bool CanTransform(ICollection bindings)
			{
				foreach (VBinding b in bindings)
					if (_CanTransform(b)) return true;
				return false;
			}

			public override ICollection FilterBindings(ICollection bindings)
			{
				ArrayList result = new ArrayList();
				foreach (VBinding b in bindings)
					if (_CanTransform(b)) result.Add(b);
				return result;
			}

			/// <summary>
			/// A binding qualifies only if it is a property binding and meets one of two tests.
			/// Either its source VProperty's type matches InputVPropertyType, or both legs
			/// type-check: source value type into inputType, and outputType into the target's type.
			/// A None result on either leg rejects it.
			/// </summary>
			private bool _CanTransform(VBinding b)
			{
				VPropertyBinding b1 = b as VPropertyBinding;
				if (b1 == null)
					return false;

				if (pbt.InputVPropertyType != null
					&& VPropertyBinding.ExamineMethodByVProperty(b1.SourceP.GetType(), pbt.InputVPropertyType) != VPropertyBindMethod.None)
					return true;

				if (VPropertyBinding.ExamineMethod(b1.SourceP.PropertyDescriptor.PropertyType, inputType) == VPropertyBindMethod.None)
					return false;

				if (VPropertyBinding.ExamineMethod(outputType, b1.TargetP.PropertyDescriptor.PropertyType) == VPropertyBindMethod.None)
					return false;

				return true;
			}

			public override void Transform(ICollection bindings, IVComponent component)
			{
				// Only the first property binding in the collection is rewired; the others are
				// left as they are.
				VPropertyBinding b = null;
				foreach (VBinding _b in bindings)
				{
					b = _b as VPropertyBinding;
					if (b != null)
						break;
				}

				if (b != null)
				{
					VPropertyDescriptor input = component.Properties[pbt.InputProperty] as VPropertyDescriptor;
					VPropertyDescriptor output = component.Properties[pbt.OutputProperty] as VPropertyDescriptor;

					if ((input != null) && (output != null))
					{
						VProperty src = b.SourceP;
						VProperty tgt = b.TargetP;

						// Climbs the exposing chain until the source's owner shares a parent with
						// the target's owner, or the chain ends, so the input is bound to the
						// property exposed at the target's level.
						while ((src.Exposing != null) && (src.Owner.Parent != tgt.Owner.Parent))
							src = src.Exposing;

						input.VProperty.BindTo(src);


						// The original link is disposed after the input is bound and before tgt is
						// bound to the output property.
						b.Dispose();

						tgt.BindTo(output.VProperty);
					}
				}
			}

			/// <summary>
			/// Runs the same search as Untransform with justTest set, so it answers without
			/// changing any binding.
			/// </summary>
			public override bool CanUntransform(IVComponent component)
			{
				return Untransform(component, true);
			}
			public override void Untransform(IVComponent component)
			{
				Untransform(component, false);
			}

			/// <summary>
			/// Reverses Transform: it takes the source feeding the input property, finds the
			/// component's outgoing binding from the output property, and binds that binding's
			/// target straight to the source. It returns false when either property is missing, the
			/// input is unbound, no outgoing binding exists, or the two ends share an owner or sit
			/// under different parents.
			/// </summary>
			private bool Untransform(IVComponent component, bool justTest)
			{
				if (component == null) return false;

				VPropertyDescriptor input = component.Properties[pbt.InputProperty] as VPropertyDescriptor;
				VPropertyDescriptor output = component.Properties[pbt.OutputProperty] as VPropertyDescriptor;

				if ((input != null) && (output != null))
				{
					VPropertyBinding left = input.VProperty.Binding;

					if (left == null) return false;

					VProperty src = left.SourceP;

					while ((src.Exposing != null) && (src.Owner.Parent != component.Parent))
						src = src.Exposing;

					if (src == null) return false;

					// Only the first outgoing binding from the output property is reconnected; the
					// method returns as soon as that binding is handled.
					foreach (VBinding rvb in component.Targets)
					{
						VPropertyBinding right = rvb as VPropertyBinding;

						if ((right != null) && (right.SourceP == output.VProperty))
						{
							VProperty dst = right.TargetP;

							if (dst == null) return false;
							if (src.Owner == dst.Owner) return false;
							if (src.Owner.Parent != dst.Owner.Parent) return false;

							if (!justTest)
							{
								// BeginUpdate and EndUpdate bracket the dispose and rebind as one
								// update. EndUpdate runs even on failure, and the exception is
								// then logged rather than rethrown.
								component.Site.BeginUpdate();
								try
								{
									try
									{
										right.Dispose();
										dst.BindTo(src);
									}
									finally
									{
										component.Site.EndUpdate();
									}
								}
								catch (Exception ex)
								{
									VLog.Error(SR.K_Binding_Module, SR.E20021, ex, VPopup.Never);
								}
							}

							return true;
						}
					}
				}

				return false;
			}

			public override void Rename(string input, string output)
			{
				// Writes through to the attribute instance held here, so that attribute's Equals
				// and GetHashCode follow the new names.
				pbt.inputPropery = input;
				pbt.outputProperty = output;
			}

			#endregion //VComponentBindingTransformerBase Overrides

		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class EventBindingTransformerAttribute : Attribute
	{
		private string inputMethod;
		private string outputEvent;

		public string InputMethod
		{
			get { return inputMethod; }
		}

		public string OutputEvent
		{
			get { return outputEvent; }
		}

		public EventBindingTransformerAttribute(string inputMethod, string outputEvent)
		{
			this.inputMethod = inputMethod;
			this.outputEvent = outputEvent;
		}
		public override bool Equals(object obj)
		{
			if (obj is EventBindingTransformerAttribute)
			{
				EventBindingTransformerAttribute a = (EventBindingTransformerAttribute)obj;
				return (a.inputMethod == inputMethod) && (a.outputEvent == outputEvent);
			}
			return false;
		}
		public override int GetHashCode()
		{
			return inputMethod.GetHashCode() ^ outputEvent.GetHashCode();
		}
		
		/// <summary>
		/// Keeps the attribute whose InputMethod and OutputEvent name the component's method and
		/// event on every call.
		/// </summary>
		internal class EventBindingTransformer : BindingTransformerBase
		{
			private EventBindingTransformerAttribute ebt;

			internal EventBindingTransformer(EventBindingTransformerAttribute ebt)
			{
				this.ebt = ebt;
			}

			#region VComponentBindingTransformerBase Members

			public override bool CanTransform(ICollection bindings)
			{
				foreach (VBinding b in bindings)
					if (_CanTransform(b)) return true;
				return false;
			}

			public override ICollection FilterBindings(ICollection bindings)
			{
				ArrayList result = new ArrayList();
				foreach (VBinding b in bindings)
					if (_CanTransform(b)) result.Add(b);
				return result;
			}

			/// <summary>
			/// Any event binding qualifies; no event or method signature is checked here.
			/// </summary>
			private bool _CanTransform(VBinding b)
			{
				return b is VEventBinding;
			}

			public override void Transform(ICollection bindings, IVComponent component)
			{
				VEventBinding b = null;
				foreach (VBinding c in bindings)
				{
					if (c is VEventBinding)
					{
						b = (VEventBinding)c;
						break;
					}
				}

				if (b != null)
				{
					// Event and Method are the two ends of the existing link, and the component's
					// event and method are looked up by the attribute's names. Nothing changes
					// unless all four are found.
					VEvent outputE = b.Event;
					VMethod inputM = b.Method;
					VEvent outputEP = component.Events[ebt.outputEvent];
					VMethod inputMP = component.Methods[ebt.inputMethod];

					if ((outputE != null) && (inputM != null)
						&& (outputEP != null) && (inputMP != null))
					{
						// Afterwards the original event drives the component's input method, and
						// the component's output event drives the original method.
						inputMP.BindTo(outputE);
						b.Dispose();
						inputM.BindTo(outputEP);
					}
				}
			}

			public override bool CanUntransform(IVComponent component)
			{
				return Untransform(component, true);
			}
			public override void Untransform(IVComponent component)
			{
				Untransform(component, false);
			}

			/// <summary>
			/// Same reversal as the property version, matched on the output event. Here an
			/// exception from the dispose or the rebind reaches the caller after EndUpdate has run.
			/// </summary>
			private bool Untransform(IVComponent component, bool justTest)
			{
				if (component == null) return false;

				VEvent outputE = component.Events[ebt.outputEvent];
				VMethod inputM = component.Methods[ebt.inputMethod];

				if ((outputE != null) && (inputM != null))
				{
					VEventBinding left = inputM.Binding as VEventBinding;

					if (left == null) return false;

					VEvent src = left.Event;

					foreach (VBinding rvb in component.Targets)
					{
						VEventBinding right = rvb as VEventBinding;

						if ((right != null) && (right.Event == outputE))
						{
							VMethod dst = right.Method;

							if (dst == null) return false;
							if (src.Owner == dst.Owner) return false;
							if (src.Owner.Parent != dst.Owner.Parent) return false;

							if (!justTest)
							{
								component.Site.BeginUpdate();
								try
								{
									right.Dispose();
									dst.BindTo(src);
								}
								finally
								{
									component.Site.EndUpdate();
								}
							}

							return true;
						}
					}
				}

				return false;
			}

			public override void Rename(string input, string output)
			{
				ebt.inputMethod = input;
				ebt.outputEvent = output;
			}

			#endregion
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CustomTransformerAttribute : Attribute
	{
		public Type CustomTransformerType { get; private set; }
		public CustomTransformerAttribute(Type customTransformerType)
		{
			this.CustomTransformerType = customTransformerType;
 		}

		public BindingTransformerBase CreateTransformer()
		{
			// The named type needs a public parameterless constructor; a type that does not derive
			// from BindingTransformerBase gives null through the as cast.
			return Activator.CreateInstance(CustomTransformerType) as BindingTransformerBase;
		}

	}
}
