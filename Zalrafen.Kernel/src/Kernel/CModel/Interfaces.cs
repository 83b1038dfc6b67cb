using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Remoting2;
using Zalrafen.Remoting4.SceneModel;

namespace Zalrafen.Kernel.CModel
{
	public interface IMember : IDisposableEx
	{
		/// <summary>
		/// Gets the component that this property descriptor is bound to.
		/// </summary>
		IVComponent Owner { get; }

		[Localizable(false)] string Name { get; }

		/// <summary>
		/// Name value as they appear in property panels.
		/// </summary>
		string TabName { get; }

		bool Favored { get; set; }

		/// <summary>
		/// Gets a value indicating whether shall be avaialble in the UI's menues at all.
		/// </summary>
		bool Hidden { get; set; }

		bool HasEffectlessValue { get; }

		/// <summary>
		/// Returns whether the member is exposed as an interface
		/// </summary>
		bool IsExposed { get; }

		/// <summary>
		/// Returns whether the member is the interface for its one and only target
		/// </summary>
		bool IsExposedInterface { get; }

		bool IsBound { get; }

		/// <summary>Whether the member is reachable from outside the scene (see VExternal).</summary>
		bool IsExternal { get; }

		VBinding Binding { get; }

		IInterfaceMember FillingInterface { get; }

		VInterfaceMemberType GetPotentialInterfaceMemberType(IVContainer forContainer);
		System.Type PotentialInterfaceMemberSubType { get; }

		/// <summary>
		/// Indirectly exposes the property as a new interface or to an existing one
		/// </summary>
		/// <param name="useInterface">
		/// Pass an valid interface
		///	if the property is to be added to an existing interface, otherwise
		///	pass null. If a new interface shall be created, the user can use
		///	InterfaceMemberType to define what VInterfaceMemberType
		///	the new interface will have. Please note that this will only work
		///	if the passed interface points to or is the property.
		///	If the interface only points to a child we create a deep interface,
		///	otherwise we use the indirection type.
		/// </param>
		/// <returns>
		/// The private interface of the property
		/// </returns>
		IInterfaceMember Expose(IInterfaceMember useInterface);

		IInterfaceMember ExposeAdvanced(IVContainer toLevel);

		void Unexpose(bool leaveInterface);

		/// <summary>
		/// Returns a reference to the base instance of this member.
		/// If the member is a direct member of a component, it returns this reference.
		/// If the member is a derived property, this member returns the property this one is derived from.
		/// </summary>
		IMember BaseMember { get; }

		/// <summary>
		/// Returns a reference to the real instance of this member.
		/// The property proxies all MemberDescriptor calls to this instance.
		/// </summary>
		IMember RealMember { get; }

		/// <summary>
		/// This method sets the LastRealOwner pointer for expose operations.
		/// Usually this is done by members when changing their level but after
		/// the operation the exposing interface of the property needs also to be
		/// corrected, so we need this additional method.
		/// </summary>
		void CorrectExposingHop();

		bool IsWatched { get; set; }

		MemberExtractionType CanExtract { get; }

		MemberExtraction Extraction { get; }
	}

	public interface IMemberProvider
	{
		IEnumerable<IMember> Members { get; }
	}

	/// <summary>
	/// An interface member that can be connected to an inner member through Connect and released
	/// through Disconnect.
	/// </summary>
	public interface IInterfaceMember : IMember
	{
		VInterfaceMemberStatus InterfaceMemberStatus { get; }
		VInterfaceMemberType InterfaceMemberType { get; }
		Type InterfaceMemberSubType { get; }

		bool MakeInterface();
		void UnmakeInterface();

		/// <summary>
		/// When justTest is true, the call reports whether the connection is possible.
		/// </summary>
		bool Connect(IMember inner, bool justTest);
		void Disconnect();

		IMember ConnectedTo { get; }

		bool IsFixedInterface { get; }
	}

	public enum BindingType
	{
		Normal,
		GlobalData,
		Animation,
		TemplateData
	}

	public interface IBinding
	{
		BindingType BindingType { get; }
	}

	public interface IArrange : IControllerInterface
	{
		void Unregister(IArrangeComponent ac);
		void Register(IArrangeComponent ac);
		void AdviseAbsNode(AbsTree tree, IArrangeComponent ac, IArrangeAbs abs);
	}

	public interface IArrangeAbs
	{
		int Index { get; }
		void SetShift(float x, float y, float z);
		IArrangeController Controller { get; set; }
		AbsNodeBase[] GetAllItems();
		VLinkable Target { get; }

		bool FireEvent(string eventName);

		float? MaxWidth { get; }
		float? MaxHeight { get; }


		/// <summary>
		/// Inrcmemental value of arrange operations.
		/// </summary>
		int ArrangeCounter { get; }
	}

	public interface IArrangeComponent
	{
		void ReArrange();
	}

	public interface IArrangeController
	{
		ControlDirection Direction { get; }
		ArrangeSorting Sorting { get; }

		float Width { get; }

		/// <summary>
		/// blockInternalValue defaults to -1.
		/// </summary>
		object GetAbs(int index, int blockInternalValue = -1);

		void PutAbs(object abs);

		void DeactivateFromIndex(int index);

		void DeactivateAll();

		void Reduce(float reduce);

		void RenderActive(VRenderer renderer, VDevice device, VRenderContext context);

		void Reset();

		void AdjustShift(float offset);

		void Pause(float duration);

		void Continue();

		int ActiveCount { get; }
	}


	public enum ArrangeSorting
	{
		None,
		Foreward,
		Backward,
	};

	public enum ControlDirection
	{
		Right_Left,
		Left_Right,
		Top_Down,
		Bottom_Up,
		Far_Near,
		Near_Far,
	};


	#region IGlobalComponent interface

	public interface IGlobalComponent
	{
		void Activate(VRenderer renderer, int delay);
		void Deactivate();

		void DeviceReset(VRenderer renderer);
		void DeviceCreated(VRenderer renderer);
		void SceneHierarchyModified();
	}


	#endregion

	#region custom verbs

	public interface IDynamicIcon
	{
		System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer);
	}

	public interface IDynamicEdit : IDynamicIcon
	{
		IMember DefaultEditMember { get; }
	}

	public enum DesignUIVerb { Collapse, Rename, Block, Inactive, Unlink };

	/// <summary>
	/// Bits 0 to 2 select the designer area and are grouped by DesignerMask (0x07). MultiSelection
	/// (0x08) lies outside that mask and can be added to any of them.
	/// </summary>
	[Flags]
	public enum DesignUIContext
	{
		None = 0x00,
		Hierarchy = 0x01,
		Content = 0x02,
		Container = 0x04,
		DesignerMask = Hierarchy | Content | Container,
		MultiSelection = 0x08,
		HierarchyContainer = Hierarchy | Container,
		ContentContainer = Content | Container,
	};

	public interface ICustomVerbs
	{
		object Instance { get; set; }
		CustomVerb[] GetVerbs();
		void InvokeVerb(int index);
		int DefaultToolboxVerb { get; }
	}

	public interface ICustomVerbsMultiSelection : ICustomVerbs
	{
		object[] Instances { get; set; }
	}
	/// <summary>
	/// Components that need custom verb not bound to hierarchy
	/// visibility but and fixed selection shall implement that
	/// interface.
	/// </summary>
	public interface ICustomVerbsOverride
	{
		Type[] OverrideCustomVerbs { get; }
	}

	/// <summary>
	/// Implement this interface to use your own custom editors to edit the verbs and arguments.
	/// Also don't forget to add the corresponding attribute to specifiy the editor.
	/// </summary>
	public interface ICustomVerbEditor
	{
		/// <summary>
		/// Use overload to show custom editors
		/// </summary>
		/// <param name="instance">The instance that contains the verb</param>
		/// <param name="serviceProvider">Use to get service like property launch, selection, Undo etc.</param>
		void Execute(object instance, System.IServiceProvider serviceProvider);
	}

	#endregion

	#region Legacy Component Resolving

	public interface ILegacyComponentResolvable
	{
		string AutoResolve(bool justTest, out int sort, out int resolvingNodes);
	}

	#endregion

	public interface IOrdinarySerialization
	{
		bool HandleUnknownDeserializedObject(IDeserializer deserializer, string name, object obj);
	}

	public interface ILinkList : System.Collections.ICollection, IDisposableEx
	{
		/// <summary>
		/// An object that tries to associate a VLink item to a piece of information.
		/// This property is used by the Designer, Animation ect. to store ardinary data
		/// related to the link.
		/// </summary>
		object DesignTag { get; set; }
		bool IsEmpty { get; }
		VLinkable Owner { get; }
		string Name { get; set; }
		VLink this[int index] { get; set; }
		VLink this[string name] { get; }

		VLink LinkTo(VLinkable Target);
		VLink LinkTo(VLinkable Target, int index);

		bool Collapsed { get; set; }
		bool Blocked { get; set; }

		string GetToolTip();
		System.Drawing.Image Image { get; set; }

		void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject);
		VLinkable Proxy { get; set; }
		/// <summary>Keywords the user gives the output; null for none.</summary>
		string[] KeyWords { get; set; }

		string MakeUniqueName(string template);

		void Swap(int index1, int index2);
	}

	public interface ILinkListCollection : System.Collections.ICollection, IDisposableEx
	{
		bool IsEmpty { get; }
		VLinkable Owner { get; }

		ILinkList InsertLinkList(ILinkList linkList, int index);
		ILinkList AddLinkList(ILinkList linkList);
		/// <summary>
		/// index defaults to -1.
		/// </summary>
		ILinkList CreateLinkList(string name, int index=-1);
		void DeleteLinkList(ILinkList linkList);

		ILinkList this[int index] { get; }
		int IndexOf(ILinkList linkList);

		void Swap(int index1, int index2);
		bool SetOrder(VLinkable[] proxies);
	}


	public interface IInterfaceNotification
	{
		void Connecting(IInterfaceMember interfaceMember, IMember peer);
		void Connected(IInterfaceMember interfaceMember, IMember peer);
		void Disconnecting(IInterfaceMember interfaceMember, IMember peer);
		void Disconnected(IInterfaceMember interfaceMember, IMember peer);
	}

	public interface ILiveLinkable
	{
		void OnRegister( System.Guid guid );
		void UnlinkResource(VResource resource, Uri newResourceUri);
	}

	/// <summary>
	/// The bits split into properties (input and output), methods and events. Inputs = 0x05,
	/// Outputs = 0x0A and All = 0x0F.
	/// </summary>
	[Flags]
	public enum CustomModelTypes
	{
		None = 0x00,
		PropertyInput = 0x01,
		PropertyOutput = 0x02,
		Method = 0x04,
		Event = 0x08,
		PropertyMask = PropertyInput | PropertyOutput,
		All = PropertyMask | Method | Event,
		Inputs = PropertyInput | Method,
		Outputs = PropertyOutput | Event,
	}

	public interface ICustomModel
	{
		CustomModelTypes CanAdd { get; }
		CustomModelTypes CanDelete { get; }

		object[] GetAddItems(CustomModelTypes forType);
		object[] GetDeleteItems(CustomModelTypes forType);

		bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput);
		bool DeleteItem(object item);
		string DefaultCategory { get; }
	}

	public interface ICustomModel2 : ICustomModel
	{
		string GetCategoryForItem(object item);
		bool CustomModelAvailable { get; }
	}

	public interface ICustomModel3 : ICustomModel
	{
		object GetItem(IMember m);
		string GetAddLabel(out CustomModelTypes addTypes);
	}

	public interface ICustomModelItemSize
	{
		(int min, int max) MinMaxSize { get; }
		void SetAddSize( int size );
	}

	public interface ICustomModelItem
	{
		string Name { get; set; }
		bool CanChangeName { get; }

		string Category { get; set; }
		bool CanChangeCategory { get; }

		string TypeName { get; }
	}

	public interface ICustomModelItem2 : ICustomModelItem
	{
		bool FixedName { get; }
	}

	public interface ICustomModelItemDetails
	{
		string TooltipText { get; }
		string Icon { get; }
	}

	public interface ICustomModelOrdered
	{
		void MoveItem(object item, object target, bool before);
	}

	public interface IDesignTag
	{
		object Owner { get; set; }
	}

	public interface IDesignTagEx : IDesignTag
	{
		IDesignTagEx CloneFor(object component);
	}

	public interface IComponentAlias
	{
		Type OriginalType { get; }
		IVComponent CreateInstance( VSite site, string name );
	}

	public interface IAnnotateable
	{
		AnnotationCollection Annotations { get; }
	}

	public interface ICustomPropertyEditor : IDisposable
	{
		bool Init(System.Windows.Forms.Control propertyEditor, PropertyGroup propertyGroup, object node);
		System.Drawing.Size Paint(Graphics graphics, bool justMeasure, bool hot, bool collapsed);
		void MouseMove(MouseEventArgs e);
		void MouseDown(MouseEventArgs e);
		void MouseUp(MouseEventArgs e);
	}

	public interface IClassIconProvider
	{
		Image GetClassIcon(System.Type type);
		Image GetClassIcon(System.Type type, int index);
	}

	public static class ClassIconProviderExtensions
	{
		public static Image GetClassIcon<T>(this IClassIconProvider provider)
		{
			return provider.GetClassIcon(typeof(T));
		}
	}

	public interface IInstanceIcon
	{
		Image Icon { get; }
	}

	public interface IHasIcon
	{
		Image Icon { get; }
	}

	/// <summary>
	/// No is zero; the other members are single bits and can be combined (Expandable is either
	/// of the first two).
	/// </summary>
	[Flags]
	public enum ExpandableMode
	{
		No = 0x00,
		MoreSources = 0x01,
		MoreTargets = 0x02,
		ExternalSources = 0x04,
		ExternalTargets = 0x08,
		/// <summary>Has bindings to nodes not shown yet.</summary>
		Expandable = MoreSources | MoreTargets
	};
	public interface IExpandableProperty
	{
		bool NeedReexpand(string propertyChanged);
		bool NeedReexpand(object oldValue, object newValue);
	}

	public interface IExposeAttributes
	{
		ExposeAttributes ExposeAttributes { get; set; }
	}

	public interface IGroupPropertyList
	{
		IVComponent Owner { get; }
		PropertyGroup Add(System.Type type, PropertyGroupPreset preset = null);
		PropertyGroup GetFirst(System.Type type);
		int Count { get; }
		IGroupProperty GroupProperty { get; }
		IGroupProperty GetValueAt(int index);
		int IndexOf(IGroupProperty groupProperty);
		bool Move(int index, bool down); // moves the property up or down
		bool Move(int index, int toIndex, bool down); // moves the property to a certain index and moves it up or down
		bool Move(int src, int tgt); // moves the property from any index to any other index
		bool CloneAppend(int index, bool withBindings); // clones the property and adds the clone for sure at the second position in the list
		bool RemoveAt(int index); // removes the property
		void RemoveAll();

		Type GetPropertyGroupType { get; }
		bool Collapsed { get; set; }
		bool Collapsed2 { get; set; }

		void AddValueFrom(IGroupProperty pg); // adds the values from a specific PropertyGroup to the ShaderProperties

		MemberExtractionType CanExtract { get; }

		MemberExtraction Extraction { get; } // this can be overwritten to extract further settings in the property grid

		IEnumerable<PropertyGroup> PropertyGroupItems { get; }
	}

	public interface IGroupPropertyListPD
	{
		IGroupProperty ListProperty { get; }
		IGroupPropertyList List { get; }
		int Index { get; }
	}

	/// <summary>
	/// Typed view of the list; TT must derive from the list's element type T.
	/// </summary>
	public interface IGroupPropertyList<T> : IGroupPropertyList, IEnumerable<VGroupProperty<T>> where T : PropertyGroup
	{
		TT Add<TT>(PropertyGroupPreset preset = null) where TT : T;
		TT GetFirst<TT>() where TT : T;
		TT GetFirstEnabled<TT>() where TT : T;
		TT Get<TT>(Predicate<TT> predicate) where TT : T;
		void InvalidateGroupPropertyList();
		void Invalidate(BGroup groups);
		IEnumerable<T> Items { get; }
		IEnumerable<T> ItemsReverse { get; }
	}

	public interface IGroupProperty : IMember, IDisposableEx
	{
		// format "<cl1>:<val1>,<cl2>:<val2>,<cl3>:<val3>,..."
		PropertyGroup PropertyGroup { get; }
		int Level { get; }
		void ResetLevel();

		PropertyGroup SelectPreset(System.Type type, PropertyGroupPreset preset = null, MigrationData migrateData = MigrationData.None);

		void Validate(VRenderer renderer, VDevice device);

		int Index { get; }

		void Invalidate();

		void InvalidateCurrentPG(BGroup groups);

		string NameOriginal { get; }

		/// <summary>
		/// Members prefixed with double underscores are kept apart from the regular API by their
		/// names.
		/// </summary>
		void __RegisterMembers();
		object Value { get; }
		void __SetValue(object value);
		IVComponent Component { get; }

		bool Collapsed { get; set; }
	}

	public interface IMonitorMember : IMember
	{
		int MonitorTag { get; set; }
		object MonitorData { get; set; }
		int ChangeOrder { get; set; }
	}

	public interface IInputEventReceiver
	{
		bool OnInputEvent(VRenderer renderer, VDevice device, Input.EventAtom atom);
	}

	public interface ICustomTags
	{
		object this[int tagID] { get; set; }
		bool HasCustomTags { get; }

		bool HasTagDeep(int tagID, bool widthChildren);
	}

	public interface IPropDisplayNameConverter
	{
		string GetDisplayName(VPropertyDescriptor vpd, string defaultName);
	}

	/// <summary>
	/// The order matters: No &lt; ReadOnly &lt; Yes, so a value of at least ReadOnly means the
	/// property exists.
	/// </summary>
	public enum HasProperty
	{
		No = 0,
		ReadOnly = 1,
		Yes = 2
	}

	public interface IEditableText
	{
		HasProperty HasFont { get; }

		Zalrafen.Fonts.VFontPropertiesRef Font { get; set; }

		HasProperty HasKerning { get; }
		bool Kerning { get; set; }

		HasProperty HasRightToLeft { get; }
		bool RightToLeft { get; set; }

		HasProperty HasTextWrapping { get; }
		Zalrafen.Fonts.WrapType TextWrapping { get; set; }

		HasProperty HasTextAlignment { get; }
		Zalrafen.Fonts.VerticalTextAlignment TextAlignment { get; set; }

		HasProperty HasLineAlignment { get; }
		Zalrafen.Fonts.VStringAlignment LineAlignment { get; set; }

		HasProperty HasCharSpacing { get; }
		float CharSpacing { get; set; }

		HasProperty HasLineSpacing { get; }
		float LineSpacing { get; set; }

		HasProperty HasWidth { get; }
		float Width { get; set; }
		string WidthCustomLabel { get; }

		HasProperty HasHeight { get; }
		float Height { get; set; }
	}

	public interface IDeletableMember : IMember { void Delete(); }

	public interface ILiveEvents
	{
		void OnCinema4DTagChanged(System.Guid newTag);
	}

	public interface INotifyCultureChanged
	{
		void NotifyCultureChanged();
	}

	public interface IPipeIndexDependant
	{
		void PipeIndexChanged(int? newPipeIndex);
	}

	internal interface IAsyncHandler4 : IAsyncHandler
	{
		void Finished(uint cmdID, ulong when, object result);
		void Cancelled(ulong when);
	}

	public interface IClusterAction
	{
		void Notify(TransactionStatus status, int? eventArg);
		void InvokeEvent(int eventIndex, int? eventArg);
		void SetValues(int argStartIndex, params object[] args);
	}

	internal interface IDoNotOptimize
	{
		OptimzationBanReason GetReason();
	}

	public interface IMethodEventAttributes
	{
		string Name { get; set; }
		string _Name { get; }
		string Category { get; set; }
		string _Category { get; }
		string Description { get; set; }
		string _Description { get; }
		string TabName { get; }
		string _TabName { get; }
		void SetTabName(string value);
	}

	/// <summary>
	/// Uppercase members are target bits and lowercase members are source bits. Each source bit is
	/// its target bit shifted left by 8. Example: A = 0x1 and a = 0x100; H = 1 &lt;&lt; 16 and h =
	/// 1 &lt;&lt; 24.
	/// </summary>
	[Flags]
	public enum BGroup
	{
		None = 0,

		/// <summary>
		/// int.MaxValue sets every bit except bit 31, so All leaves out pg.
		/// </summary>
		All = int.MaxValue,
		/// <summary>
		/// AllInputs covers only the lettered targets A to L. It leaves out Z, BLOCKED, IFC and PG.
		/// </summary>
		AllInputs = A | B | C | D | E | F | G | H | I | J | K | L,

		A = 1 << 0,
		B = 1 << 1,
		C = 1 << 2,
		D = 1 << 3,
		E = 1 << 4,
		F = 1 << 5,
		G = 1 << 6,
		H = 1 << 16,
		I = 1 << 17,
		J = 1 << 18,
		K = 1 << 19,
		L = 1 << 20,
		BLOCKED = 1 << 21,
		Z = 1 << 7,
		IFC = 1 << 22,
		PG = 1 << 23,

		/// <summary>
		/// MaskTarget and MaskSource do not overlap, and together they cover all 32 bits.
		/// </summary>
		MaskTarget = A | B | C | D | E | F | G | H | I | J | K | L | Z
			| BLOCKED | IFC | PG,

		a = 1 << 8,
		b = 1 << 9,
		c = 1 << 10,
		d = 1 << 11,
		e = 1 << 12,
		f = 1 << 13,
		g = 1 << 14,
		h = 1 << 24,
		i = 1 << 25,
		j = 1 << 26,
		k = 1 << 27,
		l = 1 << 28,
		blocked = 1 << 29,
		z = 1 << 15,
		ifc = 1 << 30,
		/// <summary>
		/// 0x80000000 does not fit in int without unchecked; the resulting value is int.MinValue.
		/// </summary>
		pg = unchecked((int)0x80000000),

		MaskSource = a | b | c | d | e | f | g | h | i | j | k | l | z 
			| blocked | ifc | pg,

		/// <summary>Both interface groups: the input's (IFC) and the output's (ifc).</summary>
		IO = IFC | ifc,

		/// <summary>The group of an input property made at run time (OSC, substance inputs).</summary>
		Input = A,
		/// <summary>The group of an output property made at run time: the source bit of A.</summary>
		Output = a,
		/// <summary>The group the output textures of a node made at run time change in (substance outputs).</summary>
		Texture = a,

		/// <summary>The blur node's named groups: its source texture, parameters, render-target setup and viewport.</summary>
		Shader = C, PARA = D, D3DSETUP = E, VIEWPORT = I,

	}

	[Flags]
	public enum CopyFlags
	{
		None = 0x00,
		KeepContent = 0x01,
		CloneChannels = 0x02,
		NoUI = 0x04,
		DoNotAskCloneChannels = 0x08,
		CloneSceneData = 0x10,
		ContentDuplication = 0x20,
		CloneMainData = 0x40,
		CloneMainChannels = 0x80,
		/// <summary>
		/// Set apart from the option bits; it records an outcome rather than an option.
		/// </summary>
		CancelledByUser = 0x8000,
	}

	/// <summary>
	/// Single edges are bits 0 to 3, and corners and All are combinations of them; None is 0.
	/// </summary>
	[Flags]
	public enum AnnotationHandle
	{
		Left = 1 << 0,
		Right = 1 << 1,
		Top = 1 << 2,
		Bottom = 1 << 3,
		None = 0,

		TopLeft = Top | Left,
		TopRight = Top | Right,

		BottomLeft = Bottom | Left,
		BottomRight = Bottom | Right,

		All = Top | Bottom | Left | Right
	}


	public interface IPlayable : IDisposableEx
	{
		AssetPool AssetPool { get; }
		IPlayableInstance AcquireInstance();
	}
	/// <summary>
	/// The load and release steps come back as actions that take a VRenderer, so the caller decides
	/// when they run.
	/// </summary>
	public interface IPlayableInstance
	{
		Action<VRenderer> CreateLoadAction(Zalrafen.Remoting4.Templates.ITemplateDataElement tde);
		Action<VRenderer> CreateReleaseAction();

		void Activate();
		void Prepare(bool inFuture);
		void Scrub(double relPos, bool withAudio);
		void Play(double relPos);

		long GetPosition(Zalrafen.Remoting4.Timebase timebase, Zalrafen.Kernel.Timeline.ISegment[] segs, int index, long timeInSegment, Zalrafen.Kernel.Timeline.UpdateFlags updateFlags);
	}
}
