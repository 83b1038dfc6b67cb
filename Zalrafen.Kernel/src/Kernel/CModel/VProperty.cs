/*
 * VProperty is the abstract base for one member of a component. Subclasses supply raw value
 * access, binding creation and proxy creation, while this class keeps the member's links to other
 * members. A property can be the target of a binding, be exposed one level up through a proxy that
 * lives in the parent's property list, be made external, or be turned into an interface member
 * whose status moves between No, Disconnected and Connected. Connect and Disconnect rewire
 * bindings along the chain of exposing proxies and copy the value between both sides, telling
 * IInterfaceNotification owners before and after each change. RealProp follows BaseProperty links
 * down to the property at the bottom and caches it, so every change to those links has to clear
 * the caches above through AdjustExposeChain. Exposure is not stored as a descriptor: after
 * loading it is rebuilt in OnDeserialization, retried in OnFinalDeserialization and matched by
 * name in ReconnectAfterDeserialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.CModel
{
   /// <summary>
   /// The explicit interface members below forward to protected virtual methods, so subclasses
   /// change serialization, deserialization and watch handling by overriding those rather than the
   /// interfaces.
   /// </summary>
   [JuicyObject(typeof(VBinding), "Members", "Properties")]
   public abstract class VProperty : IVSerializable, IVSerializableEx, IDeserializationCallback, IDisposable, IFinalDeserializationCallback, IInterfaceMember, IMember, IDisposableEx, IValueSelectionItem
   {
      // *** FIELDS ***
      [Flags]
      enum Flags : short
      {
         /// <summary>
         /// Serialize writes only the bits inside SERIALIZE_MASK, the low twelve bits. Favored and
         /// Hidden therefore persist, while _FixedInterface, _exposingDeserOk and _isDisposed sit
         /// above the mask and come back cleared when a version 6 stream replaces the whole word.
         /// </summary>
         SERIALIZE_MASK = 0xFFF,
         Favored = 0x1,
         Hidden = 0x2,
         _FixedInterface = 0x1000,
         _exposingDeserOk = 0x2000,
         _isDisposed = 0x4000,
      }

      /// <summary>
      /// Packed boolean state behind Favored, Hidden, IsFixedInterface, _ExposingDeserOk and
      /// IsDisposed; accessed through GetFlag and SetFlag except in Serialize and Deserialize.
      /// </summary>
      Flags flags;

      /// <summary>
      /// Interface state: No for an ordinary member, Disconnected for an interface slot with
      /// nothing attached, Connected after a successful Connect. Connect accepts only a
      /// Disconnected slot and Disconnect acts only on a Connected one.
      /// </summary>
      private VInterfaceMemberStatus status;
      /// <summary>
      /// Input or output kind of an interface slot. Connect accepts an inner member only when its
      /// potential type equals this, and the direction of the value copies in Connect and
      /// Disconnect follows it.
      /// </summary>
      private VInterfaceMemberType memberType;
      /// <summary>
      /// Read by AdjustBGroup: only the AnimationData and SceneData usages have their bGroup
      /// recomputed from the binding state.
      /// </summary>
      public MemberUsage AnimationChannel;

      /// <summary>
      /// Proxy one level up that re-exports this property; null while not exposed. Each proxy has
      /// its own exposing link, forming an upward chain that SetBGroup, AddBGroup and
      /// AdjustExposeChain walk.
      /// </summary>
      protected VProperty exposing;
      /// <summary>
      /// Set on an exposed proxy when a port interface property connects to it; Disconnect checks
      /// it first to pick the port path.
      /// </summary>
      protected VProperty connectedPortProxy;
      /// <summary>
      /// Binding for which this property is the target. SetBinding refuses a second one, and
      /// binding_Disposed clears the field when the binding is disposed.
      /// </summary>
      protected VPropertyBinding binding;

      protected IVComponent component;

      /// <summary>
      /// Binding group flags; recomputed by AdjustBGroup, Connect and Disconnect, and pushed up the
      /// exposing chain by SetBGroup and AddBGroup.
      /// </summary>
      protected BGroup bGroup;

      /// <summary>
      /// Value type of an interface slot. Connect requires the inner member's
      /// PotentialInterfaceMemberSubType to equal it, and OnDeserialization resets the status to No
      /// when it reads back as null.
      /// </summary>
      private Type memberSubType;

      /// <summary>
      /// Expose attributes read by Deserialize; held until the exposure descriptor is rebuilt or
      /// ReconnectAfterDeserialization uses them and sets the field back to null.
      /// </summary>
      internal ExposeAttributes? deserExAttr;
      /// <summary>
      /// Cache behind RealProp, where null means not computed yet. It is not refreshed on its own,
      /// so code that changes BaseProperty links clears it, for the proxies above through
      /// AdjustExposeChain.
      /// </summary>
      private VProperty realProp;

      /// <summary>
      /// Its runtime type selects behaviour below: VExposurePropertyDescriptor marks an exposure
      /// proxy, VPortInterfacePropertyDescriptor a port interface property.
      /// </summary>
      protected VPropertyDescriptor vpd;

      /// <summary>
      /// Storage for IVSerializableEx.SerialisationID; Serialize does not write it.
      /// </summary>
      private uint serialisationID;

      #region GetValue/SetValue

      /// <summary>
      /// Gets the value of the property
      /// </summary>
      /// <returns>the current value of the property</returns>
      protected abstract object GetValue();

      /// <summary>
      /// Sets the value of the property
      /// </summary>
      /// <param name="value">value of type Type</param>
      protected abstract void SetValue(object value);

      #endregion

      #region BaseProperty

      /// <summary>
      /// If this property is a proxy, this is a reference to
      /// the property this property proxies.
      /// </summary>
      public abstract VProperty BaseProperty { get; set; }
      #endregion

      #region Binding

      /// <summary>
      /// Builds the binding object with this property as target. BindTo calls it after its own
      /// checks and, with checkOnly set, hands the result straight back so CouldBindTo can dispose
      /// it.
      /// </summary>
      protected abstract VPropertyBinding CreateBinding(VProperty source, bool checkOnly);
      #endregion

      #region Proxy Creation
      /// <summary>
      /// Expose and CorrectExposingHop wrap the returned proxy in a VExposurePropertyDescriptor and
      /// add that descriptor to the owner's properties.
      /// </summary>
      internal abstract VProperty CreateProxy(IVContainer owner, VProperty baseProp);
      /// <summary>
      /// Used by MakeInterface to build the property that stands for this one on a host scene port.
      /// </summary>
      internal abstract VProperty CreatePortProxy(BGroup bGroup, VComponent port, VProperty basedOn);

      #endregion

      #region HasEffectlessValue
      public virtual bool HasEffectlessValue
      {
         get { return false; }
      }
      #endregion

      /// <summary>False for properties whose value is no single primitive (arrays, controllers).</summary>
      public virtual bool IsPrimitive
      {
         get { return true; }
      }

      /// <summary>
      /// Gets the animation channel if this property is bound to one.
      /// </summary>
      public PropertyChannel BoundAnimationChannel
      {
         // Reached through the binding's source descriptor; null when unbound or when that source
         // is not a property channel.
         get { return (binding?.SourceP?.PropertyDescriptor as PropertyChannel.VPropertyChannelPD)?.Channel; }
      }


      /// <summary>
      /// Sets the animated value. This is thread safe way to send a value to the controller
      /// </summary>
      /// <param name="value">The new value.</param>
      /// <returns>the animation to animate this value or null if the value was set immediately</returns>
      public Animation.Animation SetAnimatedValue(object value)
      {
         // With a channel the value goes through the channel and its animation is returned;
         // without one the value is set at once and null reports that.
         var A = BoundAnimationChannel;
         if (A != null)
         {
            A.SetAndConvertValue(value);
            return A.Animation;
         }

         SetValue(value);
         return null;
      }


      #region Watched

      /// <summary>
      /// Forwards to the protected virtual property, so subclasses change watch handling in one
      /// place.
      /// </summary>
      bool IMember.IsWatched
      {
         get { return IsWatched; }
         set { IsWatched = value; }
      }
      protected virtual bool IsWatched
      {
         get
         {
            // Owner must be set; a missing site or watch manager reads as not watched.
            var S = Owner.Site;
            if (S == null) return false;
            return S.WatchManager?.IsWatched(this) == true;
         }
         set
         {
            // Adds to or removes from the site's watch manager; without a site or manager the call
            // has no effect.
            if (value)
               Owner.Site?.WatchManager?.Add(this);
            else
               Owner.Site?.WatchManager?.Remove(this);
         }
      }
      #endregion


      #region Extraction

      public bool Extractable => CanExtract != MemberExtractionType.None;


      public virtual MemberExtractionType CanExtract
      {
         // Without an owner nothing can be extracted.
         get { return Owner?.CanExtract(this) ?? MemberExtractionType.None; }
      }

      public virtual MemberExtraction Extraction
      {
         // Unlike CanExtract this dereferences Owner directly, so it expects an owner.
         get { return Owner.Extract(this); }
      }

      #endregion

      #region IValueSelectionItem Members

      /// <summary>
      /// Wraps the plain name and value with the expressions, the exposing proxy and the bindings
      /// that target or leave this property. When the subclass sets ignoreValue, the ComplexValue
      /// overload without a value is used.
      /// </summary>
      bool IValueSelectionItem.Get(JsonSerializerContext context, out string name, out object value)
      {
         VPropertyBinding[] recvBindings, sendBindings;

         bool ignoreValue;
         if (GetValueSelectionItem(out name, out value, out ignoreValue))
         {
            // Received bindings come from the owner's sources and target this property; sent
            // bindings come from its targets and have this property as source. Without an owner
            // both arrays stay null.
            recvBindings = Owner?.Sources?.OfType<VPropertyBinding>().Where(b => b.TargetP == this).ToArray();
            sendBindings = Owner?.Targets?.OfType<VPropertyBinding>().Where(b => b.SourceP == this).ToArray();

            if (ignoreValue)
               value = ComplexValue.Create(context, ExpressionsString, exposing, sendBindings, recvBindings);
            else
               value = ComplexValue.Create(context, value, ExpressionsString, exposing, sendBindings, recvBindings);

            return true;
         }

         return false;
      }

      protected virtual string ExpressionsString
      {
         get { return null; }
      }

      /// <summary>
      /// Build Selection item
      /// </summary>
      protected virtual bool GetValueSelectionItem(out string name, out object value, out bool ignoreValue)
      {
         // Prefers the descriptor's display name and a value read through the descriptor against
         // the owner; without a descriptor it uses Name and the raw Value.
         name = PropertyDescriptor?.DisplayName ?? Name;
         value = (PropertyDescriptor != null) ? PropertyDescriptor.GetValue(Owner) : Value;
         ignoreValue = false;
         return true;
      }
      #endregion

      /// <summary>
      /// Refreshes the display. call this, after it's interface has been connected/disconnected.
      /// </summary>
      /// <param name="member"></param>
      public static void RefreshAfterExposed(IMember member)
      {
         // call bridge refresh (will trigger refresh double to all localEditors)
         if (member != null && member.Owner.Parent is BaseLayer && Global.GLOBALBRIDGE != null)
         {
            // Editors are refreshed only for members whose owner sits directly in a base layer,
            // only when a global bridge exists, and not while the site is inside an update batch.
            var s = member.Owner.Site;
            if (s == null || !s.Updating)
               Global.GLOBALBRIDGE.RefreshEditors(member, false);
         }

         // Any exposure change marks the site for saving unless the site is being disposed.
         if (member != null && member.Owner != null && member.Owner.Site != null && !member.Owner.Site.IsDisposing)
         {
            member.Owner.Site.NeedSave = true;
         }
      }

      #region Flags
      /// <summary>
      /// True if any bit of f is set; for the single-bit values used here that is just that bit.
      /// </summary>
      bool GetFlag(Flags f)
      {
         return (flags & f) != 0;
      }

      void SetFlag(Flags f, bool value)
      {
         if (value)
            flags |= f;
         else
            flags &= ~f;
      }

      #endregion

      public VProperty ConnectedPortProxy
      {
         get { return connectedPortProxy; }
      }

      /// <summary>
      /// Leaves owner, bGroup and descriptor unset; Deserialize, SetOwner and SetVPD fill them.
      /// </summary>
      public VProperty()
      {
      }
      public VProperty(BGroup bGroup, IVComponent component)
      {
         this.bGroup = bGroup;
         this.component = component;
      }

      /// <summary>
      /// The descriptor gets the first chance. Only when it reports that it did not handle the
      /// invalidation is the component invalidated for this property's bGroup and a channel
      /// descriptor marked invalid.
      /// </summary>
      public void Invalidate()
      {
         if (vpd == null || !vpd.Invalidate())
         {
            if (component != null)
               component.Invalidate(bGroup);
            (vpd as PropertyChannel.VPropertyChannelPD)?.SetInvalid();
         }
      }

      /// <summary>
      /// Only exposure proxies have a next member; any other descriptor gives null.
      /// </summary>
      public IMember BaseMember
      {
         get { return (vpd as VExposurePropertyDescriptor)?.Next; }
      }

      public IMember RealMember
      {
         get { return (vpd as VExposurePropertyDescriptor)?.RealProperty; }
      }

      public IVComponent Owner
      {
         get { return component; }
      }

      internal void SetOwner(IVComponent value)
      {
         component = value;
      }

      /// <summary>
      /// Subscribed while exposed. When the owner is disposed the proxy one level up is removed,
      /// or, for an interface slot, disconnected and left in place unless it was linked to a port.
      /// </summary>
      void component_Disposing(object sender, EventArgs e)
      {
         Unexpose(true);
      }


      public string Name
      {
         get
         {
            // Null while no descriptor is set.
            if (vpd == null)
               return null;

            return vpd.Name;
         }
      }

      public virtual string TabName
      {
         // "*" when no descriptor is set.
         get { return vpd?.TabName ?? "*"; }
      }

      public virtual bool Favored
      {
         get { return GetFlag(Flags.Favored); }
         set { SetFlag(Flags.Favored, value); }
      }

      public bool IsFixedInterface
      {
         get { return GetFlag(Flags._FixedInterface); }
         set { SetFlag(Flags._FixedInterface, value); }
      }

      public bool Hidden
      {
         get { return GetFlag(Flags.Hidden); }
         set { SetFlag(Flags.Hidden, value); }
      }

      bool _ExposingDeserOk
      {
         get { return GetFlag(Flags._exposingDeserOk); }
         set { SetFlag(Flags._exposingDeserOk, value); }
      }

      public bool IsExposed
      {
         get
         {
            return exposing != null;
         }
      }

      /// <summary>
      /// Follows the exposing chain upward; true only if the topmost proxy is owned by a module
      /// main container.
      /// </summary>
      internal bool IsExposedToSceneLevel
      {
         get
         {
            if (exposing != null)
               return exposing.IsExposedToSceneLevel;

            // we are on the topmost level
            if (Owner is VModuleMainContainer)
               return true;

            return false;
         }
      }

      /// <summary>
      /// A proxy exists and it is a Connected interface member.
      /// </summary>
      public bool IsExposedInterface
      {
         // we have state == Connected and a IP flag.
         get { return exposing != null && exposing.InterfaceMemberStatus == VInterfaceMemberStatus.Connected; }
      }

      public IInterfaceMember FillingInterface
      {
         get
         {
            if (!IsExposedInterface) return null;
            return exposing;
         }
      }

      public bool IsBound
      {
         get { return binding != null; }
      }

      private VExternal external;

      /// <summary>The external that makes this property reachable from outside the scene; null while it is none.</summary>
      public VExternal External
      {
         get { return external; }
      }

      public bool IsExternal
      {
         get { return external != null; }
      }

      /// <summary>
      /// Repeated calls keep the existing external and report no modification.
      /// </summary>
      public void MakeExtern()
      {
         if (external != null) return;
         external = new VExternalProperty(this);
         component?.Site?.Modified(component);
      }

      /// <summary>
      /// Repeated calls report no modification.
      /// </summary>
      public void UnmakeExternal()
      {
         if (external == null) return;
         external = null;
         component?.Site?.Modified(component);
      }

      // IMember.Binding
      VBinding IMember.Binding
      {
         get { return this.Binding; }
      }

      /// <summary>
      /// Decides which interface slot this property could fill as seen from forContainer. Groups,
      /// members without a descriptor and non-bindable members give None; source-only members are
      /// outputs; a bound member is an output when no container is given or both ends of its
      /// binding lie strictly below forContainer; every other case is an input.
      /// </summary>
      public VInterfaceMemberType GetPotentialInterfaceMemberType(IVContainer forContainer)
      {
         if (this is IGroupProperty)
            return VInterfaceMemberType.None;

         if (PropertyDescriptor == null)
            return VInterfaceMemberType.None;

         // Check Binding Son
         if (vpd.Bindable.Support == VBindableSupport.None)
            return VInterfaceMemberType.None;

         // Source Only = Input
         // Input, but never bound
         if (vpd.Bindable.SupportSourceOnly)
            return VInterfaceMemberType.PropertyOutput;

         if (IsBound)
         {
            if (forContainer == null)
               return VInterfaceMemberType.PropertyOutput;

            // if this is between sceneroot and root -> IP
            if (IsUnderneath(binding.SourceC, forContainer) && IsUnderneath(binding.TargetC, forContainer))
               return VInterfaceMemberType.PropertyOutput;
         }

         return VInterfaceMemberType.PropertyInput;
      }

      /// <summary>
      /// The descriptor's property type, which Connect compares with memberSubType.
      /// </summary>
      public Type PotentialInterfaceMemberSubType
      {
         get
         {
            if (vpd == null)
               return null;

            return vpd.PropertyType;
         }
      }


      public virtual VInterfaceMemberStatus InterfaceMemberStatus
      {
         get { return status; }
      }

      public virtual VInterfaceMemberType InterfaceMemberType
      {
         get
         {
            return memberType;

         }
      }

      public virtual Type InterfaceMemberSubType
      {
         get { return memberSubType; }
      }

      /// <summary>
      /// Turns an ordinary member into an interface member and returns false if it already has a
      /// status. Two cases succeed: a root member of a scene hosted by a non-internal scene port
      /// gets a new port property on the host that is connected to it, and an exposure proxy inside
      /// an interface container becomes Connected at once.
      /// </summary>
      public virtual bool MakeInterface()
      {
         if (status != VInterfaceMemberStatus.No)
            return false;

         if (Owner.Parent == null)
         {
            // can only do that if we are an exposed animation data/controller
            if (Owner.Site is VScene)
            {
               // The host port of this scene; its own site must also be a scene whose handle is
               // not internal.
               var hostHandle = (((VScene)Owner.Site).SceneHandle).Port as ScenePortBase;
               if (hostHandle != null && hostHandle.Site is VScene && !((VScene)hostHandle.Site).SceneHandle.IsInternalScene)
               {
                  var vpd = PropertyDescriptor as VExposurePropertyDescriptor;
                  if (vpd == null)
                     return false;

                  // The kind is taken from the member one level below with no container, so a
                  // bound member there makes an output slot.
                  var clevel = vpd.Next.GetPotentialInterfaceMemberType(null);

                  // Input slots go into both IFC and IO groups, output slots into ifc.
                  var mp = CreatePortProxy(clevel == VInterfaceMemberType.PropertyInput
                                              ? (BGroup.IFC | BGroup.IO)
                                              : BGroup.ifc, hostHandle, this);
                  mp.Favored = true;

                  // Created as Disconnected, which the Connect call below requires.
                  mp.SetInterfaceMemberData(VInterfaceMemberStatus.Disconnected, clevel, vpd.PropertyType);
                  var ved = new VPortInterfacePropertyDescriptor(Name, hostHandle, mp);
                  ved.ExposeAttributes = vpd.ExposeAttributes.CopyFrom(this);

                  mp.SetVPD(ved);

                  // Adding the descriptor makes the port property visible on the host, and the
                  // host site is marked for saving.
                  hostHandle.Properties.Add(ved);
                  hostHandle.Site.NeedSave = true;

                  // connect to the scene's Animation Data, which calls this.connect();
                  mp.Connect(vpd.Next, false);
                  return true;
               }
            }

            return false;
         }

         // Interface container case: the proxy takes the attributes of the member below and
         // becomes Connected directly, without a Disconnected phase.
         if (Owner is IVContainer && ((IVContainer)Owner).IsInterfaceContainer)
         {
            var vpd = this.vpd as VExposurePropertyDescriptor;
            if (vpd == null || vpd.Next == null)
               return false;

            ((VExposurePropertyDescriptor)this.vpd).ExposeAttributes = ((VExposurePropertyDescriptor)this.vpd).ExposeAttributes.CopyFrom(vpd.Next);

            status = VInterfaceMemberStatus.Connected;
            memberType = vpd.Next.GetPotentialInterfaceMemberType(Owner as IVContainer);

            memberSubType = vpd.PropertyType;
            return true;
         }

         return false;
      }

      /// <summary>
      /// Sets the three interface fields without any checks or rewiring.
      /// </summary>
      internal void SetInterfaceMemberData(VInterfaceMemberStatus mStatus, VInterfaceMemberType mType, Type mSubType)
      {
         status = mStatus;
         memberType = mType;
         memberSubType = mSubType;
      }

      /// <summary>
      /// A Connected exposure proxy drops back to an ordinary member and inherits attributes from
      /// the member below. A Connected port property is disconnected through the exposed proxy it
      /// filled, when that proxy exists, which sets it back to Disconnected; the following block
      /// then removes and disposes any Disconnected slot.
      /// </summary>
      public virtual void UnmakeInterface()
      {
         if (status == VInterfaceMemberStatus.No)
            return;

         if (status == VInterfaceMemberStatus.Connected)
         {
            if (vpd is VExposurePropertyDescriptor)
            {
               ((VExposurePropertyDescriptor)vpd).ExposeAttributes = ((VExposurePropertyDescriptor)vpd).ExposeAttributes
                  .InheritFrom(((VExposurePropertyDescriptor)vpd).Next);

               status = VInterfaceMemberStatus.No;
               memberType = VInterfaceMemberType.None;
               memberSubType = null;
            }
            else if (vpd is VPortInterfacePropertyDescriptor)
            {
               Disconnect();
            }
         }

         if (status == VInterfaceMemberStatus.Disconnected)
         {
            // The descriptor leaves the owner's list before the property is disposed.
            VComponent.SaveRemoveProperty(component.Properties, PropertyDescriptor);
            Dispose();
         }
      }

      /// <summary>
      /// Public entry point; Connect itself exposes the inner member because the call does not come
      /// from Expose.
      /// </summary>
      public bool Connect(IMember inner, bool justTest)
      {
         return Connect(inner, justTest, false);
      }

      /// <summary>
      /// Fills this Disconnected slot with inner, which must be a VProperty whose potential type
      /// and subtype equal this slot's. With justTest the method stops after these checks and
      /// changes nothing.
      /// </summary>
      protected virtual bool Connect(IMember inner, bool justTest, bool calledByExpose)
      {
         if (status != VInterfaceMemberStatus.Disconnected)
            return false;


         var prop = inner as VProperty;
         if (prop == null)
            return false;

         var type = prop.GetPotentialInterfaceMemberType(Owner as IVContainer);
         if (memberType != type)
            return false;

         if (memberSubType != prop.PotentialInterfaceMemberSubType)
            return false;

         if (justTest)
            return true;

         // the new property
         VProperty np = prop;

         // Port path: the port descriptor now points at the inner member, the value is copied
         // once, and the method returns before the shared value copy at the end.
         if (vpd is VPortInterfacePropertyDescriptor)
         {
            // First detect connection change...
            IInterfaceNotification iface = null;
            IInterfaceNotification iface2 = null;

            VProperty rp2 = null;

            // When this port property is bound, two owners are told: iface owns the binding's
            // source, and iface2 owns the first proxy up the source's exposing chain whose owner
            // shares a parent with the target's owner.
            if (Binding != null)
            {
               rp2 = Binding.SourceP;
               var rp2t = Binding.TargetP;

               iface = rp2.Owner as IInterfaceNotification;
               while (rp2.Owner.Parent != rp2t.Owner.Parent)
               {
                  rp2 = rp2.exposing;
                  if (rp2 == null)
                     break;
               }
               iface2 = (rp2 != null ? rp2.Owner : null) as IInterfaceNotification;
            }

            if (iface2 != null)
               iface2.Connecting(this, rp2);
            if (iface != null)
               iface.Connecting(this, Binding.SourceP);

            if (Owner is IInterfaceNotification)
               ((IInterfaceNotification)Owner).Connecting(this, null);

            // Change connection
            ((VPortInterfacePropertyDescriptor)vpd).Connection = np;
            status = VInterfaceMemberStatus.Connected;

            VProperty rp = null;

            // From Expose the inner member is already exposed; otherwise exposing it here builds
            // the chain, and the new proxy is renamed to this port property's name when the two
            // differ.
            if (calledByExpose)
            {
               rp = np.exposing;
            }
            else
            {
               rp = inner.Expose(null) as VProperty; // will connect all the stuff...

               // don't have mixed cases/whitespaces in exposed name
               if (((VExposurePropertyDescriptor)rp.PropertyDescriptor).Name != Name)
               {
                  ((VExposurePropertyDescriptor)rp.PropertyDescriptor).SetName(Name);
                  rp.Owner.Site.NeedSave = true;
               }
            }

            // The exposed proxy remembers this port property; Disconnect later uses that link to
            // undo the connection.
            if (rp != null)
            {
               rp.status = VInterfaceMemberStatus.Connected;
               rp.connectedPortProxy = this;
            }

            // For inputs the port's value is written into the inner member; for outputs the inner
            // value is copied onto the port.
            if (memberType == VInterfaceMemberType.PropertyInput)
            {
               np.PropertyDescriptor.SetValue(null, GetValue());
               np.Invalidate();
            }
            else if (memberType == VInterfaceMemberType.PropertyOutput)
            {
               SetValue(np.PropertyDescriptor.GetValue(null));
               Invalidate();
            }

            // The Connected notifications go to the same owners as the Connecting calls above, in
            // the same order.
            if (iface2 != null)
               iface2.Connected(this, rp2);
            if (iface != null)
               iface.Connected(this, Binding.SourceP);

            if (Owner is IInterfaceNotification)
               ((IInterfaceNotification)Owner).Connected(this, null);

            return true;
         }
         else if (vpd is VExposurePropertyDescriptor)
         {
            // Exposure path: the proxy becomes a proxy of np, takes its group, and moves the
            // bindings that were attached to this slot while it was Disconnected.
            var site = Owner.Site;
            if (site == null || site.IsDisposed)
               return false;

            // Taken from np before BaseProperty changes; AdjustExposeChain then clears the caches
            // above so the whole chain agrees.
            realProp = np.RealProp;

            BaseProperty = np;
            status = VInterfaceMemberStatus.Connected;
            ((VExposurePropertyDescriptor)vpd).Connect();

            // Must follow the BaseProperty change: it clears the cached real properties of the
            // proxies above and reconnects their descriptors.
            AdjustExposeChain();
            SetBGroup(np.RealProp.BGroup);

            if (!calledByExpose)
            {
               inner.Expose(this); // will connect all the stuff...
            }

            // list[0] holds this slot's input binding or null, and the later entries are bindings
            // that have this slot as source. The null placeholder keeps that index rule: with no
            // input binding and two outgoing ones the list is [null, b1, b2].
            List<VBinding> list = null;
            if (this.memberType == VInterfaceMemberType.PropertyInput && binding != null)
            {
               // It's a dangling input resulting from a de-instantiated module.
               // Convert this binding to a direct binding
               list = new List<VBinding>();
               list.Add(binding);
            }

            foreach (var b in component.Targets)
            {
               var pb = b as VPropertyBinding;
               if (pb != null && pb.SourceP == this)
               {
                  // It's a dangling input resulting from a de-instantiated module.
                  // Convert this binding to a direct binding
                  if (list == null)
                  {
                     list = new List<VBinding>();
                     list.Add(null);
                  }
                  list.Add(pb);
               }
            }

            if (list != null && list.Count > 0)
            {
               site.BeginUpdate();
               try
               {
                  for (var i = 0; i < list.Count; i++)
                  {
                     var inVBinding = list[i];
                     var b = inVBinding as VPropertyBinding;

                     // Input
                     if (b != null && i == 0)
                     {
                        var sourceP = b.SourceP;
                        var targetP = b.TargetP;

                        while (sourceP.Owner.Parent != null && sourceP.Owner.Parent != targetP.Owner.Parent)
                        {
                           /* Collapse all exposed hops between target and the interface level of the source */
                           sourceP = sourceP.exposing;
                           if (sourceP == null)
                              break;
                        }
                        var sourceIface = (sourceP != null ? sourceP.Owner : null) as IInterfaceNotification;

                        if (sourceIface != null)
                           sourceIface.Connecting(this, sourceP);
                        try
                        {
                           // Disposed before BindTo because SetBinding throws while the target
                           // still holds a binding; the notifications are closed in finally even
                           // if binding fails.
                           b.Dispose();
                           if (sourceP != null)
                              targetP.BindTo(sourceP);
                        }
                        finally
                        {
                           if (sourceIface != null)
                              sourceIface.Connected(this, sourceP);
                        }

                     }
                     else if (b != null && i > 0)
                     {
                        // Outgoing bindings: the source walk stops at the level of this slot's
                        // owner, and this slot's group follows the new source, taken from its real
                        // property when it is a proxy.
                        var sourceP = b.SourceP;
                        var targetP = b.TargetP;

                        while (sourceP.Owner.Parent != null && sourceP.Owner.Parent != component.Parent)
                        {
                           /* Collapse all exposed hops between target and the interface level of the source */
                           sourceP = sourceP.exposing;
                           if (sourceP == null)
                              break;
                        }
                        var targetIface = targetP.Owner as IInterfaceNotification;

                        if (targetIface != null)
                           targetIface.Connecting(this, targetP);
                        try
                        {
                           b.Dispose();
                           if (sourceP != null)
                           {
                              SetBGroup(sourceP.IsProxy ? sourceP.RealProp.BGroup : sourceP.BGroup);
                              targetP.BindTo(sourceP);
                           }
                        }
                        finally
                        {
                           if (targetIface != null)
                              targetIface.Connected(this, targetP);
                        }
                     }
                  }
               }
               finally
               {
                  // The update batch on the site closes even if rebinding throws.
                  site.EndUpdate();
               }
            }
         }

         // Reached on the exposure path and for any descriptor of neither kind. Inputs push this
         // slot's value into the inner member and outputs pull the inner value; if the descriptor
         // call throws, the raw value accessors are used instead.
         if (memberType == VInterfaceMemberType.PropertyInput)
         {
            object v = GetValue();
            try
            {
               np.PropertyDescriptor.SetValue(np.Owner, v);
            }
            catch
            {
               np.SetValue(v);
            }
            np.Invalidate();
         }
         else if (memberType == VInterfaceMemberType.PropertyOutput)
         {
            try
            {
               SetValue(np.PropertyDescriptor.GetValue(null));
            }
            catch
            {
               SetValue(np.GetValue());
            }
            Invalidate();
         }

         return true;

      }

      /// <summary>
      /// Clears every cached real property in the chain above before reconnecting any of their
      /// descriptors, so no proxy keeps a real property computed from the old links.
      /// </summary>
      void AdjustExposeChain()
      {
         for (var cur = exposing; cur != null; cur = cur.exposing)
            cur.realProp = null;

         for (var cur = exposing; cur != null; cur = cur.exposing)
         {
            var pd = cur.PropertyDescriptor as VExposurePropertyDescriptor;
            if (pd != null) pd.Connect();
         }
      }

      public void Disconnect()
      {
         Disconnect(false);
      }

      /// <summary>
      /// Three paths: an exposed proxy linked to a port property undoes that port link, a port
      /// property forwards to the exposed proxy it filled, and an exposure proxy is detached from
      /// the member below with its bindings moved back to the slot's level. Exceptions are logged
      /// instead of thrown.
      /// </summary>
      protected virtual void Disconnect(bool calledByUnexpose)
      {
         if (status != VInterfaceMemberStatus.Connected)
            return;

         try
         {
            if (connectedPortProxy != null)
            {
               // pp is kept because connectedPortProxy is cleared below while pp is still needed
               // for values and notifications.
               var pp = connectedPortProxy;
               IInterfaceNotification iface = null;
               IInterfaceNotification iface2 = null;

               VProperty rp2 = null;

               if (pp.Binding != null)
               {
                  rp2 = pp.Binding.SourceP;
                  var rp2t = pp.Binding.TargetP;

                  iface = rp2.Owner as IInterfaceNotification;
                  while (rp2.Owner.Parent != rp2t.Owner.Parent)
                  {
                     rp2 = rp2.exposing;
                     if (rp2 == null)
                        break;
                  }
                  iface2 = (rp2 != null ? rp2.Owner : null) as IInterfaceNotification;
               }

               if (iface2 != null)
                  iface2.Disconnecting(this, rp2);
               if (iface != null)
                  iface.Disconnecting(this, pp.Binding.SourceP);

               if (pp.Owner is IInterfaceNotification)
                  ((IInterfaceNotification)pp.Owner).Disconnecting(this, null);
               // The owner of the real property at the bottom of the chain is told as well.
               if (RealProp.Owner is IInterfaceNotification)
                  ((IInterfaceNotification)RealProp.Owner).Disconnecting(this, null);

               ((VPortInterfacePropertyDescriptor)connectedPortProxy.vpd).Connection = null;
               // This proxy returns to an ordinary member while the port property becomes an empty
               // slot again.
               connectedPortProxy.status = VInterfaceMemberStatus.Disconnected;

               status = VInterfaceMemberStatus.No;
               connectedPortProxy = null;

               // Values flow as in Connect: inputs take the port's value and outputs hand theirs
               // to the port, so both sides keep the current value.
               if (pp.memberType == VInterfaceMemberType.PropertyInput)
               {
                  object v = pp.GetValue();
                  SetValue(v);
               }
               else if (pp.memberType == VInterfaceMemberType.PropertyOutput)
               {
                  object v = GetValue();
                  pp.SetValue(v);
               }

               OnLostBindingOrInterfaceDisconnected();

               if (iface2 != null)
                  iface2.Disconnected(this, rp2);
               if (iface != null)
                  iface.Disconnected(this, pp.Binding.SourceP);

               if (pp.Owner is IInterfaceNotification)
                  ((IInterfaceNotification)pp.Owner).Disconnected(this, null);
               if (RealProp.Owner is IInterfaceNotification)
                  ((IInterfaceNotification)RealProp.Owner).Disconnected(this, null);

            }
            else if (vpd is VPortInterfacePropertyDescriptor)
            {
               var vpd = (VPortInterfacePropertyDescriptor)this.vpd;
               if (vpd.Connection != null && vpd.Connection.exposing != null)
                  vpd.Connection.exposing.Disconnect();
            }
            else
            {
               var site = Owner.Site;
               if (site == null || site.IsDisposed)
                  return;

               // Read before BaseProperty is cleared below; it supplies the value the slot keeps
               // and is unexposed at the end.
               var previousValuesProvider = BaseProperty;

               List<VBinding> list = null;
               // Inputs move the binding found through RealProp, which is still the inner real
               // property here; outputs move every binding sourced at that real property.
               if (memberType == VInterfaceMemberType.PropertyInput && Binding != null)
               {
                  list = new List<VBinding>();
                  list.Add(Binding);
               }
               else if (memberType == VInterfaceMemberType.PropertyOutput && realProp != null)
               {
                  foreach (var b in realProp.component.Targets)
                  {
                     var pb = b as VPropertyBinding;
                     if (pb != null && pb.SourceP == realProp)
                     {
                        if (list == null)
                           list = new List<VBinding>();
                        list.Add(pb);
                     }
                  }
               }

               // The raw value is read first; a value read through the descriptor against its
               // owner replaces it when that works, and any exception there is ignored.
               var v = previousValuesProvider.GetValue();
               if (previousValuesProvider.PropertyDescriptor != null && previousValuesProvider.Owner != null)
               {
                  try
                  {
                     v = previousValuesProvider.PropertyDescriptor.GetValue(previousValuesProvider.Owner);
                  }
                  catch
                  { }
               }

               {
                  ((VExposurePropertyDescriptor)vpd).Disconnect();
               }

               // From here the slot has no base, RealProp recomputes to the slot itself, and its
               // group returns to the plain interface group for its direction.
               BaseProperty = null;
               status = VInterfaceMemberStatus.Disconnected;

               realProp = null;
               AdjustExposeChain();

               if (memberType == VInterfaceMemberType.PropertyInput)
                  SetBGroup(BGroup.IFC);
               else if (memberType == VInterfaceMemberType.PropertyOutput)
                  SetBGroup(BGroup.ifc);

               if (list != null && list.Count > 0)
               {
                  site.BeginUpdate();
                  try
                  {
                     foreach (VPropertyBinding b in list)
                     {
                        // Each binding is classified by whether its ends lie strictly below this
                        // slot's owner. Both inside: the binding stays internal. Only the target
                        // inside: an input rebound from the source's proxy at the target's level.
                        // Only the source inside: an output rebound from the source's proxy at
                        // this slot's level. Neither inside: left alone.
                        bool sourceIF = IsUnderneath(b.SourceC, component);
                        bool targetIF = IsUnderneath(b.TargetC, component);

                        if (sourceIF && targetIF)
                        {
                           // internal binding -> dispose
                           if (binding != null)
                              binding.Disposed -= binding_Disposed;

                           // Only this slot's link and handler are cleared; the binding object is
                           // not disposed here.
                           binding = null;
                        }
                        else if (!sourceIF && targetIF)
                        {
                           // Input
                           var newSource = b.SourceP;
                           var targetP = b.TargetP;

                           while (newSource.Owner.Parent != null && newSource.Owner.Parent != targetP.Owner.Parent)
                           {
                              /* Collapse all exposed hops between target and the interface level of the source */
                              newSource = newSource.exposing;
                              if (newSource == null)
                                 break;
                           }

                           var sourceIface = (newSource != null ? newSource.Owner : null) as IInterfaceNotification;
                           if (sourceIface != null)
                              sourceIface.Disconnecting(this, newSource);
                           try
                           {
                              b.Dispose();

                              if (newSource != null)
                              {
                                 SetBGroup(BGroup.IFC);
                                 targetP.BindTo(newSource);
                              }
                           }
                           finally
                           {
                              if (sourceIface != null)
                                 sourceIface.Disconnected(this, newSource);
                           }
                        }
                        else if (sourceIF && !targetIF)
                        {
                           // Output
                           var sourceP = b.SourceP;
                           var newTarget = b.TargetP;

                           // Walks up to the proxy whose owner is a sibling of this slot's owner.
                           while (sourceP.Owner.Parent != component.Parent)
                           {
                              /* Collapse all exposed hops between target and the interface level of the source */
                              sourceP = sourceP.exposing;
                              if (sourceP == null)
                                 break;
                           }
                           var targetIface = (newTarget != null ? newTarget.Owner : null) as IInterfaceNotification;

                           if (targetIface != null)
                              targetIface.Disconnecting(this, newTarget);
                           try
                           {
                              b.Dispose();
                              if (sourceP != null)
                              {
                                 SetBGroup(BGroup.ifc);
                                 newTarget.BindTo(sourceP);
                              }
                           }
                           finally
                           {
                              if (targetIface != null)
                                 targetIface.Disconnected(this, newTarget);
                           }
                        }
                     }
                  }
                  finally
                  {
                     site.EndUpdate();
                  }
               }

               // When Unexpose of the member below called this, that member is already unexposing
               // itself, so it is not unexposed a second time.
               if (previousValuesProvider != null && !calledByUnexpose)
               {
                  previousValuesProvider.Unexpose(true);
               }

               // The slot keeps the value it had while connected.
               SetValue(v);

               OnLostBindingOrInterfaceDisconnected();
            }
         }
         catch (Exception ex)
         {
            VLog.Error(SR.K_Interfacing_Module, String.Format(SR.E20022, ex.Message), VPopup.DesignOnly);
         }
      }

      /// <summary>
      /// Resets a slot to Disconnected without touching bindings, descriptors or the proxies above.
      /// </summary>
      internal void SetDisconnectStatus()
      {
         realProp = null;
         BaseProperty = null;
         status = VInterfaceMemberStatus.Disconnected;
      }

      /// <summary>
      /// True only if boundary is a proper ancestor of c; c equal to boundary, a null c, or a
      /// boundary never reached give false. With c three levels below boundary, b turns true after
      /// the first step and is returned on reaching boundary.
      /// </summary>
      public static bool IsUnderneath(IVComponent c, IVComponent boundary)
      {
         bool b = false;
         while (c != null)
         {
            if (c == boundary)
               return b;
            b = true;

            c = c.Parent;
         }
         return false;
      }

      /// <summary>
      /// The direct base, not the real property at the bottom of the chain.
      /// </summary>
      public IMember ConnectedTo
      {
         get { return BaseProperty; }
      }
      public BGroup BGroup
      {
         get { return bGroup; }
      }
      /// <summary>
      /// Sets the group on every proxy up the chain, topmost first, then on this property.
      /// </summary>
      public void SetBGroup(BGroup bGroup)
      {
         if (exposing != null) exposing.SetBGroup(bGroup);
         this.bGroup = bGroup;
      }
      /// <summary>
      /// ORs the group into this property and every proxy above, keeping bits already set.
      /// </summary>
      internal void AddBGroup(BGroup bgroup)
      {
         if (exposing != null) exposing.AddBGroup(bgroup);
         this.bGroup |= bgroup;
      }

      public VProperty Exposing
      {
         get { return exposing; }
      }

      /// <summary>
      /// Replaces both links directly and moves the Disposed subscription to the new binding; no
      /// binding collections are updated.
      /// </summary>
      internal void _SetExposingAndBinding(VProperty exposing, VPropertyBinding binding)
      {
         this.exposing = exposing;

         if (this.binding != null)
            this.binding.Disposed -= this.binding_Disposed;

         this.binding = binding;

         if (this.binding != null)
            this.binding.Disposed += this.binding_Disposed;
      }

      /// <summary>
      /// If there is no Binding it will return the base gettable RealProp's Binding.
      /// </summary>
      public VPropertyBinding Binding
      {
         // Reads the real property's field, so a proxy reports the binding of the member at the
         // bottom of its chain.
         get { return RealProp.binding; }
      }


      public object Value
      {
         get { return GetValue(); }
         set { SetValue(value); }
      }
      /// <summary>
      /// Follows BaseProperty to the last property without one and caches it; for a non-proxy the
      /// result is the property itself.
      /// </summary>
      public VProperty RealProp
      {
         get
         {
            if (realProp == null)
            {
               var ret = this;
               while (ret.BaseProperty != null)
                  ret = ret.BaseProperty;

               realProp = ret;
            }

            return realProp;
         }
      }
      /// <summary>
      /// Makes the given property both the direct base and the cached real property, then refreshes
      /// the chain above.
      /// </summary>
      internal void SetRealProp(VProperty realProp)
      {
         this.realProp = realProp;
         this.BaseProperty = realProp;
         AdjustExposeChain();
      }

      public bool IsProxy
      {
         get { return BaseProperty != null; }
      }
      /// <summary>
      /// Without a descriptor the owner's Properties getter is read for its effects only; the
      /// result is discarded and vpd is read afterwards.
      /// </summary>
      public VPropertyDescriptor PropertyDescriptor
      {
         get
         {
            if (vpd == null)
            {
               object tmp = component.Properties;
            }

            return vpd;
         }
      }

      internal void SetVPD(VPropertyDescriptor vpd)
      {
         this.vpd = vpd;
      }

      /// <summary>
      /// Detaches the field only: the binding stays alive, stays in the binding collections and
      /// keeps its Disposed handler. Pass the result to TempRebind to restore it.
      /// </summary>
      public VPropertyBinding TempUnbind()
      {
         var localbinding = binding;
         binding = null;

         return localbinding;
      }

      public void TempRebind(VPropertyBinding tmp)
      {
         binding = tmp;
      }

      /// <summary>
      /// With checkOnly or a null b it returns b unchanged. Otherwise b becomes this target's
      /// binding and is registered inside an update batch on the source site; a proxy target also
      /// binds its real property and lists the binding among its owner's sources.
      /// </summary>
      protected virtual VPropertyBinding SetBinding(VPropertyBinding b, bool checkOnly)
      {
         if (!checkOnly && b != null)
         {
            if (binding != null)
               throw new VBindException("target already bound");

            binding = b;
            b.Disposed += this.binding_Disposed;

            // BeginUpdate/EndUpdate happens on the source Site!
            binding.SourceC.Site.BeginUpdate();
            try
            {
               if (IsProxy)
               {
                  RealProp.SetBinding(b, false);
                  Owner.Sources.InternalAdd(binding, false);
               }
               else
               {
                  binding.SourceC.Targets.InternalAdd(binding, false);
                  binding.TargetC.Sources.InternalAdd(binding, false);
               }
               AdjustBGroup();
            }
            finally
            {
               // If ending the batch throws, the binding is disposed, the group recomputed and the
               // exception rethrown.
               try
               {
                  binding.SourceC.Site.EndUpdate();
               }
               catch (Exception)
               {
                  binding.Dispose();
                  AdjustBGroup();
                  throw;
               }
            }
         }

         return b;
      }

      /// <summary>
      /// Only for animation or scene data: a bound member gets E, an animation controller b,
      /// anything else D. Other usages keep their group.
      /// </summary>
      internal void AdjustBGroup()
      {
         if ((AnimationChannel == MemberUsage.AnimationData || AnimationChannel == MemberUsage.SceneData))
         {
            if (binding != null)
               bGroup = BGroup.E;
            else if (this is VController<IAnimationController>)
               bGroup = Kernel.CModel.BGroup.b;
            else
               bGroup = BGroup.D;
         }
      }

      /// <summary>
      /// Clears the link and lets subclasses react through the hook below.
      /// </summary>
      void binding_Disposed(object sender, EventArgs e)
      {
         binding.Disposed -= this.binding_Disposed;

         binding = null;

         OnLostBindingOrInterfaceDisconnected();
      }

      /// <summary>
      /// Hook for subclasses; called after a binding is lost and after an interface disconnect.
      /// </summary>
      protected virtual void OnLostBindingOrInterfaceDisconnected()
      { }

      /// <summary>
      /// Checks if the binding would work.
      /// This method is more forgiving when checking the validity of bindings
      /// to interface members. If a VResource is encountered which references a PD by name,
      /// it will NOT check the existence of that PD.
      /// </summary>
      /// <param name="source">The source.</param>
      /// <returns>true, if could bind, otherwise false</returns>
      public bool CouldBindTo(VProperty source)
      {
         try
         {
            // Any exception counts as cannot bind, and a check binding that comes back is disposed
            // again at once.
            VPropertyBinding B = this.BindTo(source, true, false);
            if (B != null)
            {
               B.Dispose();
               return true;
            }
         }
         catch { }

         return false;
      }

      /// <summary>
      /// Checks if the binding would work and use a direct direction.
      /// This method is more forgiving when checking the validity of bindings
      /// to interface members. If a VResource is encountered which references a PD by name,
      /// it will NOT check the existence of that PD.
      /// </summary>
      /// <param name="source">The source.</param>
      /// <returns>true, if could bind, otherwise false</returns>
      public bool CouldDirectlyBindTo(VProperty source)
      {
         try
         {
            var B = this.BindTo(source, true, false);
            var bindM = B.BindMethod;
            if (B != null)
            {
               B.Dispose();
               return bindM == VPropertyBindMethod.Direct;
            }
         }
         catch { }

         return false;
      }

      /// <summary>
      /// A source that returns true may feed only one binding; BindTo rejects a second one.
      /// </summary>
      public virtual bool IsSingleTarget
      {
         get { return false; }
      }

      /// <summary>
      /// Throws VBindException when the binding is rejected.
      /// </summary>
      public VPropertyBinding BindTo(VProperty source)
      {
         return BindTo(source, false, true);
      }

      /// <summary>
      /// Binds against the source's real property while keeping its proxy as the visible source.
      /// Rejected are a source on the same owner and a single-target source that already feeds a
      /// binding; with throwOnError false these return null instead.
      /// </summary>
      protected VPropertyBinding BindTo(VProperty source, bool checkOnly, bool throwOnError = true)
      {
         // if the source is proxy, set the src proxy, and get real prop
         var sourceP = source.IsProxy;
         VProperty sourceProxy = null;
         if (sourceP)
         {
            sourceProxy = source;
            source = source.RealProp;
         }

         VPropertyBinding bind = null;
         try
         {
            if (Owner == source.Owner)
            {
               if (throwOnError)
                  throw new VBindException("Can't bind within same component");
               else
                  return null;
            }

            // Check source for singles
            if (source.IsSingleTarget && source.Owner != null && source.Owner.Targets != null)
            {
               foreach (var B in source.Owner.Targets)
               {
                  var pb = B as VPropertyBinding;
                  if (pb != null && pb.SourceP == source)
                  {
                     if (throwOnError)
                        throw new VBindException(string.Format("Property {0} cannot supply multiple targets", source));
                     else
                        return null;
                  }
               }
            }

            // Before a real bind, the first Connected input slot found up this property's exposing
            // chain is disconnected with a warning.
            if (!checkOnly)
            {
               // search exposesOneLevelBelow sources in this to disconnect first
               for (VProperty cur = exposing; cur != null; cur = cur.exposing)
               {
                  if (cur.InterfaceMemberStatus == VInterfaceMemberStatus.Connected && cur.InterfaceMemberType == VInterfaceMemberType.PropertyInput)
                  {
                     VLog.Warning(SR.K_Interfacing_Module, String.Format(SR.E20023, cur), VPopup.DesignOnly);
                     cur.Disconnect();
                     break;
                  }
               }
            }

            bind = CreateBinding(source, checkOnly);

            if (checkOnly)
            {
               return bind;
            }

            // With a proxy source the binding records the proxy's owner and is also listed among
            // that owner's targets.
            if (sourceP)
            {
               bind.sourceProxyC = sourceProxy.Owner;
               sourceProxy.Owner.Targets.InternalAdd(bind, false);
            }

            bind.InvalidateTarget();

            return bind;
         }
         catch (VBindException be)
         {
            // Only VBindException is caught; a binding already created is disposed before the
            // exception is rethrown.
            if (bind != null)
               bind.Dispose();
            throw be;
         }
      }

      public void Unbind()
      {
         if (binding != null)
            binding.Dispose();
      }

      /// <summary>
      /// Inserts a missing proxy level. Only when the exposing proxy sits on the grandparent, a new
      /// proxy is created on the parent, placed between this property and the old proxy, and the
      /// old proxy's base moves to it.
      /// </summary>
      public void CorrectExposingHop()
      {
         var IF = Owner.Parent; /* This method is used by plain containers! Therefore Mapping of Interface is unneccasary */
         if (exposing == null || IF == null ||
             exposing.Owner == IF || exposing.Owner != IF.Parent)
            return;

         var p = CreateProxy(IF, this);
         p.Favored = exposing.Favored;
         var ret = exposing;
         exposing = p;
         p.exposing = ret;

         var VD = new VExposurePropertyDescriptor(p);
         p.SetVPD(VD);

         IF.Properties.Add(VD);

         ret.BaseProperty = p;
         ((VExposurePropertyDescriptor)ret.vpd).Connect();
      }
      /// <summary>
      /// Exposes level after level up to toLevel, naming each new proxy after its owner, and
      /// refreshes editors for each level.
      /// </summary>
      public IInterfaceMember ExposeAdvanced(IVContainer toLevel)
      {
         var ret = ExposeAdvancedInternal(toLevel);
         VProperty.RefreshAfterExposed(this);
         return ret;
      }
      private IInterfaceMember ExposeAdvancedInternal(IVContainer toLevel)
      {
         // An already exposed member returns its proxy unchanged and is not taken further up.
         if (IsExposed)
            return exposing;

         Expose(null);
         if (exposing != null)
         {
            var exposingInfo = (VExposurePropertyDescriptor)exposing.PropertyDescriptor;
            var parentName = this.Owner.Name;
            if (exposingInfo != null && !string.IsNullOrWhiteSpace(parentName))
            {
               var attributes = exposingInfo.ExposeAttributes;
               // With owner "Lamp", member "Color" and no localizer the proxy is named "LampColor"
               // in category "Lamp".
               attributes.Name = $"{parentName}{(VComponent.LocalizeMembers?.Invoke(exposingInfo.Name) ?? exposingInfo.Name)}";
               attributes.Category = parentName;
               attributes.Use_Name = true;
               attributes.Use_Category = true;
               exposingInfo.ExposeAttributes = attributes;
            }

            // Each level exposes first and recurses only while its owner's parent is not toLevel,
            // so the last proxy is owned by toLevel: a member of C inside P1 inside P2 with
            // toLevel P2 gets proxies on P1 and P2.
            if (exposing != null && toLevel != null && Owner.Parent != null && Owner.Parent != toLevel)
               exposing.ExposeAdvanced(toLevel);
         }

         return exposing;
      }

      /// <summary>
      /// Exposes with default attributes, or reuses an existing proxy, and, if that proxy is not an
      /// interface member, replaces its attributes with ones using only the given name and
      /// category. Returns null when no proxy exists or it is an interface member.
      /// </summary>
      [Localizable(false)]
      public VExposurePropertyDescriptor Expose(string name, string category)
      {
         Expose(null);
         if (exposing != null && exposing.InterfaceMemberStatus == VInterfaceMemberStatus.No)
         {
            if (name != null || category != null)
            {
               var eattr = new ExposeAttributes();

               if (name != null)
               {
                  eattr.Use_Name = true;
                  eattr.Name = name;
               }

               if (category != null)
               {
                  eattr.Use_Category = true;
                  eattr.Category = category;
               }

               ((VExposurePropertyDescriptor)exposing.PropertyDescriptor).ExposeAttributes = eattr;
            }
            return (VExposurePropertyDescriptor)exposing.PropertyDescriptor;
         }
         return null;
      }

      /// <summary>
      /// Does nothing when already exposed or when the descriptor is missing or not bindable. With
      /// useInterface the given member is connected to this one; otherwise a proxy is created on
      /// the parent, or, for a main animation without parent, on the module's main container. A new
      /// proxy in an interface container becomes an interface member at once.
      /// </summary>
      public IInterfaceMember Expose(IInterfaceMember useInterface = null)
      {
         if (exposing == null)
         {
            var pd = PropertyDescriptor;
            if (pd != null && pd.Bindable.Support != VBindableSupport.None)
            {
               if (useInterface != null)
               {
                  if ((!(useInterface is VProperty)))
                     throw new InvalidOperationException("invalid interface");

                  // A port property is connected but not stored as the exposing proxy.
                  if (!(((VProperty)useInterface).PropertyDescriptor is VPortInterfacePropertyDescriptor))
                     exposing = (VProperty)useInterface;

                  ((VProperty)useInterface).Connect(this, false, true);
                  // Unexpose removes this subscription again.
                  component.Disposing += this.component_Disposing;
               }
               else if (Owner.Parent != null)
               {
                  var p = CreateProxy(Owner.Parent, this);
                  p.Favored = true;
                  exposing = p;

                  var VD = new VExposurePropertyDescriptor(p);
                  exposing.SetVPD(VD);

                  Owner.Parent.Properties.Add(VD);
                  component.Disposing += this.component_Disposing;

                  if (Owner.Parent.IsInterfaceContainer)
                  {
                     exposing.MakeInterface();
                  }
               }
               else if (Owner is Animation.Animation)
               {
                  // a interface module
                  var animation = (Animation.Animation)Owner;
                  if (animation.IsMainAnimation)
                  {
                     var module = animation.Site as VModule;
                     if (module != null)
                     {
                        var mc = module.MainContainer;

                        var p = CreateProxy(mc, this);
                        exposing = p;

                        var VD = new VExposurePropertyDescriptor(p);
                        exposing.SetVPD(VD);

                        mc.Properties.Add(VD);
                        component.Disposing += this.component_Disposing;

                        if (mc.IsInterfaceContainer)
                        {
                           exposing.MakeInterface();
                        }
                     }
                  }
               }
               // Runs even when no proxy could be created.
               RefreshAfterExposed(this);
            }
         }
         return exposing;
      }

      /// <summary>
      /// With leaveInterface an interface proxy is kept: a Connected one is disconnected and
      /// removed only if it was linked to a port property, a Disconnected one stays. Otherwise the
      /// proxy's descriptor leaves its owner's list and the proxy is disposed.
      /// </summary>
      public void Unexpose(bool leaveInterface)
      {
         if (exposing != null)
         {
            component.Disposing -= this.component_Disposing;

            if (leaveInterface && exposing.InterfaceMemberStatus != VInterfaceMemberStatus.No)
            {
               if (exposing.InterfaceMemberStatus == VInterfaceMemberStatus.Connected)
               { // Disconnect
                  // Read before Disconnect, which clears connectedPortProxy.
                  bool isPortDisconnected = exposing.connectedPortProxy != null;
                  exposing.Disconnect(true);

                  if (isPortDisconnected)
                  { // remove remaining disconnected property.
                     if (Owner.Parent != null)
                     {
                        VComponent.SaveRemoveProperty(Owner.Parent.Properties, exposing.vpd);
                     }
                     else if (Owner is Animation.Animation && ((Animation.Animation)Owner).IsMainAnimation)
                     {
                        VComponent.SaveRemoveProperty(((VModule)Owner.Site).MainContainer.Properties, exposing.vpd);
                     }

                     exposing.Dispose();
                  }
               }
            }
            else
            {
               // remove property
               if (Owner.Parent != null)
               {
                  VComponent.SaveRemoveProperty(Owner.Parent.Properties, exposing.vpd);
               }
               else if (Owner is Animation.Animation && ((Animation.Animation)Owner).IsMainAnimation)
               {
                  VComponent.SaveRemoveProperty(((VModule)Owner.Site).MainContainer.Properties, exposing.vpd);
               }
               exposing.Dispose();
            }
            exposing = null;

            RefreshAfterExposed(this);
         }
      }

      #region IVSerializable Members

      void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
      {
         Serialize(serializer, context);
      }

      void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
      {
         Deserialize(deserializer, context);
      }

      /// <summary>
      /// Event subscriptions are not part of the stream, so an exposed member subscribes to its
      /// owner's Disposing again.
      /// </summary>
      void IDeserializationCallback.OnDeserialization(object sender)
      {
         OnDeserialization(sender);
         if (exposing != null)
            component.Disposing += this.component_Disposing;
      }

      /// <summary>
      /// Decides what a save or copy keeps. Without a SelectionContext both links are written as
      /// they are. An owner directly in the selection's container or content provider loses its
      /// exposing link, and content-only copies keep its attributes instead. Bindings crossing the
      /// content boundary, bindings into the copied component, bindings not deeper than the
      /// container and bindings from project data are dropped.
      /// </summary>
      private void GetSaveBindingAndExposing(StreamingContext context, out VProperty saveExposing, out VPropertyBinding saveBinding, out bool saveExposeAttr)
      {
         var sctx = context.Context as SelectionContext;

         saveExposing = exposing;
         saveBinding = binding;
         saveExposeAttr = false;

         if (sctx != null)
         {
            if (Owner.Parent == sctx.Selection.Container
             || Owner.Parent == sctx.ContentProvider)
            {
               saveExposing = null;

               if (exposing != null && sctx.ContentOnly)
               {
                  saveExposeAttr = true;
               }
            }
         }

         if (sctx != null && saveBinding != null)
         {
            // Content-only copies drop a binding with exactly one end inside the content provider.
            if (sctx.ContentOnly)
            {
               // If only one of the sides is inside, then remove the binding
               if (IsUnderneath(saveBinding.SourceC, sctx.ContentProvider) != IsUnderneath(saveBinding.TargetC, sctx.ContentProvider))
               {
                  // remove
                  saveBinding = null;
               }
               // Content-only copies return here, so the project-data check at the end does not
               // apply to them.
               return;
            }
            else
            {
               // can containe either a container context or module context
               var cont = sctx.Selection.Container;
               var s_sourceC = saveBinding.SourceProxyC.Parent == cont;
               var s_targetC = saveBinding.TargetProxyC.Parent == cont;
               var s_selected = sctx.Selection.IsSelected(saveBinding);

               // A direct selection keeps a binding whose source or target proxy owner sits
               // directly in the container; any other selection drops it.
               if ((s_sourceC || s_targetC) && s_selected != SelectionMode.Direct)
               {
                  // binding is 'INTO' the resulting component, so don't copy
                  saveBinding = null;
               }

               if (cont != null && saveBinding != null && !s_sourceC && !s_targetC)
               {
                  // With the container at level 2, a binding whose source or target proxy owner is
                  // at level 2 or less is dropped; ends at level 3 or deeper keep it.
                  int realLevel = cont.Level;
                  int sourceLevel = saveBinding.SourceProxyC.Level;
                  int targetLevel = saveBinding.TargetProxyC.Level;

                  if (sourceLevel <= realLevel)
                     saveBinding = null;

                  if (targetLevel <= realLevel)
                     saveBinding = null;
               }
            }
         }

         if (saveBinding != null && saveBinding.SourceIsProjectData)
            saveBinding = null;
      }
      protected virtual bool Serialize(ISerializer serializer, StreamingContext context)
      {
         // Deserialize passes the same number to ReadVersion and branches on the version it reads.
         const byte CURRENT_VERSION = 6;

         serializer.WriteVersion(CURRENT_VERSION);

         serializer.Write(component);

         VProperty saveExposing;
         VPropertyBinding saveBinding;
         bool saveExposeAttr;

         GetSaveBindingAndExposing(context, out saveExposing, out saveBinding, out saveExposeAttr);

         serializer.Write(saveBinding);

         serializer.Write(saveExposing);
         if (saveExposing != null)
         {
            var vpd = (VExposurePropertyDescriptor)saveExposing.PropertyDescriptor;
            // Attributes are written only when their Use flag is set; otherwise a null fills their
            // place so the read order stays fixed.
            serializer.Write(vpd.ExposeAttributes.Use ? vpd.ExposeAttributes : (ExposeAttributes?)null);
         }
         else if (saveExposeAttr)
         {
            // Content-only copy without exposing link: the live proxy's attributes are stored, and
            // ReconnectAfterDeserialization later matches by their name.
            var vpd = (VExposurePropertyDescriptor)exposing.PropertyDescriptor;
            serializer.Write(vpd.ExposeAttributes);
         }
         else
         {
            serializer.WriteNull();
         }

         serializer.Write((int)bGroup);
         // The external's name ("" for the property's own name); null while it is not external.
         serializer.Write((object)VExternal.Save(external));

         // Type and subtype follow only for interface members, mirroring the branch in
         // Deserialize.
         serializer.Write((int)status);

         if (status != VInterfaceMemberStatus.No)
         {
            serializer.Write((int)memberType);
            serializer.WriteType(memberSubType);
         }


         serializer.Write((short)(flags & Flags.SERIALIZE_MASK));

         // True when a binding was written.
         return saveBinding != null;
      }

      protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
      {
         // The read order must mirror Serialize: component, binding, exposing, expose attributes,
         // bGroup, the external's name, status, then memberType and memberSubType only when status is
         // not No, then flags. Streams before version 6 carry Favored after the attributes and
         // Hidden after the subtype instead of a flags word.
         var version = deserializer.ReadVersion(6);

         // The stream must hold a VComponent here.
         component = (VComponent)deserializer.ReadObject();
         binding = DeserializeBinding(deserializer, context);
         exposing = DeserializeExposing(deserializer, context);

         deserExAttr = (ExposeAttributes?)deserializer.ReadObject();

         if (version < 6)
            Favored = deserializer.ReadBoolean();

         bGroup = (BGroup)deserializer.ReadInt32();
         // The external's name; older streams hold null (or a node reference) here.
         external = VExternal.Load(deserializer.ReadObject() as string, () => new VExternalProperty(this));

         // Written as int and narrowed through byte on reading.
         status = (VInterfaceMemberStatus)(byte)deserializer.ReadInt32();

         if (status != VInterfaceMemberStatus.No)
         {
            memberType = (VInterfaceMemberType)(byte)deserializer.ReadInt32();
            memberSubType = deserializer.ReadType();
         }
         else
         {
            memberType = VInterfaceMemberType.None;
            memberSubType = null;
         }

         if (version < 6)
            Hidden = deserializer.ReadBoolean();

         if (version >= 6)
            flags = (Flags)deserializer.ReadInt16();
      }


      /// <summary>
      /// Virtual hook; the default reads the next object as the binding.
      /// </summary>
      protected virtual VPropertyBinding DeserializeBinding(IDeserializer deserializer, StreamingContext context)
      {
         return (VPropertyBinding)deserializer.ReadObject();
      }

      /// <summary>
      /// Virtual hook; the default reads the next object as the exposing proxy.
      /// </summary>
      protected virtual VProperty DeserializeExposing(IDeserializer deserializer, StreamingContext context)
      {
         return (VProperty)deserializer.ReadObject();
      }


      /// <summary>
      /// Restores what the stream leaves out: the binding's Disposed handler, the group for
      /// animation data, and the exposing proxy's descriptor, added to the parent's properties or,
      /// for a main animation, to the proxy owner's. A failure leaves _ExposingDeserOk false for a
      /// later retry. An interface member without a readable subtype is reset to No.
      /// </summary>
      protected virtual void OnDeserialization(object sender)
      {
         if (binding != null)
            binding.Disposed += this.binding_Disposed;

         AdjustBGroup();

         if (exposing != null)
         {
            try
            {
               // The real property below must already have a descriptor; otherwise
               // OnFinalDeserialization tries again.
               if (exposing.RealProp.PropertyDescriptor != null)
               {
                  var vpd = new VExposurePropertyDescriptor(exposing);
                  if (deserExAttr != null)
                     vpd.ExposeAttributes = deserExAttr.Value;
                  exposing.SetVPD(vpd);

                  if (component.Parent == null && component is Animation.Animation
                      && ((Animation.Animation)component).IsMainAnimation)
                  {
                     vpd.Proxy.Owner.Properties.Add(vpd);
                  }
                  else
                  {
                     component.Parent.Properties.Add(vpd);
                  }
                  _ExposingDeserOk = true; // only when ok, otherwise try again later
               }
            }
            catch { }
         }

         if (status != VInterfaceMemberStatus.No)
            if (memberSubType == null)
               status = VInterfaceMemberStatus.No;
      }
      void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
      {
         OnFinalDeserialization(sender, context);
      }

      /// <summary>
      /// Second attempt: the real property's owner is asked once to refresh its properties, and the
      /// method returns quietly if that still yields no descriptor.
      /// </summary>
      protected virtual void OnFinalDeserialization(object sender, StreamingContext context)
      {
         try
         {
            if (exposing != null && !_ExposingDeserOk)
            {
               // try setting proper values now.
               while (exposing.RealProp.PropertyDescriptor == null)
               {
                  // find out why the exposing is not (yet) deserialized.
                  (exposing.RealProp.Owner as VComponent)?.__RefreshProperties();
                  if (exposing.RealProp.PropertyDescriptor == null)
                  {
                     return;
                  }
               }
               {
                  var vpd = new VExposurePropertyDescriptor(exposing);
                  if (deserExAttr != null)
                     vpd.ExposeAttributes = deserExAttr.Value;
                  exposing.SetVPD(vpd);

                  if (component.Parent == null && component is Animation.Animation
                      && ((Animation.Animation)component).IsMainAnimation)
                  {
                     vpd.Proxy.Owner.Properties.Add(vpd);
                  }
                  else
                  {
                     component.Parent.Properties.Add(vpd);
                  }
                  _ExposingDeserOk = true;
               }
            }
         }
         catch { }
      }

      /// <summary>
      /// For a member saved without exposing link but with attributes, first tries to connect to an
      /// interface member in the parent that matches the saved name; if none accepts and the parent
      /// is an interface container, it exposes again and applies the saved attributes. The saved
      /// attributes are dropped in every case.
      /// </summary>
      internal void ReconnectAfterDeserialization()
      {
         if (exposing == null)
         {
            if (deserExAttr != null)
            {
               string searchName = deserExAttr.Value.Name;
               if (searchName != null)
               {
                  var doneIt = false;

                  if (vpd == null)
                  {
                     // Read for its effects only, as in PropertyDescriptor, before matching needs
                     // the descriptor.
                     var pdummy = Owner.Properties;
                  }
                  var match = InterfaceMatch.FindPossibleMatch(component.Parent, this, searchName);

                  if (match != null && match.Length > 0)
                  {
                     // Full name match
                     if (match[0].AtMember is IInterfaceMember)
                     {
                        try
                        {
                           doneIt = ((IInterfaceMember)match[0].AtMember).Connect(this, false);
                        }
                        catch (Exception ex)
                        {
                           VLog.Error(Owner, String.Format(SR.E20024, searchName), ex, VPopup.Never);
                        }
                     }
                  }

                  if (!doneIt && Owner.Parent.IsInterfaceContainer)
                  {
                     // Exposed name match
                     var exp = Expose(null) as VProperty;

                     ((IExposeAttributes)exp.PropertyDescriptor).ExposeAttributes = deserExAttr.Value;
                  }
               }
            }
         }
         deserExAttr = null;
      }

      // ISerializeEx
      uint IVSerializableEx.SerialisationID
      {
         get { return serialisationID; }
         set { serialisationID = value; }
      }
      #endregion

      #region IDisposable Members

      /// <summary>
      /// Dispose(false) does nothing, so finalization performs no cleanup.
      /// </summary>
      ~VProperty()
      {
         Dispose(false);
      }

      public void Dispose()
      {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Runs once, guarded by _isDisposed. It unexposes while keeping interface slots, tells the
      /// owner's sources about this property and its targets about the property at the bottom of
      /// the chain unless the owner is disposed, releases the value through the subclass hook, and
      /// raises Disposed with null arguments.
      /// </summary>
      private void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (!GetFlag(Flags._isDisposed))
            {
               SetFlag(Flags._isDisposed, true);

               Unexpose(true);

               if (!this.Owner.IsDisposed)
               {
                  Owner.Sources.PropertyDisposed(this);

                  var sp = this;
                  while (sp.IsProxy)
                     sp = sp.BaseProperty;
                  Owner.Targets.PropertyDisposed(sp);
               }

               UnreferenceValueDueDispose();


               Disposed?.Invoke(this, null);
            }
         }

      }

      public bool IsDisposed
      {
         get { return GetFlag(Flags._isDisposed); }
      }

      public event EventHandler Disposed;

      #endregion

      #region ToString

      [Localizable(false)]
      public override string ToString()
      {
         // A proxy named Color on owner Lamp whose base is Color on Bulb prints "Color@Lamp(Proxy
         // of Color@Bulb)"; a missing descriptor or owner shows ???.
         if (IsProxy)
            return string.Format("{0}@{1}(Proxy of {2})", (vpd != null)
                        ? vpd.Name
                        : "???", (Owner != null)
                                    ? Owner.Name
                                    : "???", BaseProperty);
         else
            return string.Format("{0}@{1}", (vpd != null)
                        ? vpd.Name
                        : "???", (Owner != null)
                                    ? Owner.Name
                                    : "???");
      }
      #endregion

      /// <summary>
      /// Called from Dispose after the owner's collections were told; the default does nothing.
      /// </summary>
      protected virtual void UnreferenceValueDueDispose()
      { }
   }
}
