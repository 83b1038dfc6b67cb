/*
 * Represents a directed link between two state marks, usually in different states, inside an
 * animation's logic. It holds optional display names, a rule at each end, a connection type, an ID
 * and a routing direction. Most property setters change a field, call NotifyStateTopologyChange on
 * the logic where the topology changes, and then raise OnAnimationChanged, which forwards to
 * mark1. The internal constructor needs both marks set before it assigns a free ID and default
 * Next/Prev rules. The custom type descriptor hides rule or routing properties depending on the
 * owning animation.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation;

[Localizable(false)]
[JuicyObject(typeof(StateConnection), "Animation", "State Connections")]
public sealed class StateConnection : IVSerializable, IManagedCategories, IDeserializationCallback, ICustomTypeDescriptor
{
	/// <summary>
	/// Category order reported through IManagedCategories.GetSortedCats.
	/// </summary>
	[Localizable(false)]
	private static string[] SORTED = new string[2] { "Connection", "Rules" };

	private StateConnectionType connectionType;

	private int connectionID;

	private string nameForeward;

	private string nameBackward;

	private StateMark mark1;

	private StateMark mark2;

	private StateConnectionRule rulesBegin;

	private StateConnectionRule rulesEnd;

	private object designTag;

	private RoutingDirection routingDirection = RoutingDirection.Forward;

	[VCategory("Connection")]
	[DefaultValue(StateConnectionType.Normal)]
	[Visual(VisualFlag.ForceRebuild | VisualFlag.RemotingCheck)]
	[Browsable(false)]
	public StateConnectionType ConnectionType
	{
		get
		{
			return connectionType;
		}
		set
		{
			// Any value other than the enum's zero value becomes exclusive within the logic: if
			// connection A already has type X and this one is set to X, A's field is reset to
			// Normal directly, without going through A's setter.
			connectionType = value;
			if (value != 0)
			{
				foreach (StateConnection connection in mark1.State.Logic.Connections)
				{
					if (connection != this && connection.connectionType == value)
					{
						connection.connectionType = StateConnectionType.Normal;
					}
				}
			}
		}
	}

	[VCategory("Routing")]
	[DefaultValue(RoutingDirection.Forward)]
	[Visual(VisualFlag.ForceRebuild | VisualFlag.RemotingCheck)]
	public RoutingDirection RoutingDirection
	{
		get
		{
			return routingDirection;
		}
		set
		{
			if (routingDirection != value)
			{
				routingDirection = value;
				// Notification happens only when mark1 and its state exist.
				if (mark1 != null && mark1.State != null)
				{
					mark1.State.Logic.NotifyStateTopologyChange();
				}
				OnAnimationChanged(this);
			}
		}
	}

	[VCategory("Connection")]
	[Sort(8, 0)]
	public int ConnectionID
	{
		get
		{
			return connectionID;
		}
		set
		{
			if (value != connectionID)
			{
				Logic logic = mark1.State.Logic;
				// If the Connections lookup for value finds another connection, the two swap IDs.
				// For example, if this connection has 3 and is set to 5, the one holding 5 takes
				// 3.
				StateConnection stateConnection = logic.Connections[value];
				if (stateConnection != null)
				{
					stateConnection.connectionID = connectionID;
					connectionID = value;
				}
				else
				{
					// No other connection holds value, so the new ID is checked, assigned, and the
					// collection is tested for consistency without fixing it. A warning is logged
					// only if that check reports a change.
					logic.Connections.CheckNewID(value, true);
					connectionID = value;
					if (!logic.Connections.IsConsistent)
					{
						logic.Connections.CheckCollectionConsistency(fix: false, out var changed);
						if (changed)
						{
							VLog.Warning(logic.Animation, string.Format(SR.E20010, mark1.State.Logic.Animation.Name), VPopup.Never);
						}
					}
				}
				logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}
	}

	[VCategory("Connection")]
	[DefaultValue(null)]
	[Sort(10, 0)]
	public string NameForeward
	{
		get
		{
			if (nameForeward != null)
			{
				return nameForeward;
			}
			// With no explicit name, the label is built from the state names, for example "Idle to
			// Run"; NameBackward gives the reverse, "Run to Idle".
			return $"{mark1.State.Name} to {mark2.State.Name}";
		}
		set
		{
			if (nameForeward != value)
			{
				nameForeward = value;
				mark1.State.Logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}
	}

	/// <summary>
	/// Follows the component-model ShouldSerialize convention, so the computed fallback name is
	/// never treated as a set value.
	/// </summary>
	private bool ShouldSerializeNameForeward()
	{
		return nameForeward != null;
	}

	[VCategory("Connection")]
	[DefaultValue(null)]
	[Sort(20, 0)]
	public string NameBackward
	{
		get
		{
			if (nameBackward != null)
			{
				return nameBackward;
			}
			return $"{mark2.State.Name} to {mark1.State.Name}";
		}
		set
		{
			if (nameBackward != value)
			{
				nameBackward = value;
				mark1.State.Logic.NotifyStateTopologyChange();
				OnAnimationChanged(this);
			}
		}
	}

	private bool ShouldSerializeNameBackward()
	{
		return nameBackward != null;
	}

	[Browsable(false)]
	public StateMark Mark1 => mark1;

	[Browsable(false)]
	public StateMark Mark2 => mark2;

	[Browsable(true)]
	[VCategory("Rules")]
	[VExpandable(true, true)]
	[Visual(VisualFlag.Repaint)]
	public StateConnectionRule RulesBegin
	{
		get
		{
			return rulesBegin;
		}
		set
		{
		}
	}

	/// <summary>
	/// Follows the component-model Reset convention: it disposes and clears the rule, and raises a
	/// change only if a rule existed.
	/// </summary>
	public void ResetRulesBegin()
	{
		if (rulesBegin != null)
		{
			rulesBegin.Dispose();
			rulesBegin = null;
			OnAnimationChanged(this);
		}
	}

	[Browsable(true)]
	[VCategory("Rules")]
	[VExpandable(true, true)]
	[Visual(VisualFlag.Repaint)]
	public StateConnectionRule RulesEnd
	{
		get
		{
			return rulesEnd;
		}
		set
		{
		}
	}

	public void ResetRulesEnd()
	{
		if (rulesEnd != null)
		{
			rulesEnd.Dispose();
			rulesEnd = null;
			OnAnimationChanged(this);
		}
	}

	[Browsable(false)]
	public double Duration => Math.Abs(mark2.Position - mark1.Position);

	[Browsable(false)]
	public double? DataPoint
	{
		get
		{
			// Offset from mark1 to the next time mark on its right, for example 4.0 and 6.5 give
			// 2.5; null when mark1 has no right time mark.
			TimeMark timeMarkRight = mark1.TimeMarkRight;
			if (timeMarkRight == null)
			{
				return null;
			}
			return timeMarkRight.Position - mark1.Position;
		}
	}

	[Browsable(false)]
	public double? DataPointReverse
	{
		get
		{
			if (mark2.TimeMarkLeft == null)
			{
				return null;
			}
			// Mirror of DataPoint: the distance from mark2's left time mark forward to mark2.
			return mark2.Position - mark2.TimeMarkLeft.Position;
		}
	}

	public void ApplyMethodToRule(VAnimationMethod method, bool atEnd)
	{
		// The rule for the chosen end is created lazily as a method rule. The begin rule uses
		// isRule2 false and the end rule uses true, and the method is then applied to it.
		if (!atEnd)
		{
			if (rulesBegin == null)
			{
				rulesBegin = new StateConnectionMethodRule(this, isRule2: false);
			}
			rulesBegin.ApplyMethodToRule(method);
		}
		else
		{
			if (rulesEnd == null)
			{
				rulesEnd = new StateConnectionMethodRule(this, isRule2: true);
			}
			rulesEnd.ApplyMethodToRule(method);
		}
		OnAnimationChanged(this);
	}

	internal int PerformRule(bool testOnly, StateMachine sm, VMethod method, object sender, EventArgs e)
	{
		// The begin rule is tried before the end rule. When executing, the first positive result
		// is returned at once. In test mode every result is summed: begin 1 and end 2 give 3 when
		// testing, but 1 when executing.
		int total = 0;
		if (rulesBegin != null)
		{
			int result = rulesBegin.PerformRule(testOnly, sm, method, sender, e);
			if (result > 0 && !testOnly)
			{
				return result;
			}
			total += result;
		}
		if (rulesEnd != null)
		{
			int result = rulesEnd.PerformRule(testOnly, sm, method, sender, e);
			if (result > 0 && !testOnly)
			{
				return result;
			}
			total += result;
		}
		return total;
	}

	[Browsable(false)]
	public Slice Slice => mark1.Slice;

	[Browsable(false)]
	public bool IsLoop => mark1.State == mark2.State;

	[Browsable(false)]
	public object DesignTag
	{
		get
		{
			return designTag;
		}
		set
		{
			designTag = value;
		}
	}

	/// <summary>
	/// Leaves both marks null, so members that dereference mark1 or mark2 need the fields filled
	/// first.
	/// </summary>
	private StateConnection()
	{
	}

	public void SetDefaultRules()
	{
		// Scans every connection in the logic, this one included, for a Next method rule that
		// leaves mark1's state. That is either a begin rule where the state is the connection's
		// mark1 or an end rule where it is the connection's mark2. Only if none exists does this
		// connection get the Next rule.
		bool found = false;
		foreach (StateConnection connection in mark1.Slice.Animation.Logic.Connections)
		{
			if (connection.mark1.State == mark1.State && connection.rulesBegin is StateConnectionMethodRule && ((StateConnectionMethodRule)connection.rulesBegin).Method.smCommand == StateMachineCommand.Next)
			{
				found = true;
				break;
			}
			if (connection.mark2.State == mark1.State && connection.rulesEnd is StateConnectionMethodRule && ((StateConnectionMethodRule)connection.rulesEnd).Method.smCommand == StateMachineCommand.Next)
			{
				found = true;
				break;
			}
		}
		if (!found)
		{
			StateConnectionMethodRule nextRule = new StateConnectionMethodRule(this, isRule2: false);
			nextRule.Method = mark1.Slice.Animation.GetStateMachineCommandMethod(StateMachineCommand.Next);
			rulesBegin = nextRule;
		}
		// Same scan for mark2's state with the Prev command. This gives each state at most one
		// default Next and one default Prev, so later connections get no default rules.
		found = false;
		foreach (StateConnection connection2 in mark2.Slice.Animation.Logic.Connections)
		{
			if (connection2.mark1.State == mark2.State && connection2.rulesBegin is StateConnectionMethodRule && ((StateConnectionMethodRule)connection2.rulesBegin).Method.smCommand == StateMachineCommand.Prev)
			{
				found = true;
				break;
			}
			if (connection2.mark2.State == mark2.State && connection2.rulesEnd is StateConnectionMethodRule && ((StateConnectionMethodRule)connection2.rulesEnd).Method.smCommand == StateMachineCommand.Prev)
			{
				found = true;
				break;
			}
		}
		if (!found)
		{
			StateConnectionMethodRule prevRule = new StateConnectionMethodRule(this, isRule2: true);
			prevRule.Method = mark2.Slice.Animation.GetStateMachineCommandMethod(StateMachineCommand.Prev);
			rulesEnd = prevRule;
		}
	}

	internal StateConnection(StateMark mark1, StateMark mark2)
	{
		// The marks must be assigned before SetDefaultRules, which reads both of them and their
		// slices.
		this.mark1 = mark1;
		this.mark2 = mark2;
		connectionID = mark1.Slice.Animation.Logic.Connections.GetFreeConnectionID();
		SetDefaultRules();
	}

	public override string ToString()
	{
		return $"{mark1.State}->{mark2.State}";
	}

	public override bool Equals(object obj)
	{
		if (!(obj is StateConnection stateConnection))
		{
			return false;
		}
		// Equality depends on both marks in order, so A->B and B->A are different connections.
		if (mark1 == stateConnection.mark1)
		{
			return mark2 == stateConnection.mark2;
		}
		return false;
	}

	public override int GetHashCode()
	{
		// XOR keeps equal pairs hashing alike. A reversed pair gets the same hash but still fails
		// Equals.
		return mark1.GetHashCode() ^ mark2.GetHashCode();
	}

	public void Serialize(ISerializer serializer, StreamingContext context)
	{
		// Deserialize must read the fields in exactly this order and at the same version. Enums
		// are written as single bytes, and the design tag is written with SkipLevel.Designer.
		serializer.WriteVersion(6);
		serializer.Write(nameForeward);
		serializer.Write(nameBackward);
		serializer.Write(mark1);
		serializer.Write(mark2);
		serializer.Write(rulesBegin);
		serializer.Write(rulesEnd);
		serializer.Write((byte)connectionType);
		serializer.Write(designTag, SkipLevel.Designer);
		serializer.Write(connectionID);
		serializer.Write((byte)routingDirection);
	}

	public void Deserialize(IDeserializer deserializer, StreamingContext context)
	{
		deserializer.ReadVersion(6);
		nameForeward = deserializer.ReadString();
		nameBackward = deserializer.ReadString();
		mark1 = (StateMark)deserializer.ReadObject();
		mark2 = (StateMark)deserializer.ReadObject();
		rulesBegin = (StateConnectionRule)deserializer.ReadObject();
		rulesEnd = (StateConnectionRule)deserializer.ReadObject();
		connectionType = (StateConnectionType)deserializer.ReadByte();
		designTag = deserializer.ReadObject();
		connectionID = deserializer.ReadInt32();
		routingDirection = (RoutingDirection)deserializer.ReadByte();
	}

	bool IManagedCategories.CanSort => true;

	string[] IManagedCategories.GetSortedCats()
	{
		return SORTED;
	}

	string[] IManagedCategories.GetDefaultCollapsed()
	{
		return null;
	}

	public void OnDeserialization(object sender)
	{
		// Runs after the object graph is restored and points an IDesignTag back at this connection
		// as its owner.
		if (designTag is IDesignTag)
		{
			((IDesignTag)designTag).Owner = this;
		}
	}

	AttributeCollection ICustomTypeDescriptor.GetAttributes()
	{
		return TypeDescriptor.GetAttributes(this, noCustomTypeDesc: true);
	}

	string ICustomTypeDescriptor.GetClassName()
	{
		return TypeDescriptor.GetClassName(this, noCustomTypeDesc: true);
	}

	string ICustomTypeDescriptor.GetComponentName()
	{
		return TypeDescriptor.GetComponentName(this, noCustomTypeDesc: true);
	}

	TypeConverter ICustomTypeDescriptor.GetConverter()
	{
		return TypeDescriptor.GetConverter(this, noCustomTypeDesc: true);
	}

	EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
	{
		return TypeDescriptor.GetDefaultEvent(this, noCustomTypeDesc: true);
	}

	PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
	{
		return TypeDescriptor.GetDefaultProperty(this, noCustomTypeDesc: true);
	}

	object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
	{
		return TypeDescriptor.GetEditor(this, editorBaseType, noCustomTypeDesc: true);
	}

	EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
	{
		return TypeDescriptor.GetEvents(this, attributes, noCustomTypeDesc: true);
	}

	EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
	{
		return TypeDescriptor.GetEvents(this, noCustomTypeDesc: true);
	}

	PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
	{
		return FilterProperties(TypeDescriptor.GetProperties(this, attributes, noCustomTypeDesc: true));
	}

	PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
	{
		return FilterProperties(TypeDescriptor.GetProperties(this, noCustomTypeDesc: true));
	}

	object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
	{
		// Properties are always read from this object itself.
		return this;
	}

	private PropertyDescriptorCollection FilterProperties(PropertyDescriptorCollection pdc)
	{
		bool isRoutingControl = false;
		// If reading the animation's routing flag throws, for example because the marks are not
		// set yet, the descriptors are returned unfiltered.
		try
		{
			isRoutingControl = Slice.Animation.IsRoutingControl;
		}
		catch
		{
			return pdc;
		}
		// TypeDescriptor returns a read-only collection, so the descriptors are copied into a new
		// collection before removing any.
		PropertyDescriptor[] descriptors = new PropertyDescriptor[pdc.Count];
		pdc.CopyTo(descriptors, 0);
		PropertyDescriptorCollection filtered = new PropertyDescriptorCollection(descriptors);
		// Rule properties are hidden whenever the animation has a Control. RoutingDirection is
		// shown only for routing-control animations.
		if (Slice.Animation.Control != null)
		{
			VComponent.SaveRemoveProperty(filtered, filtered["RulesBegin"]);
			VComponent.SaveRemoveProperty(filtered, filtered["RulesEnd"]);
		}
		if (!isRoutingControl)
		{
			VComponent.SaveRemoveProperty(filtered, filtered["RoutingDirection"]);
		}
		return filtered;
	}

	public void OnAnimationChanged(object parameter)
	{
		// Change notifications pass through mark1 and are dropped while it is null.
		if (mark1 != null)
		{
			mark1.OnAnimationChanged(parameter);
		}
	}
}
