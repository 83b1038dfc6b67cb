using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>What a member is used for when an animation or data channel drives it.</summary>
	public enum MemberUsage
	{
		None,
		Animation,
		AnimationData,
		SceneData,
		ProjectData,
	}

	/// <summary>
	/// Common part of events and methods: the owner component, the group it invalidates, the
	/// names shown in the designer.
	/// </summary>
	public abstract class VEventMethodBase : IMember, IMonitorMember, IVSerializable, IDeserializationCallback, IDisposableEx
	{
		protected BGroup bGroup;
		protected IVComponent owner;
		private bool favored, hidden, isDisposed;

		protected VEventMethodBase() { }

		protected VEventMethodBase(BGroup bGroup, IVComponent owner, bool favored)
		{
			this.bGroup = bGroup;
			this.owner = owner;
			this.favored = favored;
		}

		public IVComponent Owner { get { return owner; } }
		public BGroup BGroup { get { return bGroup; } }

		public void SetBGroup(BGroup bGroup) { this.bGroup = bGroup; }

		/// <summary>The texts shown: an exposure's own, else its inner member's; the other members override them.</summary>
		public virtual string Name { get { return ownName ?? inner?.Name; } set { ownName = value; } }
		public virtual string Category { get { return ownCategory ?? inner?.Category; } set { ownCategory = value; } }
		public virtual string Description { get { return ownDescription ?? inner?.Description; } set { ownDescription = value; } }
		public virtual string TabName { get { return ownTabName ?? inner?.TabName ?? "*"; } }
		public virtual void SetTabName(string value) { if (IsExposure) ownTabName = value; }
		public virtual Image Image { get { return null; } set { } }

		public bool Favored { get { return favored; } set { favored = value; } }
		public bool Hidden { get { return hidden; } set { hidden = value; } }

		public MemberUsage AnimationChannel { get; set; }

		/// <summary>Renders left that the member shows as active (member monitor).</summary>
		public int MonitorTag { get; set; }
		/// <summary>The data of the member's last call or firing (member monitor).</summary>
		public object MonitorData { get; set; }
		/// <summary>The member's place in the order of the last triggers; -1 for none.</summary>
		public int ChangeOrder { get; set; } = -1;
		public VInterfaceMemberStatus InterfaceMemberStatus { get; set; }

		#region IMember

		/// <summary>The exposure of this member on its owner's container, if exposed.</summary>
		protected IInterfaceMember exposing;

		/// <summary>The binding this member takes part in (the first one), if any.</summary>
		public VBinding Binding { get { return FindBinding(); } }

		protected abstract VBinding FindBinding();

		/// <summary>Creates the exposure of this member on <paramref name="container"/>.</summary>
		protected abstract IInterfaceMember CreateExposure(IVComponent container);

		public bool IsBound { get { return FindBinding() != null; } }
		public bool HasEffectlessValue { get { return false; } }
		public bool IsExposed { get { return exposing != null; } }
		public bool IsExposedInterface { get { return exposing != null && exposing.InterfaceMemberStatus == VInterfaceMemberStatus.Connected; } }
		public IInterfaceMember FillingInterface { get { return IsExposedInterface ? exposing : null; } }
		public IInterfaceMember Exposing { get { return exposing; } }

		public VInterfaceMemberType GetPotentialInterfaceMemberType(IVContainer forContainer)
		{
			return this is VEvent ? VInterfaceMemberType.Event : VInterfaceMemberType.Method;
		}

		public Type PotentialInterfaceMemberSubType { get { return null; } }

		/// <summary>
		/// Exposes the member on its owner's container (or fills <paramref name="useInterface"/>);
		/// returns the exposure.
		/// </summary>
		public IInterfaceMember Expose(IInterfaceMember useInterface)
		{
			if (useInterface != null)
			{
				useInterface.Connect(this, false);
				return useInterface;
			}
			if (exposing != null) return exposing;
			var container = owner?.Parent;
			if (container == null) return null;
			exposing = CreateExposure(container);
			container.Site?.Modified(container);
			return exposing;
		}

		/// <summary>Exposes the member level by level up to <paramref name="toLevel"/>.</summary>
		public IInterfaceMember ExposeAdvanced(IVContainer toLevel)
		{
			IMember cur = this;
			IInterfaceMember last = null;
			while (cur != null && cur.Owner != toLevel && cur.Owner?.Parent != null)
			{
				last = cur.Expose(null);
				cur = last;
			}
			return last;
		}

		/// <summary>Removes the exposure (and the exposures of the exposure, upwards).</summary>
		public void Unexpose(bool leaveInterface)
		{
			var e = exposing;
			if (e == null) return;
			exposing = null;
			if (leaveInterface && e.InterfaceMemberStatus == VInterfaceMemberStatus.Connected)
			{
				e.Disconnect();
				return;
			}
			e.Unexpose(leaveInterface);
			e.Dispose();
		}

		internal void ClearExposing(IInterfaceMember e)
		{
			if (exposing == e) exposing = null;
		}

		#region The exposure's side: what VExposedEvent and VExposedMethod share (their IInterfaceMember and IMethodEventAttributes members)

		/// <summary>Whether the member is an exposure: it stands for an inner member, and its data holds that member and its own texts.</summary>
		protected virtual bool IsExposure { get { return false; } }
		/// <summary>The inner member that an exposure stands for; null for a member that is no exposure.</summary>
		protected VEventMethodBase inner;
		/// <summary>An exposure's own texts; null where it shows the inner member's.</summary>
		private string ownName, ownCategory, ownDescription, ownTabName;

		public string _Name { get { return ownName; } }
		public string _Category { get { return ownCategory; } }
		public string _Description { get { return ownDescription; } }
		public string _TabName { get { return ownTabName; } }

		public Type InterfaceMemberSubType { get { return null; } }
		public bool IsFixedInterface { get { return false; } }
		public IMember ConnectedTo { get { return inner; } }

		/// <summary>Makes the exposure an interface member of its (interface) container.</summary>
		public bool MakeInterface()
		{
			if (InterfaceMemberStatus != VInterfaceMemberStatus.No) return false;
			var c = owner as IVContainer;
			if (c == null || !c.IsInterfaceContainer) return false;
			InterfaceMemberStatus = VInterfaceMemberStatus.Connected;
			return true;
		}

		public void UnmakeInterface()
		{
			InterfaceMemberStatus = VInterfaceMemberStatus.No;
		}

		/// <summary>Connects the exposure to an inner member of its own kind (an event's to an event, a method's to a method).</summary>
		public bool Connect(IMember member, bool justTest)
		{
			var m = member as VEventMethodBase;
			if (m == null || (m is VEvent) != (this is VEvent) || InterfaceMemberStatus == VInterfaceMemberStatus.Connected) return false;
			if (justTest) return true;
			inner = m;
			InterfaceMemberStatus = VInterfaceMemberStatus.Connected;
			return true;
		}

		public void Disconnect()
		{
			if (InterfaceMemberStatus != VInterfaceMemberStatus.Connected) return;
			InterfaceMemberStatus = VInterfaceMemberStatus.Disconnected;
		}

		#endregion

		#region Externals

		private VExternal external;

		/// <summary>The external that makes this member reachable from outside the scene; null while it is none.</summary>
		public VExternal External { get { return external; } }
		public bool IsExternal { get { return external != null; } }

		protected abstract VExternal CreateExternal();

		public void MakeExtern()
		{
			if (external != null) return;
			external = CreateExternal();
			owner?.Site?.Modified(owner);
		}

		public void UnmakeExtern()
		{
			if (external == null) return;
			external = null;
			owner?.Site?.Modified(owner);
		}

		/// <summary>No hint of its own: the member's description is shown.</summary>
		public string GetDynamicHintTag(out string customDescription)
		{
			customDescription = Description;
			return null;
		}

		#endregion

		public virtual IMember BaseMember { get { return inner; } }
		public virtual IMember RealMember { get { return inner?.inner != null ? inner.RealMember : inner; } }
		/// <summary>IMember asks for it; nothing calls it, and an event or method has no exposing hop of a property to correct.</summary>
		void IMember.CorrectExposingHop() { }
		public bool IsWatched { get; set; }
		public virtual MemberExtractionType CanExtract { get { return MemberExtractionType.None; } }
		public virtual MemberExtraction Extraction { get { return null; } }

		#endregion

		public override string ToString()
		{
			return (owner != null ? owner.Name + "." : "") + Name;
		}

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context) { Serialize(serializer, context); }
		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context) { Deserialize(deserializer, context); }
		void IDeserializationCallback.OnDeserialization(object sender) { OnDeserialization(sender); }

		protected virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion(2);
			serializer.Write(owner);
			serializer.Write((int)bGroup);
			serializer.Write(favored);
			serializer.Write(hidden);
			serializer.Write(exposing);
			serializer.Write((int)InterfaceMemberStatus);
			serializer.Write(VExternal.Save(external));
			if (!IsExposure) return;
			// An exposure's part: the inner member and the exposure's own texts.
			serializer.WriteVersion(1);
			serializer.Write(inner);
			serializer.Write(ownName);
			serializer.Write(ownCategory);
			serializer.Write(ownDescription);
			serializer.Write(ownTabName);
		}

		protected virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			var version = deserializer.ReadVersion(2);
			owner = (IVComponent)deserializer.ReadObject();
			bGroup = (BGroup)deserializer.ReadInt32();
			favored = deserializer.ReadBoolean();
			hidden = deserializer.ReadBoolean();
			exposing = (IInterfaceMember)deserializer.ReadObject();
			InterfaceMemberStatus = (VInterfaceMemberStatus)deserializer.ReadInt32();
			if (version >= 2)
				external = VExternal.Load(deserializer.ReadString(), CreateExternal);
			if (!IsExposure) return;
			deserializer.ReadVersion(1);
			inner = (VEventMethodBase)deserializer.ReadObject();
			ownName = deserializer.ReadString();
			ownCategory = deserializer.ReadString();
			ownDescription = deserializer.ReadString();
			ownTabName = deserializer.ReadString();
		}

		protected virtual void OnDeserialization(object sender) { }

		public bool IsDisposed { get { return isDisposed; } }
		public event EventHandler Disposed;

		public void Dispose()
		{
			if (isDisposed) return;
			isDisposed = true;
			inner?.ClearExposing(this as IInterfaceMember);
			OnDispose();
			Disposed?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnDispose() { }

		/// <summary>A copy of <paramref name="bindings"/>, safe against changes while it is walked.</summary>
		protected static VBinding[] Snapshot(VBindingCollection bindings)
		{
			var a = new VBinding[bindings.Count];
			bindings.CopyTo(a, 0);
			return a;
		}
	}

	/// <summary>
	/// An output event of a component. Firing it calls the methods bound to it (through
	/// <see cref="VEventBinding"/>s in the owner's Targets).
	/// </summary>
	public abstract class VEvent : VEventMethodBase
	{
		protected VEvent() { }

		protected VEvent(BGroup bGroup, IVComponent owner) : base(bGroup, owner, false)
		{
			(owner as VComponent)?.AddEvent(this);
		}

		/// <summary>
		/// Fires the event: through the render item of the owner's site when it queues events,
		/// at once otherwise.
		/// </summary>
		public void EnqueueFire(EventArgs e)
		{
			EnqueueFire(e, 0);
		}

		public void EnqueueFire(EventArgs e, int delay)
		{
			if (this is VDynamicEvent)
				(owner as VComponent)?.EnqueuedUnnamedEvent(this, e, delay);
			var ri = owner?.Site as IRenderItem;
			if (ri != null)
				ri.EnqueueFire(this, e, delay);
			else
				Fire(owner, e);
		}

		/// <summary>Calls every method bound to this event now.</summary>
		public void Fire(object sender, EventArgs e)
		{
			Fire(sender, e, owner?.Site as IRenderItem, null);
		}

		/// <summary>Calls every method bound to this event now, in <paramref name="renderItem"/>, with the owner as sender.</summary>
		public void Fire(EventArgs e, IRenderItem renderItem, MethodCalledEventHandler methodCalled)
		{
			Fire(owner, e, renderItem, methodCalled);
		}

		internal virtual void Fire(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler methodCalled)
		{
			var targets = owner?.Targets;
			if (targets == null || IsDisposed) return;
			foreach (VBinding b in Snapshot(targets))
			{
				var eb = b as VEventBinding;
				if (eb != null && eb.Event == this && !eb.IsDisposed)
					eb.Method.Invoke(sender, e, renderItem, methodCalled);
			}
			// The exposure on the container fires with it.
			(exposing as VExposedEvent)?.Fire(sender, e, renderItem, methodCalled);
		}

		protected override VBinding FindBinding()
		{
			var targets = owner?.Targets;
			if (targets == null) return null;
			foreach (VBinding b in targets)
				if (b is VEventBinding && ((VEventBinding)b).Event == this) return b;
			return null;
		}

		protected override IInterfaceMember CreateExposure(IVComponent container)
		{
			return new VExposedEvent(container, this);
		}

		protected override VExternal CreateExternal()
		{
			return new VExternalEvent(this);
		}

		/// <summary>Binds this event to <paramref name="method"/>.</summary>
		public VEventBinding BindTo(VMethod method)
		{
			return new VEventBinding(this, method);
		}

		protected override void OnDispose()
		{
			var targets = owner?.Targets;
			if (targets != null)
				foreach (VBinding b in Snapshot(targets))
					if (b is VEventBinding && ((VEventBinding)b).Event == this) b.Dispose();
			(owner as VComponent)?.RemoveEvent(this);
		}

		protected override void OnDeserialization(object sender)
		{
			(owner as VComponent)?.AddEvent(this);
		}
	}

	/// <summary>
	/// An input method of a component, called when an event bound to it fires.
	/// </summary>
	public abstract class VMethod : VEventMethodBase
	{
		protected VMethod() { }

		protected VMethod(BGroup bGroup, IVComponent owner, bool favored = false) : base(bGroup, owner, favored)
		{
			(owner as VComponent)?.AddMethod(this);
		}

		/// <summary>Binds <paramref name="ev"/> to this method.</summary>
		public VEventBinding BindTo(VEvent ev)
		{
			return ev.BindTo(this);
		}

		/// <summary>Calls the method now.</summary>
		public void Invoke(object sender, EventArgs e)
		{
			Invoke(sender, e, owner?.Site as IRenderItem, null);
		}

		/// <summary>
		/// Calls the method through the render item of the owner's site (after
		/// <paramref name="delay"/>) when it queues calls, at once otherwise.
		/// </summary>
		public void EnqueueCall(object sender, EventArgs e, int delay)
		{
			var ri = owner?.Site as IRenderItem;
			if (ri != null)
				ri.EnqueueCall(this, sender, e, delay);
			else
				Invoke(sender, e);
		}

		/// <summary>Exposes the method on its owner's container under <paramref name="name"/>.</summary>
		public VExposedMethod ExposeAs([Localizable(false)] string name, bool favored)
		{
			var exposed = Expose(null) as VExposedMethod;
			if (exposed != null)
			{
				if (name != null)
					exposed.Name = name;
				exposed.Favored = favored;
			}
			return exposed;
		}

		internal abstract void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled);

		protected override VBinding FindBinding()
		{
			var sources = owner?.Sources;
			if (sources == null) return null;
			foreach (VBinding b in sources)
				if (b is VEventBinding && ((VEventBinding)b).Method == this) return b;
			return null;
		}

		protected override IInterfaceMember CreateExposure(IVComponent container)
		{
			return new VExposedMethod(container, this);
		}

		protected override VExternal CreateExternal()
		{
			return new VExternalMethod(this);
		}

		/// <summary>The bindings that call this method.</summary>
		public VBinding[] Bindings
		{
			get
			{
				var list = new System.Collections.Generic.List<VBinding>();
				var sources = owner?.Sources;
				if (sources != null)
					foreach (VBinding b in sources)
						if (b is VEventBinding && ((VEventBinding)b).Method == this) list.Add(b);
				return list.ToArray();
			}
		}

		/// <summary>Tells <paramref name="MethodCalled"/> and invalidates the method's group.</summary>
		protected void OnMethodCalled(IRenderItem renderItem, EventArgs e, MethodCalledEventHandler MethodCalled)
		{
			MethodCalled?.Invoke(renderItem, this, e);
			if (owner != null && bGroup != BGroup.None)
				owner.Invalidate(bGroup);
		}

		protected override void OnDispose()
		{
			var sources = owner?.Sources;
			if (sources != null)
				foreach (VBinding b in Snapshot(sources))
					if (b is VEventBinding && ((VEventBinding)b).Method == this) b.Dispose();
			(owner as VComponent)?.RemoveMethod(this);
		}

		protected override void OnDeserialization(object sender)
		{
			(owner as VComponent)?.AddMethod(this);
		}
	}

	/// <summary>
	/// A method that calls the owner's own method <c>void M(object sender, EventArgs e)</c>, named
	/// at construction.
	/// </summary>
	public class VStaticMethod : VMethod
	{
		private string name, methodName, category, description, tabName = "*";
		private bool immediate;
		private MethodInfo methodInfo;

		public VStaticMethod() { }

		public VStaticMethod(BGroup bGroup, IVComponent owner, [Localizable(false)] string name, [Localizable(false)] string methodName, bool immediate = false)
			: base(bGroup, owner)
		{
			this.name = name;
			this.methodName = methodName;
			this.immediate = immediate;
			this.category = CategoryAttribute.Default.Category;
			this.description = DescriptionAttribute.Default.Description;
			var mi = MethodInfo;
			if (mi != null)
			{
				var cat = (CategoryAttribute)Attribute.GetCustomAttribute(mi, typeof(CategoryAttribute));
				if (cat != null) category = cat.Category;
				var desc = (DescriptionAttribute)Attribute.GetCustomAttribute(mi, typeof(DescriptionAttribute));
				if (desc != null) description = desc.Description;
			}
		}

		/// <summary>
		/// A method whose handler is given (a method of the owner taking sender and event
		/// arguments), in the category given.
		/// </summary>
		public VStaticMethod(BGroup bGroup, IVComponent owner, [Localizable(false)] string name, MethodInfo method, bool immediate, string category)
			: this(bGroup, owner, name, method?.Name, immediate)
		{
			this.methodInfo = method;
			if (category != null)
				this.category = category;
		}

		public override string Name { get { return name; } set { } }
		public override string Category { get { return category; } set { category = value; } }
		public override string Description { get { return description; } set { description = value; } }
		public override string TabName { get { return tabName; } }
		public string MethodName { get { return methodName; } }

		/// <summary>Whether the method runs at the call, not queued to the next validation.</summary>
		public bool Immediate { get { return immediate; } }

		public MethodInfo MethodInfo
		{
			get
			{
				if (methodInfo == null && owner != null && methodName != null)
				{
					for (Type t = owner.GetType(); t != null && methodInfo == null; t = t.BaseType)
						methodInfo = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
							null, new[] { typeof(object), typeof(EventArgs) }, null);
				}
				return methodInfo;
			}
		}

		internal override void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
		{
			OnMethodCalled(renderItem, e, MethodCalled);
			var mi = MethodInfo;
			if (mi == null) throw new MissingMethodException(owner?.GetType().FullName, methodName);
			try
			{
				mi.Invoke(owner, new object[] { sender, e ?? EventArgs.Empty });
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException ?? ex;
			}
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(name);
			serializer.Write(methodName);
			serializer.Write(category);
			serializer.Write(description);
			serializer.Write(tabName);
			serializer.Write(immediate);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
			methodName = deserializer.ReadString();
			category = deserializer.ReadString();
			description = deserializer.ReadString();
			tabName = deserializer.ReadString() ?? "*";
			immediate = deserializer.ReadBoolean();
			methodInfo = null;
		}
	}

	/// <summary>A method whose name and category are set at run time; the owner handles its calls (InvokeUnnamedMethod).</summary>
	public class VDynamicMethod : VMethod
	{
		private string name, category, description, tabName = "*";

		public VDynamicMethod() { }

		public VDynamicMethod(BGroup bGroup, IVComponent owner) : base(bGroup, owner)
		{
		}

		public override string Name { get { return name; } set { name = value; } }
		public override string Category { get { return category; } set { category = value; } }
		public override string Description { get { return description; } set { description = value; } }
		public override string TabName { get { return tabName; } }
		public override void SetTabName(string value) { tabName = value ?? "*"; }

		/// <summary>Any value the owner keeps with the method.</summary>
		public object Tag { get; set; }

		internal override void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
		{
			OnMethodCalled(renderItem, e, MethodCalled);
			(owner as VComponent)?.InvokeUnnamedMethod(this, sender, e ?? EventArgs.Empty);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(name);
			serializer.Write(category);
			serializer.Write(description);
			serializer.Write(tabName);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
			category = deserializer.ReadString();
			description = deserializer.ReadString();
			tabName = deserializer.ReadString() ?? "*";
		}
	}

	/// <summary>An event whose name and category are set at run time.</summary>
	public class VDynamicEvent : VEvent
	{
		private string name, category, description, tabName = "*";

		public VDynamicEvent() { }

		public VDynamicEvent(BGroup bGroup, IVComponent owner) : base(bGroup, owner)
		{
		}

		public override string Name { get { return name; } set { name = value; } }
		public override string Category { get { return category; } set { category = value; } }
		public override string Description { get { return description; } set { description = value; } }
		public override string TabName { get { return tabName; } }
		public override void SetTabName(string value) { tabName = value ?? "*"; }

		public object Tag { get; set; }

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(name);
			serializer.Write(category);
			serializer.Write(description);
			serializer.Write(tabName);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			name = deserializer.ReadString();
			category = deserializer.ReadString();
			description = deserializer.ReadString();
			tabName = deserializer.ReadString() ?? "*";
		}
	}

	/// <summary>
	/// An event of a container that stands for an event of a component inside it (its exposure):
	/// it fires when the inner event fires, and as an interface member it can be connected to a
	/// port of the scene that references the container's module.
	/// </summary>
	public class VExposedEvent : VEvent, IInterfaceMember, IMethodEventAttributes
	{
		public VExposedEvent() { }

		public VExposedEvent(IVComponent container, VEvent baseEvent) : base(baseEvent.BGroup, container)
		{
			inner = baseEvent;
		}

		/// <summary>The inner event this one stands for.</summary>
		public VEvent BaseEvent { get { return (VEvent)inner; } }

		/// <summary>The port event of the referencing scene that this event is connected to.</summary>
		public VPortInterfaceEvent ConnectedPortProxy { get; set; }

		protected override bool IsExposure { get { return true; } }

		internal override void Fire(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler methodCalled)
		{
			base.Fire(sender, e, renderItem, methodCalled);
			ConnectedPortProxy?.InnerEventFired(e, renderItem, null);
		}

		public VInterfaceMemberType InterfaceMemberType { get { return VInterfaceMemberType.Event; } }
	}

	/// <summary>
	/// A method of a container that stands for a method of a component inside it (its exposure):
	/// calling it calls the inner method.
	/// </summary>
	public class VExposedMethod : VMethod, IInterfaceMember, IMethodEventAttributes
	{
		public VExposedMethod() { }

		public VExposedMethod(IVComponent container, VMethod baseMethod) : base(baseMethod.BGroup, container, baseMethod.Favored)
		{
			inner = baseMethod;
		}

		/// <summary>The inner method this one stands for.</summary>
		public VMethod BaseMethod { get { return (VMethod)inner; } }

		/// <summary>The port method of the referencing scene that this method is connected to.</summary>
		public VPortInterfaceMethod ConnectedPortProxy { get; set; }

		/// <summary>
		/// Points the exposure at another inner method: at <paramref name="via"/> (an exposure one
		/// level down) when given, else at <paramref name="real"/>.
		/// </summary>
		public void SetRealMethod(VExposedMethod via, VMethod real)
		{
			inner = via != null ? via : real;
		}

		protected override bool IsExposure { get { return true; } }

		internal override void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
		{
			MethodCalled?.Invoke(renderItem, this, e);
			BaseMethod?.Invoke(sender, e, renderItem, MethodCalled);
		}

		public VInterfaceMemberType InterfaceMemberType { get { return VInterfaceMemberType.Method; } }
	}

	/// <summary>
	/// Binds an event (source) to a method (target): firing the event calls the method.
	/// </summary>
	public class VEventBinding : VBinding
	{
		private VEvent vEvent;
		private VMethod vMethod;

		public VEventBinding(VEvent vEvent, VMethod vMethod) : base(vEvent.Owner, vMethod.Owner)
		{
			if (vEvent.Owner == vMethod.Owner) throw new VBindException("Can't bind within same component");
			this.vEvent = vEvent;
			this.vMethod = vMethod;
			sourceC.Targets.InternalAdd(this);
			targetC.Sources.InternalAdd(this);
		}

		public VEvent Event { get { return vEvent; } }
		public VMethod Method { get { return vMethod; } }

		public override VBindableAttribute SourceB { get { return VBindableAttribute.SourceOnly; } }
		public override BGroup SourceGroup { get { return vEvent.BGroup; } }
		public override BGroup SourceGroupJustified { get { return vEvent.BGroup; } }
		public override IVComponent SourceProxyC { get { return sourceC; } }
		public override MemberUsage SourceAnimationChannel { get { return vEvent.AnimationChannel; } }
		public override IMember SourceMember { get { return vEvent; } }
		public override IMember SourceProxyMember { get { return vEvent; } }
		public override string SourceLabel { get { return vEvent.ToString(); } }
		public override string TargetLabel { get { return vMethod.ToString(); } }

		public override VBindableAttribute TargetB { get { return VBindableAttribute.Default; } }
		public override BGroup TargetGroup { get { return vMethod.BGroup; } }
		public override BGroup TargetGroupJustified { get { return vMethod.BGroup; } }
		public override IVComponent TargetProxyC { get { return targetC; } }
		public override MemberUsage TargetAnimationChannel { get { return vMethod.AnimationChannel; } }
		public override IMember TargetMember { get { return vMethod; } }

		public override void Dispose(bool keepChannel)
		{
			Dispose();
		}

		public override void Dispose()
		{
			if (IsDisposed) return;
			(sourceC as VComponent)?.Targets?.InternalRemove(this);
			(targetC as VComponent)?.Sources?.InternalRemove(this);
			base.Dispose();
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(vEvent);
			serializer.Write(vMethod);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			vEvent = (VEvent)deserializer.ReadObject();
			vMethod = (VMethod)deserializer.ReadObject();
		}

		public override string ToString()
		{
			return string.Format("{0} to {1}", SourceLabel, TargetLabel);
		}
	}
}
