/*
 * Links a source member on one component to a target member on another. The abstract VBinding
 * checks both owners at construction, raises Disposed once, and writes versioned serialization
 * data that subclasses extend. Its static Bind and BindProperty helpers hand off to the target
 * member's BindTo. The data-binding region saves an animation-sourced binding as a prefixed tag
 * plus the target member, and on load resolves the tag to a channel in the scene, project or main
 * animation and rebinds it. VPropertyBinding chooses a VPropertyBindMethod through ExamineMethod,
 * and GetValueViaMethod applies that method to every read of the source value.
 */
namespace Zalrafen.Kernel.CModel
{
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.Sys;
	using Zalrafen.Kernel.Animation;
	using System;
	using System.Text;
	using System.ComponentModel;
	using System.Globalization;
	using System.Runtime.Serialization;
	using Zalrafen.Kernel.IO;
	using static Zalrafen.Kernel.Animation.PropertyChannel;

	[Localizable(false)]
	[JuicyObject(typeof(VBinding), "Members", "Bindings")]
	public abstract class VBinding : IDisposableEx, IVSerializable, IDeserializationCallback, IFinalDeserializationCallback
	{
		#region Properties

		/// <summary>
		/// Concrete bindings describe the source end through these members; VPropertyBinding
		/// answers them from its source VProperty.
		/// </summary>
		public abstract VBindableAttribute SourceB { get; }
		public abstract BGroup SourceGroup { get; }
		public abstract BGroup SourceGroupJustified { get; }
		public abstract IVComponent SourceProxyC { get; }
		public abstract MemberUsage SourceAnimationChannel { get; }
		public abstract IMember SourceMember { get; }
		public abstract IMember SourceProxyMember { get; }
		/// <summary>
		/// Label and info texts are empty unless a subclass overrides them; VPropertyBinding builds
		/// them from property descriptors.
		/// </summary>
		public virtual string SourceLabel { get { return ""; } }
		public virtual string TargetLabel { get { return ""; } }
		public virtual string SourceInfo { get { return ""; } }
		public virtual string TargetInfo { get { return ""; } }

		/// <summary>
		/// BindingMode is 0 here; VPropertyBinding returns its VPropertyBindMethod cast to int.
		/// </summary>
		public virtual int BindingMode { get { return 0; } }
		public virtual string BindingModeText { get { return ""; } }


		public abstract VBindableAttribute TargetB { get; }
		public abstract BGroup TargetGroup { get; }
		public abstract BGroup TargetGroupJustified { get; }
		public abstract IVComponent TargetProxyC { get; }
		public abstract MemberUsage TargetAnimationChannel { get; }
		public abstract IMember TargetMember { get; }

		/// <summary>
		/// Owner of the source end, set by the constructor, Deserialize or SetSourceC. For a proxy
		/// source property VPropertyBinding stores the real property's owner here.
		/// </summary>
		protected IVComponent sourceC;


		/// <summary>
		/// Replaces the source owner without repeating the site checks the constructor makes.
		/// </summary>
		internal void SetSourceC(IVComponent value)
		{
			sourceC = value;
		}
		public IVComponent SourceC { get { return sourceC; } }
		/// <summary>
		/// Each of these flags is false unless the component is an Animation, in which case it
		/// reads that animation's own flag.
		/// </summary>
		public bool SourceIsSceneData { get { return (sourceC is Animation) ? (((Animation)sourceC).IsSceneData) : (false); } }
		public bool SourceIsProjectData { get { return (sourceC is Animation) ? (((Animation)sourceC).IsProjectData) : (false); } }
		public bool SourceIsMainAnimation { get { return (sourceC is Animation) ? (((Animation)sourceC).IsMainAnimation) : (false); } }
		protected IVComponent targetC;
		public IVComponent TargetC { get { return targetC; } }
		public bool TargetIsSceneData { get { return (targetC is Animation) ? (((Animation)targetC).IsSceneData) : (false); } }
		public bool TargetIsProjectData { get { return (targetC is Animation) ? (((Animation)targetC).IsProjectData) : (false); } }

		/// <summary>
		/// True when the source and target owners have different parents, compared by reference.
		/// </summary>
		public bool IsExtern
		{
			get
			{
				return (sourceC.Parent != targetC.Parent);
			}
		}

		/// <summary>
		/// An external binding counts as special when either stored owner differs from the proxy
		/// component that end exposes, for example when the source is reached through a proxy on
		/// another component.
		/// </summary>
		public bool IsSpecial
		{
			get
			{
				return (IsExtern && ((sourceC != SourceProxyC) || (targetC != TargetProxyC)));
			}
		}

		/// <summary>
		/// Editor fold state that is serialized with the endpoints.
		/// </summary>
		private bool designExpanded;
		public bool DesignExpanded
		{
			get { return designExpanded; }
			set { designExpanded = value; }
		}


		#endregion



		// --- IDataBinding
		private string DataBindingTag;


		// --- IDisposableEx
		private bool isDisposed;

		// --- ctors

		protected VBinding(IVComponent sourceC, IVComponent targetC)
		{
			// Both owners must be non-null and sited. Only a source that is a project-data
			// Animation may sit on a different site from the target; any other pairing must share
			// one site.
			if (sourceC == null) throw new ArgumentNullException("sourceC");
			if (targetC == null) throw new ArgumentNullException("targetC");
			if (sourceC.Site == null || targetC.Site == null) throw new InvalidOperationException("unsited bindings not allowed");
			if (!(sourceC is Animation) || !((Animation)sourceC).IsProjectData)
			{
				if (sourceC.Site != targetC.Site) throw new InvalidOperationException("site-to-site bindings not allowed");
			}
			this.sourceC = sourceC;
			this.targetC = targetC;
		}


		// --- Disposing
		public virtual void Dispose()
		{
			// The flag is set before Disposed is raised, so a handler that calls Dispose again
			// returns at once and the event fires only once.
			if (!isDisposed)
			{
				isDisposed = true;
				if (Disposed != null)
					Disposed(this, EventArgs.Empty);
			}
		}
		public bool IsDisposed { get { return isDisposed; } }
		/// <summary>
		/// Lets subclasses dispose while preserving the source animation channel; see
		/// VPropertyBinding.
		/// </summary>
		public abstract void Dispose(bool keepChannel);
		public event EventHandler Disposed;


		// --- Serialization
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) { Serialize(serializer, context); }
		/// <summary>
		/// Explicit interface members forward to protected virtuals, so subclasses extend
		/// serialization by overriding them and calling base first.
		/// </summary>
		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) { Deserialize(deserializer, context); }
		void IDeserializationCallback.OnDeserialization(object sender) { OnDeserialization(sender); }
		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context) { OnFinalDeserialization(sender, context); }
		/// <summary>
		/// Writes version 1, then the source owner, target owner and expanded flag. Deserialize
		/// reads them in the same order, and VPropertyBinding appends its own block after this one.
		/// </summary>
		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			SelectionContext selectionContext = context.Context as SelectionContext;
			serializer.WriteVersion(1);
			serializer.Write(sourceC);
			serializer.Write(targetC);
			serializer.Write(designExpanded);
		}
		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(1);
			// Stored endpoints are cast to VComponent, and the constructor's site checks are not
			// repeated on load.
			sourceC = (VComponent)deserializer.ReadObject();
			targetC = (VComponent)deserializer.ReadObject();
			designExpanded = deserializer.ReadBoolean();
		}
		/// <summary>
		/// Both deserialization hooks do nothing unless overridden.
		/// </summary>
		protected virtual void OnDeserialization(object sender) { }
		protected virtual void OnFinalDeserialization(object sender, StreamingContext context)
		{
		}



		/// <summary>
		/// Only two pairings are handled: property to property, and an event source to a method
		/// target. Any other combination, including a null member, returns null instead of
		/// throwing.
		/// </summary>
		public static VBinding Bind(IMember srcMember, IMember tgtMember)
		{
			VProperty tgtProperty, srcProperty;
			if ((tgtProperty = tgtMember as VProperty) != null)
			{
				if ((srcProperty = srcMember as VProperty) != null)
					return tgtProperty.BindTo(srcProperty);
			}
			VMethod tgtTrigger;
			if ((tgtTrigger = tgtMember as VMethod) != null)
			{
				VEvent srcTrigger;
				if ((srcTrigger = srcMember as VEvent) != null)
					return tgtTrigger.BindTo(srcTrigger);
			}
			return (null);
		}

		/// <summary>
		/// Looks up both descriptors by name and throws VBindException naming whichever is missing;
		/// the target VProperty's BindTo then creates the binding.
		/// </summary>
		public static VPropertyBinding BindProperty(VComponent source, [Localizable(false)] string sourceName, VComponent target, [Localizable(false)] string targetName)
		{
			VPropertyDescriptor sourceVPD = source.Properties[sourceName] as VPropertyDescriptor;
			if (sourceVPD == null) throw new VBindException(string.Format("source property {0} not found", sourceName));
			VPropertyDescriptor targetVPD = target.Properties[targetName] as VPropertyDescriptor;
			if (targetVPD == null) throw new VBindException(string.Format("target property {0} not found", targetName));
			return targetVPD.VProperty.BindTo(sourceVPD.VProperty);
		}
		/// <summary>
		/// Same lookup, but the target name is resolved inside a PropertyGroup.
		/// </summary>
		public static VPropertyBinding BindProperty(VComponent source, [Localizable(false)] string sourceName, PropertyGroup targetPropertyGroup, [Localizable(false)] string targetName)
		{
			VPropertyDescriptor sourceVPD = source.Properties[sourceName] as VPropertyDescriptor;
			if (sourceVPD == null) throw new VBindException(string.Format("source property {0} not found", sourceName));
			VPropertyDescriptor targetVPD = targetPropertyGroup.GetProperty(targetName);
			if (targetVPD == null) throw new VBindException(string.Format("target property {0} not found", targetName));
			return targetVPD.VProperty.BindTo(sourceVPD.VProperty);
		}
		/// <summary>
		/// Variant for a target descriptor already in hand; a null one is reported as
		/// VBindException instead of being dereferenced.
		/// </summary>
		public static VPropertyBinding BindProperty(VComponent source, [Localizable(false)] string sourceName, VPropertyDescriptor tVPD)
		{
			VPropertyDescriptor sourceVPD = source.Properties[sourceName] as VPropertyDescriptor;
			if (sourceVPD == null) throw new VBindException(string.Format("source property {0} not found", sourceName));
			if (tVPD  == null) throw new VBindException("no target property specified");
			return tVPD.VProperty.BindTo(sourceVPD.VProperty);
		}


		#region Binding@Animation-runtime

		/// <summary>
		/// Saves a binding whose source is animation data as a tag plus its target member. Scene
		/// data gives "S-" and project data "P-", each followed by the source member name; the main
		/// animation gives "G-" followed by the channel ID formatted with "N". A source that is
		/// none of these writes nothing.
		/// </summary>
		internal void SerializeDataBinding(ISerializer serializer, int minLevel, SelectionContext selContext)
		{
			string tag = null;
			IMember target = null;
			if (SourceIsSceneData)
			{
				tag = "S-" + SourceMember.Name;
				target = TargetMember;
			}
			else if (SourceIsProjectData)
			{
				tag = "P-" + SourceMember.Name;
				target = TargetMember;
			}
			else if (SourceIsMainAnimation)
			{
				Animation animation = (Animation)SourceC;
				ChannelBase cb = animation.Channels[SourceMember];
				tag = "G-" + cb.ID.ToString("N");
				target = TargetMember;
			}

			// Written only when a tag exists and the target owner's Level exceeds minLevel; with
			// minLevel 2, a level-2 owner is skipped and a level-3 owner is written. A given
			// selection context also records the tag.
			if (tag != null && target.Owner.Level > minLevel)
			{
				serializer.Write(tag);
				serializer.Write(target);
				if (selContext != null) selContext.AddDataBinding(tag);
			}
		}

		/// <summary>
		/// Reads one pair written by SerializeDataBinding; a null tag returns null without reading
		/// a target.
		/// </summary>
		internal static Tuple<string, IMember> DeserializeDataBinding(IDeserializer deserializer)
		{
			string tag = deserializer.ReadString();
			if (tag == null) return null;
			IMember target = (IMember)deserializer.ReadObject();

			return new Tuple<string, IMember>(tag, target);
		}

		/// <summary>
		/// Rebuilds a saved data binding on component c. It returns false only when the binding
		/// cannot be resolved in this context: c is not sited on a VModule for an S- or G- tag, or
		/// project data is missing during a cross-AppDomain load whose context is "V4UPGRADE".
		/// Every other outcome returns true, including the logged failures.
		/// </summary>
		internal static bool DeserializeDataBindingCreate(IDeserializer deserializer, IVComponent c, Tuple<string, IMember> t, StreamingContext context)
		{
			if (t == null) return true;
			// Strips the two-character prefix, so "S-Speed" yields the channel name "Speed".
			string chanName = t.Item1.Substring(2);

			Animation anim; string aname;
			if (t.Item1.StartsWith("S-"))
			{
				if (!(c.Site is VModule)) return false;
				anim = ((VModule)c.Site).SceneData;
				aname = "Scene";
			}
			else if (t.Item1.StartsWith("P-"))
			{
				// Without a loaded project file and its project data, the binding is logged as not
				// restored and dropped, except in the upgrade case above.
				if (VCommonRemoting2.Renderer == null || VCommonRemoting2.Renderer.ProjectFile == null || VCommonRemoting2.Renderer.ProjectFile.ProjectData == null)
				{
					if (
						context.State == StreamingContextStates.CrossAppDomain &&
						object.Equals(context.Context, "V4UPGRADE")
					) return false;

					VLog.Error(c, string.Format("Project Data property '{0}' not restored", chanName), VPopup.Never);
					return true;
				}
				anim = VCommonRemoting2.Renderer.ProjectFile.ProjectData.Animation;
				aname = "Project";
			}
			else if (t.Item1.StartsWith("G-"))
			{
				if (!(c.Site is VModule)) return false;
				anim = ((VModule)c.Site).MainAnimation;
				aname = "Main";
			}
			else
			{
				// A tag with no known prefix is logged and reported as handled.
				VLog.Error(c, string.Format("Binding '{0}' not restored", t.Item1), VPopup.Never);
				return true;
			}

			// When a deserializer is present, the channel name comes from the translated tag
			// rather than the stored one.
			if (deserializer != null)
				chanName = deserializer.TranslateDataBindingTag(t.Item1).Substring(2);

			var channel = anim.Channels[chanName];

			if (channel == null)
			{
				VLog.Error(c, string.Format("{0} '{1}' not found", aname, chanName), VPopup.Never);
			}
			else
			{
				// Marks the restored binding with the stored tag followed by the target's hash
				// code. If the target is already bound with the same tag, no new binding is made,
				// so a repeated restore does not rebind.
				string tag = t.Item1 + t.Item2.GetHashCode().ToString();
				// Property targets bind to property channels and method targets to event channels;
				// any other combination is left unbound without a log entry.
				if (t.Item2 is VProperty && channel.Member is VProperty)
				{
					// Bind failures are logged and swallowed, and the method still returns true.
					try
					{
						var vprop = t.Item2 as VProperty;
						if (vprop.Binding == null || vprop.Binding.DataBindingTag != tag)
							((VProperty)t.Item2).BindTo((VProperty)channel.Member).DataBindingTag = tag;
					}
					catch (Exception ex)
					{
						VLog.Error(c, string.Format("{0} Data binding '{1}' not restored", aname, chanName), ex, VPopup.Never);
					}
				}
				else if (t.Item2 is VMethod && channel.Member is VEvent)
				{
					try
					{
						VMethod vmet = (VMethod)t.Item2;
						if (vmet.Binding == null || vmet.Binding.DataBindingTag != tag)
							vmet.BindTo((VEvent)channel.Member).DataBindingTag = tag;
					}
					catch (Exception ex)
					{
						VLog.Error(c, string.Format("{0} Data trigger '{1}' not restored", aname, chanName), ex, VPopup.Never);
					}
				}
			}

			return true;
		}

		#endregion
	}


	/// <summary>
	/// Binding from one VProperty to another. A VPropertyBindMethod is chosen when the binding is
	/// built, when the target is rewritten, or after deserialization; GetValueViaMethod then uses
	/// it with the cached converters to turn each source value into one the target type accepts.
	/// </summary>
	public abstract class VPropertyBinding : VBinding
	{
		#region Properties

		public VProperty SourceP { get { return source; } }
		public VProperty TargetP { get { return target; } }

		public override MemberUsage SourceAnimationChannel { get { return source.AnimationChannel; } }
		public override MemberUsage TargetAnimationChannel { get { return target.AnimationChannel; } }

		public override BGroup SourceGroup { get { return source.BGroup; } }
		public override BGroup SourceGroupJustified 
		{ 
			get 
			{
				// Uses the real property's descriptor when the source is a proxy; if that
				// descriptor is a property-group member, PG is added to the source's own group.
				var pd = source.RealProp?.PropertyDescriptor ?? source.PropertyDescriptor;
				if (pd != null && pd.IsPropertyGroupMember)
				{
					return source.BGroup | BGroup.PG;
				}
				else
				{
					return source.BGroup;					
				}
			} 
		}
		public override BGroup TargetGroup { get { return target.BGroup; } }
		public override BGroup TargetGroupJustified 
		{ 
			get 
			{
				// Climbs from the target through each enclosing group property for as long as the
				// descriptor is a property-group member, then returns the outermost property's
				// BGroup, plus PG if at least one step was taken.
				var cur = target;
				BGroup g = BGroup.None;

				while (true)
				{
					var pd = cur.RealProp?.PropertyDescriptor ?? cur.PropertyDescriptor;
					if (pd != null && pd.IsPropertyGroupMember)
					{
						cur = pd.PropertyGroup.GroupProperty as VProperty;
						g = BGroup.PG;
					}
					else
					{
						break;
					}
				}
				
				return cur.BGroup | g;				
			} 
		}

		public override IMember SourceMember { get { return source; } }
		public override IMember TargetMember { get { return target; } }

		public override string SourceLabel
		{
			get
			{
				// Labels the source through its exposed proxy property, or "<null>" when there is
				// no proxy descriptor.
				var pd = SourceProxyP?.PropertyDescriptor;
				return pd != null ? VComponent.GetMemberLabel(pd.VProperty, pd.Category, pd.Name, pd.IsPropertyGroupMember) : "<null>";
			}
		}
		public override string TargetLabel
		{
			get
			{
				var pd = targetVPD;
				return pd != null ? VComponent.GetMemberLabel(pd.VProperty, pd.Category, pd.Name, pd.IsPropertyGroupMember) : "<null>";
			}
		}
		/// <summary>
		/// Without a proxy source property, this falls back to the target's type name.
		/// </summary>
		public override string SourceInfo { get { return SourceProxyP?.PropertyDescriptor.PropertyType.Name ?? TargetInfo; } }
		public override string TargetInfo { get { return targetVPD != null ? targetVPD.PropertyType.Name : "<null>"; } }


		public override int BindingMode { get { return (int)bindMethod; } }
		public override string BindingModeText { get { return BindMethod.ToString(); } }

		/// <summary>
		/// Falls back to the source property's owner when no proxy component was recorded.
		/// </summary>
		public override IVComponent SourceProxyC { get { return sourceProxyC ?? source.Owner; } }
		public override IVComponent TargetProxyC { get { return target.Owner; } }

		protected VProperty source;
		protected VProperty target;

		public VPropertyBindMethod BindMethod { get { return bindMethod; } }

		public override VBindableAttribute SourceB { get { return source.PropertyDescriptor.Bindable; } }
		public override VBindableAttribute TargetB { get { return target.PropertyDescriptor.Bindable; } }

		/// <summary>
		/// Follows the Exposing chain from the source until it reaches a property owned by
		/// sourceProxyC or one that exposes nothing. With sourceProxyC unset, that means the end of
		/// the chain.
		/// </summary>
		public VProperty SourceProxyP
		{
			get
			{
				VProperty p = SourceP;
				while (p != null && p.Exposing != null && p.Owner != sourceProxyC)
				{
					p = p.Exposing;
				}
				return p;
			}
		}

		public override IMember SourceProxyMember { get { return SourceProxyP; } }

		/// <summary>
		/// Proxy component for the source end, assigned by other kernel code and serialized with
		/// the binding.
		/// </summary>
		internal IVComponent sourceProxyC;

		#endregion

		/// <summary>
		/// Appends a version-1 block after the base data: source, target, then the proxy component.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(source);
			serializer.Write(target);
			serializer.Write(sourceProxyC);
		}

		/// <summary>
		/// Descriptors are not stored. bindMethod is reset to None, and UpdateVPDs recomputes
		/// everything in a Children-rank deserialization callback instead of here.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
			source = (VProperty)deserializer.ReadObject();
			target = (VProperty)deserializer.ReadObject();
			sourceProxyC = (IVComponent)deserializer.ReadObject();
			bindMethod = VPropertyBindMethod.None;

			deserializer.AddDeserializationCallback(DeserializationCallbackRank.Children, UpdateVPDs, null);
		}

		/// <summary>
		/// Reloads both descriptors and reruns ExamineMethod; because Deserialize left bindMethod
		/// at None, the method is actually chosen again.
		/// </summary>
		void UpdateVPDs(object o)
		{
			sourceVPD = source.PropertyDescriptor;
			targetVPD = target.PropertyDescriptor;
			ExamineMethod();
		}

		/// <summary>
		/// ExamineMethod fills these in: tcFrom when the target type's converter reads the source
		/// type, tcTo when the source type's converter writes the target type, and tcDefault as the
		/// TryConvert fallback value.
		/// </summary>
		private TypeConverter tcFrom, tcTo;
		private object tcDefault;
		protected VPropertyDescriptor sourceVPD;
		protected VPropertyDescriptor targetVPD;
		/// <summary>
		/// Remains None until ExamineMethod finds a method.
		/// </summary>
		protected VPropertyBindMethod bindMethod;

		// ---

		protected VPropertyBinding(VProperty source, VProperty target)
			: base(
				source.IsProxy ? source.RealProp.Owner : source.Owner,
				target.IsProxy ? target.RealProp.Owner : target.Owner
			)
		{
			// A proxy source or target passes its real property's owner to the base constructor.
			// Each target can hold only one binding, and a property cannot be bound to itself.
			if (target.Binding != null) throw new VBindException("target property already bound");
			if (source == target) throw new VBindException(string.Format("direct circular reference"));

			this.source = source;
			this.target = target;
			sourceVPD = this.source.PropertyDescriptor;
			targetVPD = this.target.PropertyDescriptor;
			if (sourceVPD == null) throw new VBindException("source got no property descriptor");
			if (targetVPD == null) throw new VBindException("target got no property descriptor");

			// Descriptors are known to be non-null here, so bindMethod stays None only when
			// reading a property type failed and was logged.
			ExamineMethod();

			if (bindMethod == VPropertyBindMethod.None)
			{
				throw new VBindException("cannot bind properties. no suitable conversion available");
			}
		}

		/// <summary>
		/// Swaps in a new target and reloads the descriptors. ExamineMethod returns at once when a
		/// method is already set, so the existing method is kept unless it is None.
		/// </summary>
		internal void _RewriteTarget(VProperty newTarget)
		{
			if (source == newTarget)
				throw new VBindException(string.Format("direct circular reference"));

			target = newTarget;
			targetVPD = target.PropertyDescriptor;
			sourceVPD = source?.PropertyDescriptor;
			if (targetVPD == null)
				throw new VBindException("target got no property descriptor");

			ExamineMethod();

			if (bindMethod == VPropertyBindMethod.None)
				throw new VBindException("cannot bind properties. no suitable conversion available");
		}

		/// <summary>
		/// For a channel-backed source asked to keep its channel, KeepChannel is raised around
		/// Dispose and lowered in finally even if Dispose throws.
		/// </summary>
		public override void Dispose(bool keepChannel)
		{
			if (keepChannel && SourceP.PropertyDescriptor is VPropertyChannelPD && ((VPropertyChannelPD)SourceP.PropertyDescriptor).Channel != null)
			{
				((VPropertyChannelPD)SourceP.PropertyDescriptor).Channel.KeepChannel = true;
				try
				{
					Dispose();
				}
				finally
				{
					((VPropertyChannelPD)SourceP.PropertyDescriptor).Channel.KeepChannel = false;
				}
			}
			else Dispose();
		}


		public object Value { get { return GetValue(); } }
		protected abstract object GetValue();

		/// <summary>
		/// Compares VProperty subclasses rather than value types. The result is Direct only when
		/// both are VProperty types, the source is not a VResourceProperty, and the target type is
		/// assignable from the source type: a derived source into its base-class target gives
		/// Direct, and the reverse gives None.
		/// </summary>
		public static VPropertyBindMethod ExamineMethodByVProperty(Type srcVPropertyType, Type tgtVPropertyType)
		{
			if (srcVPropertyType == null || tgtVPropertyType == null)
				return VPropertyBindMethod.None;

			if (!typeof(VProperty).IsAssignableFrom(srcVPropertyType))
				return VPropertyBindMethod.None;

			if (!typeof(VProperty).IsAssignableFrom(tgtVPropertyType))
				return VPropertyBindMethod.None;

			if (typeof(VResourceProperty).IsAssignableFrom(srcVPropertyType))
				return VPropertyBindMethod.None;

			if (!tgtVPropertyType.IsAssignableFrom(srcVPropertyType))
				return VPropertyBindMethod.None;

			return VPropertyBindMethod.Direct;
		}

		/// <summary>
		/// Static counterpart of the instance ExamineMethod that uses the same order of tests.
		/// Identical types give Direct, and when nothing fits it returns None instead of throwing.
		/// </summary>
		public static VPropertyBindMethod ExamineMethod(Type srcType, Type tgtType)
		{
			if (srcType == null || tgtType == null) return VPropertyBindMethod.None;

			if (srcType == tgtType)
				return VPropertyBindMethod.Direct;

			// src type can directly converted to tgt type
			if (tgtType.IsAssignableFrom(srcType))
				return VPropertyBindMethod.Cast;

			TypeConverter tc;
			tc = VTypeDescriptor.GetConverter(tgtType);
			// src value can converted by converter of tgt type
			if (tc != null && tc.CanConvertFrom(srcType))
				return VPropertyBindMethod.Convert;

			tc = VTypeDescriptor.GetConverter(srcType);
			// src value can converted by converter of src type
			if (tc != null && tc.CanConvertTo(tgtType))
				return VPropertyBindMethod.Convert;

			// target is boolean type which means connect mode
			if (tgtType == typeof(bool))
				return VPropertyBindMethod.ToBoolean;

			// source is boolean, target is (any) primitive
			if (srcType == typeof(bool) && tgtType.IsPrimitive)
				return VPropertyBindMethod.FromBoolean;

			// try the hard yet not total failing generic method
			tc = VTypeDescriptor.GetConverter(tgtType);
			// TryConvert is chosen only for a source declared exactly as object whose target type
			// has a converter.
			if (tc != null && srcType == typeof(object))
				return VPropertyBindMethod.TryConvert;

			// all converting methods failed
			return VPropertyBindMethod.None;
		}

		/// <summary>
		/// Picks the first method that fits, in this order: Cast, Convert through the target
		/// converter, Convert through the source converter, ToBoolean, FromBoolean, TryConvert. If
		/// none fits it throws VBindException. For example, a string source bound to an object
		/// target gives Cast.
		/// </summary>
		protected virtual void ExamineMethod()
		{
			// A method that is already chosen is kept; only None is recomputed.
			if (bindMethod != VPropertyBindMethod.None) return;

			// Missing descriptors are logged with a design-time popup and leave bindMethod at None
			// instead of throwing.
			if (sourceVPD == null || targetVPD == null)
			{
				var sb = new StringBuilder();

				sb.AppendFormat("{0} ({1}) to {2} ({3})",
					sourceProxyC != null ? sourceProxyC.ToString() : "<unknown node>",
					source != null ? source.ToString() : "<unknown output>",
					TargetProxyC != null ? TargetProxyC.ToString() : "<unknown node>",
					target != null ? target.ToString() : "<unknown output>");

				VLog.Error("Binding", "Invalid Binding in Scene: " + sb.ToString(), VPopup.DesignOnly);
				return;
			}

			Type srcType = null, tgtType = null;
			// Reading PropertyType can throw; that failure is logged with both owner names and
			// also leaves None.
			try
			{
				srcType = sourceVPD.PropertyType;
				tgtType = targetVPD.PropertyType;
			}
			catch (Exception ex)
			{
				string SrcName = "???", TgtName = "???";
				SrcName = sourceVPD?.VProperty?.Owner?.Name;
				TgtName = targetVPD?.VProperty?.Owner?.Name;
				VLog.Error("VPropertyBinding Error", "Binding between " + SrcName + " and " + TgtName + " is broken: " + ex.Message, VPopup.DesignOnly);
				return;
			}

			// src type can directly converted to tgt type
			if (tgtType.IsAssignableFrom(srcType))
			{
				bindMethod = VPropertyBindMethod.Cast;
				return;
			}

			TypeConverter tc;
			tc = VTypeDescriptor.GetConverter(tgtType);
			// src value can converted by converter of tgt type
			if (tc != null && tc.CanConvertFrom(srcType))
			{
				tcFrom = tc;
				bindMethod = VPropertyBindMethod.Convert;
				return;
			}

			tc = VTypeDescriptor.GetConverter(srcType);
			// src value can converted by converter of src type
			if (tc != null && tc.CanConvertTo(tgtType))
			{
				tcTo = tc;
				bindMethod = VPropertyBindMethod.Convert;
				return;
			}

			// target is boolean type which means connect mode
			if (tgtType == typeof(bool))
			{
				bindMethod = VPropertyBindMethod.ToBoolean;
				return;
			}

			// source is boolean, target is (any) primitive
			if (srcType == typeof(bool) && tgtType.IsPrimitive)
			{
				bindMethod = VPropertyBindMethod.FromBoolean;
				return;
			}

			// try the hard yet not total failing generic method
			tc = VTypeDescriptor.GetConverter(tgtType);
			// For a value-type target, a default instance becomes the fallback result, such as 0
			// for int; class and interface targets fall back to null. Failing to create that
			// instance throws VBindException.
			if (tc != null && srcType == typeof(object))
			{
				try
				{
					if (tgtType.IsClass || tgtType.IsInterface)
						tcDefault = null;
					else
						tcDefault = Activator.CreateInstance(tgtType);
				}
				catch
				{
					throw new VBindException(string.Format("unable to bind {0} to {1}", sourceVPD.Name, targetVPD.Name));
				}
				tcFrom = tc;
				bindMethod = VPropertyBindMethod.TryConvert;
				return;
			}

			// all converting methods failed
			throw new VBindException(string.Format("unable to bind {0} to {1}", sourceVPD.Name, targetVPD.Name));
		}

		/// <summary>
		/// Built on the first AsType read from the target property type, then reused.
		/// </summary>
		Func<object,object> funcTypeAs;
		/// <summary>
		/// Reads source.Value once per call and converts it according to bindMethod; None and any
		/// unlisted method yield null.
		/// </summary>
		protected object GetValueViaMethod()
		{
			switch (bindMethod)
			{
				case VPropertyBindMethod.Cast:
					// The source type is assignable to the target type, so the value passes as it
					// is (Convert.ChangeType would refuse a base class, interface or object target).
					return source.Value;

				// A null source going into a class-typed target gives null. tcFrom takes priority
				// over tcTo. A NotSupportedException from either converter also gives null; other
				// exceptions propagate.
				case VPropertyBindMethod.Convert:
					{
						try
						{
							var srcValue = source.Value;
							var tgtPropType = targetVPD.PropertyType;
							if (srcValue == null && tgtPropType.IsClass)
								return null;
							if (tcFrom != null)
							{
								// A null source handed to a ColorConverter yields null rather than
								// reaching the converter.
								if (srcValue == null && tcFrom is System.Drawing.ColorConverter)
									return null;
								return tcFrom.ConvertFrom(null, CultureInfo.InvariantCulture, srcValue);
							}
							else
							{
								return tcTo.ConvertTo(null, CultureInfo.InvariantCulture, srcValue, tgtPropType);
							}
						}
						catch (NotSupportedException) { return null; }
					}
				// Null gives false and any non-primitive object gives true. Primitives are true
				// when non-zero, so 0.0f gives false and 3 gives true.
				case VPropertyBindMethod.ToBoolean:
					{
						object o = source.Value;
						if (o == null) return false; // connected means not null
						Type t = o.GetType();
						if (t.IsPrimitive)
						{
							if (o is Single) return ((Single)o) != 0.0f;
							if (o is Int32) return ((Int32)o) != 0;
							if (o is Double) return ((Double)o) != 0.0;
							if (o is Int64) return ((Int64)o) != 0L;
							if (o is Byte) return ((Byte)o) != 0;
							if (o is SByte) return ((SByte)o) != 0;
							if (o is Int16) return ((Int16)o) != 0;
							if (o is UInt16) return ((UInt16)o) != 0;
							if (o is UInt32) return ((UInt32)o) != 0;
							if (o is UInt64) return ((UInt64)o) != 0;
							if (o is Char) return ((Char)o) != 0;
							if (o is Boolean) return (Boolean)o;
							// A primitive type not matched above, such as IntPtr, maps to false.
							return false;
						}
						else
						{
							return true; // connected means not null
						}
					}
				case VPropertyBindMethod.FromBoolean:
					// true becomes 1 and false becomes 0, then that value is changed to the target
					// type, so true into a double target gives 1.0.
					return Convert.ChangeType(((bool)source.Value) ? 1 : 0, targetVPD.PropertyType, CultureInfo.InvariantCulture);

				// First tries VConvert.ChangeType, with a null source staying null. If that
				// throws, the cached target converter gets the raw value; if that throws too,
				// tcDefault is returned.
				case VPropertyBindMethod.TryConvert:
					{
						try
						{
							var srcValue = source.Value;
							try
							{
								return srcValue != null ? 
									VConvert.ChangeType(srcValue, targetVPD.PropertyType, CultureInfo.InvariantCulture) : 
									null;
							}
							catch
							{
							}
							return tcFrom.ConvertFrom(null, CultureInfo.InvariantCulture, srcValue);
						}
						catch
						{
						}
						return tcDefault;
					}
				case VPropertyBindMethod.AsType:
					if(funcTypeAs == null) funcTypeAs = ConvertExpressions.TypeAs(targetVPD.PropertyType);
					return funcTypeAs(source.Value);

				default:
					return null;
			}
		}


		/// <summary>
		/// Source label, bind method and target label, so labels "A" and "B" with Cast give "A Cast
		/// to B".
		/// </summary>
		public override string ToString()
		{
			return String.Format("{0} {1} to {2}", SourceLabel, bindMethod, TargetLabel);
		}

		/// <summary>
		/// A proxy target invalidates the real property behind it instead of the proxy itself.
		/// </summary>
		internal void InvalidateTarget()
		{
			if (target.IsProxy)
			{
				target.RealProp.Invalidate();
			}
			else
			{
				target.Invalidate();
			}
		}
	}
}
