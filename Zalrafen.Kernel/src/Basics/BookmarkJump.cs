/*
 * Three scene components. ClusterEvent passes a local trigger to its site module as a cluster
 * event, then fires ClusterFinished or ClusterTimeout when the module reports the outcome through
 * Notify. ClusterValueBase supplies the shared Delay value, the license check behind DoesOperate
 * and the abstract cluster-action members. BookmarkJump turns an integer event argument into a
 * bookmark name and asks the global bridge to jump to it. Each class streams its base first, then
 * a version marker, then its own fields, and Deserialize must read them in the same order
 * Serialize writes them.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Reflection;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using System.Runtime.CompilerServices;
using Zalrafen.Kernel.IO;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;


namespace Zalrafen.Basics
{
[MetaData(),
 EventBindingTransformer("LocalFinished", "ClusterFinished")]
public class ClusterEvent : ClusterValueBase, IGlobalComponent
{
	#region Variables
	private VStaticMethod _LocalFinished;
	private VStaticEvent _ClusterTimeout;
	private VStaticEvent _ClusterFinished;
	protected VSingle _Timeout;
	#endregion
	#region CTor
	public ClusterEvent(VSite site, string name) : base(site, name)
	{
		#region Initialization
		// Entry point that callers trigger. The handler below forwards the trigger to the module
		// as a cluster event.
		_LocalFinished = new VStaticMethod(BGroup.A, this, "LocalFinished", "LocalFinished", true);
		_Timeout = new VSingle(BGroup.A, this, 1f);
		_ClusterFinished = new VStaticEvent(BGroup.z, this, "ClusterFinished", "Message", Zalrafen.Kernel.MetaData.Nodes.ClusterEvent_Event_ClusterFinished, "*");
		_ClusterTimeout = new VStaticEvent(BGroup.z, this, "ClusterTimeout", "Message", Zalrafen.Kernel.MetaData.Nodes.ClusterEvent_Event_ClusterTimeout, "*");
		#endregion
	}
	#endregion
	#region Streaming
	protected override void Serialize(ISerializer serializer, StreamingContext context)
	{	
		base.Serialize(serializer, context);
    	// The field order after this marker must match the ReadObject order in Deserialize, or the
    	// casts there will fail.
    	serializer.WriteVersion(1);
    	
		serializer.Write(_LocalFinished);  
		serializer.Write(_Timeout);  
		serializer.Write(_ClusterFinished);  
		serializer.Write(_ClusterTimeout);  
	}
	protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		
    	deserializer.ReadVersion(1);
    
		_LocalFinished = (VStaticMethod) deserializer.ReadObject();
		_Timeout = (VSingle) deserializer.ReadObject();
		_ClusterFinished = (VStaticEvent) deserializer.ReadObject();
		_ClusterTimeout = (VStaticEvent) deserializer.ReadObject();
	}
	#endregion
	#region Public Property
	[VCategory("Message")]
	protected void LocalFinished(object sender, EventArgs e)
	{
		// If e is not a VEventArgsInt32, eventArg stays null and the module receives no argument.
		int? eventArg = null;
		if (e is VEventArgsInt32) eventArg = ((VEventArgsInt32)e).Arg;
		((VModule)Site).InvokeClusterEvent(this, eventArg);
	}
	[VCategory("Message"), DefaultValue(1), MinMax(0.1f), Sort(2, 0), Unit("s")]
	public float Timeout
	{
		get => _Timeout.Value;
		set => _Timeout.SetValue(value);
	}
	#endregion
	#region ValidateComponent
	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{
		if ((groups & BGroup.A) != 0 && DoesOperate)
		{
			// Timeout is converted from seconds to frames and truncated. For example, 1.5 s at 60
			// FPS gives 90 frames. A negative Timeout is clipped to 0. Delay is clipped to be
			// non-negative and is passed on unconverted.
			int timeout = ((int)(VMath.ClipToBounds(_Timeout.Value, 0f, float.MaxValue) * renderer.ClusterClock.FPS));
			int delay = VMath.ClipToBounds(_Delay.Value, 0, int.MaxValue);
			((VModule)Site).UpdateClusterEventParams(this, timeout, delay);
		}

		return groups;
	}
	#endregion	
	#region Operation
	public override void Notify(TransactionStatus status, int? eventArg)
	{
		if (!DoesOperate) return;
		// Rebuilds the argument form that LocalFinished accepted, so listeners get the same
		// integer back.
		EventArgs e = eventArg != null ? new VEventArgsInt32(eventArg.Value) : EventArgs.Empty;

		// Completed is tested first, so if both flags are set, only ClusterFinished is queued.
		// Events are enqueued rather than fired at once.
		if ((status & TransactionStatus.Completed) != 0)
		{
			_ClusterFinished.EnqueueFire(e);
		}
		else if ((status & TransactionStatus.Timeout) != 0)
		{
			_ClusterTimeout.EnqueueFire(e);
		}
	}

	public override void InvokeEvent(int eventIndex, int? eventArg)
	{
	}

	public override void SetValues(int argStartIndex, params object[] args)
	{
	}

	public override void PipeIndexChanged(int? newPipeIndex)
	{
		// Only a real, non-negative pipe index invalidates group A. This makes the next validation
		// send timeout and delay to the module again.
		if (newPipeIndex != null && newPipeIndex >= 0)
		{
			Invalidate(BGroup.A);
		}
	}

	public void Activate(VRenderer renderer, int delay)
	{
		// Uses neither argument. It only invalidates group A so that ValidateComponent2 pushes the
		// parameters again.
		Invalidate(BGroup.A);
	}
	public void Deactivate()
	{
	}
	public void DeviceReset(VRenderer renderer)
	{
	}
	public void DeviceCreated(VRenderer renderer)
	{
	}
	public void SceneHierarchyModified()
	{
	}
	
	#endregion
}

[MetaData()]
public abstract class ClusterValueBase : VComponent, Zalrafen.Kernel.CModel.IClusterAction, IPipeIndexDependant, Zalrafen.License.Flow.ILicensedObject
{
	protected VInt32 _Delay;

	Zalrafen.License.Flow.LicDetail Zalrafen.License.Flow.ILicensedObject.LicenseDetail { get => Zalrafen.License.Flow.LicDetail.Full; }
	/// <summary>
	/// True only when the license detail reported below is licensed. Subclasses check it before
	/// doing any work.
	/// </summary>
	protected bool DoesOperate { get => Zalrafen.License.Flow.IInfoExtensions.IsLicensed(((Zalrafen.License.Flow.ILicensedObject)this).LicenseDetail); }

	protected override BGroup InputGroups { get => BGroup.A; }

	[VCategory("Message"), DefaultValue(5), MinMax(1), Sort(3, 0), Unit("f")]
	public int Delay
	{
		get => _Delay.Value;
		set => _Delay.SetValue(value);
	}

	#region CTor
	public ClusterValueBase(VSite site, string name) : base(site, name)
	{
		#region Initialization
		// The default of 5 matches the DefaultValue attribute on Delay.
		_Delay = new VInt32(BGroup.A, this, 5);
		#endregion
	}
	#endregion
	#region Streaming
	protected override void Serialize(ISerializer serializer, StreamingContext context)
	{	
		base.Serialize(serializer, context);
		serializer.WriteVersion(1);
		serializer.Write(_Delay);  
	}
	protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		deserializer.ReadVersion(1);
    
		_Delay = (VInt32) deserializer.ReadObject();
	}
	#endregion

	#region IClusterAction Members

	public abstract void Notify(TransactionStatus status, int? eventArg);
	
	public abstract void SetValues(int argStartIndex, params object[] args);
	
	public abstract void InvokeEvent(int eventIndex, int? eventArg);

	#endregion

	public abstract void PipeIndexChanged(int? newPipeIndex);
}

[MetaData()]
public class BookmarkJump : VComponent, IDoNotOptimize
{
	#region Variables
	/// <summary>
	/// Holds the editable list. Jump reads the cached copy in bookmarks, not this array.
	/// </summary>
	private VArray<string> _Bookmarks;
	[VCategory("Bookmarks")]
	private VStaticMethod _Jump;
	#endregion
	#region CTor
	public BookmarkJump(VSite site, string name) : base(site, name)
	{
		#region Initialization
		_Bookmarks = new VArray<string>(BGroup.A, this);
		_Jump = new VStaticMethod(BGroup.A, this, "Jump", "Jump");
		#endregion
	}
	#endregion
	#region Streaming
	protected override void Serialize(ISerializer serializer, StreamingContext context)
	{	
		base.Serialize(serializer, context);
    	serializer.WriteVersion(1);
    	
		serializer.Write(_Bookmarks);  
		serializer.Write(_Jump);  
	}
	protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
	{
		base.Deserialize(deserializer, context);
		
    	deserializer.ReadVersion(1);
    
		_Bookmarks = (VArray<string>) deserializer.ReadObject();
		_Jump = (VStaticMethod) deserializer.ReadObject();
	}
	#endregion
	#region Public Property
	protected override BGroup InputGroups
	{
		get => BGroup.A;
	}
	[VBindable()][VCategory("Bookmarks"), DefaultValue(null)]
	public string[] Bookmarks {
		get => _Bookmarks.Value;
		#region Setter
		set
		{
			_Bookmarks.SetValue(value);
		}
		#endregion
	}
	[VCategory("Bookmarks")]
	private void Jump(object sender, EventArgs e)
	{
		if (Global.GLOBALBRIDGE == null)
			return;

		// A missing or non-integer argument defaults to index 0, which means the first bookmark.
		int bookmark = 0;
		if (e is VEventArgsInt32)
			bookmark = ((VEventArgsInt32)e).Arg;

		// The cache stays null until validation runs with a global bridge present, so early jumps
		// do nothing.
		if (bookmarks == null)
			return;

		// Out-of-range indices are dropped silently. For example, with 3 bookmarks, argument 3 or
		// -1 returns without jumping.
		if (bookmark < 0 || bookmark >= bookmarks.Length)
			return;

		try
		{
			string bookmarkName = bookmarks[bookmark];
			bool viaScript = false;

			// viaScript is true only when the sender's type comes from this component's assembly.
			// A null sender gives false.
			if (sender?.GetType()?.Assembly == typeof(BookmarkJump).Assembly)
				viaScript = true;

			Global.GLOBALBRIDGE.JumpBookmark(this, bookmarkName, viaScript);
		}
		catch (Exception ex)
		{
			// Failures from the bridge are logged and not rethrown, so a bad jump does not break
			// the calling event chain.
			VLog.Error(this, SR.E21617, ex);
		}
	}
	#endregion
	#region ValidateComponent
	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{
		// The property is copied into the cache only when group A is being validated and a bridge
		// exists.
		if (Global.GLOBALBRIDGE != null && groups.HasFlag(BGroup.A))
			bookmarks = this.Bookmarks;

		return groups;
	}
	#endregion
	#region Operation
	/// <summary>
	/// Cache filled in ValidateComponent2 and read by Jump.
	/// </summary>
	string[] bookmarks;

	public OptimzationBanReason GetReason()
	{
		// Sender is the reason reported for this component's IDoNotOptimize marker.
		return OptimzationBanReason.Sender;
	}
	#endregion
}	
}
