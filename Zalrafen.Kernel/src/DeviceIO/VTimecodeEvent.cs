/*
 * Fires user-defined cue events when a running timecode reaches cue timecodes. Each cue is a Pair
 * tying a dynamic timecode input property in group A to a dynamic event named "On" plus the cue
 * name, and pairs are keyed by that name. Cues are added, renamed and deleted through the
 * ICustomModel3 members, which hand out ITEM wrappers; ITEM creates or disposes the property and
 * event and keeps the pairs dictionary in step. On each validation pass with A dirty, every pair
 * tests its cue against TimeCode and Accuracy and queues its event once per entry into range.
 * Serialization stores the dynamic descriptors, and OnDeserialization rebuilds the pairs by
 * matching each "On" event to its descriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;



using System.Runtime.Serialization;


namespace Zalrafen.DeviceIO
{
[MetaData]
public class VTimecodeEvent : VComponent, ICustomModel3, IManagedCategories
{
   #region Child Classes
   /// <summary>
   /// Links one cue's timecode property with its event and remembers whether that event has already
   /// fired during the current stay in range.
   /// </summary>
   private class Pair : IDisposable
   {
         public VTimecodeProperty vTimecode;
         public VDynamicEvent vEvent;
      
         public VDynamicEvent Event
      {
         get
         {
            return vEvent;
         }
      }

      /// <summary>
      /// Latch that makes firing edge-triggered: set when the event is queued, cleared once the cue
      /// leaves range.
      /// </summary>
      private bool fired = false;
      public string Name;
      public Pair(string name, VTimecodeProperty vTimecode, VDynamicEvent vEvent)
      {
         this.Name = name;					
         this.vTimecode = vTimecode;
         this.vEvent = vEvent;
      }
      
      
      /// <summary>
      /// Tests to see if this pair is fired
      /// </summary>
      /// <param name="now">The timecode moment (to be compared)</param>
      
      public bool TestAndFire(VTimeCode now, VTimeCode accuracy)
      {
         // Example: passes that test in range, in range, out of range, in range return true,
         // false, false, true, so the event is queued on the first and fourth passes only.
         bool test = vTimecode.Value.IsInTimeRange(now, accuracy);
         if (test)
         {
            if (!fired)
            {
               fired = true;
               vEvent.EnqueueFire(EventArgs.Empty);
               return true;
            }
         }
         else
         {
            // Leaving the range rearms the latch so a later return into range can fire again.
            fired = false;
         }
         return false;
      }
      
      
      /// <summary>
      /// Removes the cue's descriptor from its owner's property list before disposing the property,
      /// then disposes the event; the fields are nulled so a repeated Dispose skips both steps.
      /// </summary>
      public void Dispose()
      {
         if (vTimecode != null)
         {
            VComponent.SaveRemoveProperty(vTimecode.Owner.Properties, vTimecode.PropertyDescriptor);
            vTimecode.Dispose();
         }
         this.vTimecode = null;
        if (vEvent != null)
            ((IDisposable)vEvent).Dispose();
        vEvent = null;
      }
   }
   
	/// <summary>
	/// Custom-model entry with two modes: the title constructor makes the add template, whose pair
	/// is null, and the Pair constructor wraps an existing cue for renaming and deleting.
	/// </summary>
	private class ITEM : ICustomModelItem
	{
		private bool isAddItem;
		private string title;
		public Pair pair;
		
		
			
		public bool CanChangeName {	get { return true;  }		}
		public string Name
		{
			get
			{
				return pair?.Name;
			}
			set
			{
				// Blank names are ignored, and so is any name already used as a key in the owner's
				// pairs dictionary, including the current name.
				if (!string.IsNullOrWhiteSpace(value) && pair != null)
				{
					VTimecodeEvent evt = pair.vTimecode.Owner as VTimecodeEvent;
					if (evt != null && !evt.pairs.ContainsKey(value))
					{
						// Must run before the rename because RemovePair looks the pair up by its
						// current Name; AddPair then files it under the new one. The event keeps
						// the "On" prefix so OnDeserialization can still match it to the renamed
						// descriptor.
						evt.RemovePair(pair);
						pair.Name = value;
						pair.vEvent.Name = "On" + value;
						(pair.vTimecode.PropertyDescriptor as VDynamicPropertyDescriptor).SetName(value);
						evt.AddPair(pair);
					}
				}
			}
		}
		public string TypeName	{	get	{	return null;	}	}
		public bool CanChangeCategory	{	get	{	return false;	}	}
		public string Category
		{
			get
			{
				return pair?.vTimecode?.PropertyDescriptor?.Category;
			}
			// Assignments are discarded, consistent with CanChangeCategory returning false.
			set
			{
			}
		}

		public ITEM(string title)
		{
			isAddItem = true;
			this.title = title;
		}

		public ITEM(Pair pair)
		{
			isAddItem = false;
			this.pair = pair;

			title = pair.Name;
		}

		public override string ToString()
		{
			return title;
		}
      
      /// <summary>
      /// Only the add template creates cues; a pair item returns false with both outputs null.
      /// </summary>
      public bool Add(VTimecodeEvent tcEvent, string name, string category, out IMember newInput, out IMember newOutput)
      {
         newInput = null;
         newOutput = null;
         if (!isAddItem) return false;

            // With no name given, a unique member name is derived from the template title, which
            // GetAddItems sets to Timecode.
            if (name == null)
               name = CustomModelHelper.GetUniqueMemberName(tcEvent, ToString());

            // A clash with either the property name or the "On" event name rejects the add before
            // anything is created.
            if (tcEvent.Properties[name] != null)
               return false;

            if (tcEvent.Events["On" + name] != null)
               return false;

            // The cue timecode is an input in group A, so editing it triggers re-testing; the
            // event below is an output in group a.
            VTimecodeProperty vt = new VTimecodeProperty(BGroup.A, tcEvent, VTimeCode.Empty);
            tcEvent.Properties.Add(new VDynamicPropertyDescriptor(name, category, true, vt, typeof(VTimeCode)));
            newInput = vt;
         

            VDynamicEvent evt = new VDynamicEvent(BGroup.a, tcEvent);

            evt.Name = "On" + name;
            evt.Category = category;

         tcEvent.AddPair(new Pair(name, vt, evt));
         // Marking A dirty makes the next validation pass test the new cue against the current
         // TimeCode.
         tcEvent.Invalidate(BGroup.A);

         newOutput = evt;
         return true;
      }

		public bool Delete(VTimecodeEvent tcEvent)
		{
			// Only existing cues can be deleted; the template returns false.
			if (isAddItem) return false;

			if (pair != null)
			{
            // The pair is unregistered before Dispose so the dictionary never holds a disposed
            // pair that ValidateComponent2 would still test.
            tcEvent.RemovePair(pair);
            pair.Dispose();
				return true;
			}
			return false;
		}
	}
   #endregion

   
   
   
	/// <summary>
	/// Cues keyed by name; ValidateComponent2 iterates it, and ITEM renaming moves entries between
	/// keys.
	/// </summary>
	private Dictionary<string, Pair> pairs;
	/// <summary>
	/// Descriptor tags read by Deserialize, held until OnDeserialization turns them into
	/// properties, then cleared.
	/// </summary>
	private ArrayList _deser;
	protected VTimecodeProperty _TimeCode;
	/// <summary>
	/// Tolerance passed to every cue's range test.
	/// </summary>
	protected VTimecodeProperty _Accuracy;
	
   
	protected override BGroup InputGroups { get { return BGroup.A; } }
      
      

   
	public VTimecodeEvent(VSite site, string name) : base(site, name)
	{
      pairs = new Dictionary<string, Pair>();
		_TimeCode = new VTimecodeProperty(BGroup.A, this, VTimeCode.Empty);
		_Accuracy = new VTimecodeProperty(BGroup.A, this, VTimeCode.Empty);		
	}


	            
    #region Serializer
      protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
      {
         base.Serialize(serializer, context);
         serializer.WriteVersion((byte)1);
         serializer.Write(_TimeCode);
         serializer.Write(_Accuracy);

         // Each dynamic descriptor is preceded by a true flag and the list ends with false, which
         // is the loop condition Deserialize reads.
         foreach (PropertyDescriptor p in Properties)
         {
            VDynamicPropertyDescriptor vpd = p as VDynamicPropertyDescriptor;
            if (vpd != null)
            {
               serializer.Write(true);
               serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vpd));
            }
         }
         serializer.Write(false);
      }

      protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
      {
         base.Deserialize(deserializer, context);
         deserializer.ReadVersion((byte)1);
         _TimeCode = (VTimecodeProperty)deserializer.ReadObject();
         _Accuracy = (VTimecodeProperty)deserializer.ReadObject();
         _deser = new ArrayList();
         bool go = true;
         while (go)
         {
            go = deserializer.ReadBoolean();
            if (!go)
               break;
            _deser.Add(deserializer.ReadObject());
         }
      }

      protected override void OnDeserialization(object sender)
      {
         base.OnDeserialization(sender);
			
         // Pairs are rebuilt from scratch even when no tags were read, so nothing from before
         // deserialization survives.
         pairs = new Dictionary<string, Pair>();
      	if (_deser != null && _deser.Count > 0)	
      	{
         	//Add property derictors
            foreach (VDynamicPropertyDescriptor.SerialisationTag p in _deser)
            {
				   Properties.Add(p.Create());
            }
            _deser.Clear();
         	foreach (VEvent e in Events)
            {
            	VDynamicEvent dyne = e as VDynamicEvent;
            	if (dyne != null)
            	{
					
	            	// Only events named "On" plus a name whose descriptor exists become pairs; for
	            	// example the event OnIntro pairs with the property Intro, and other events
	            	// stay unpaired.
	            	if (e.Name.StartsWith("On"))
	            	{
					   string name = e.Name.Substring(2);
					   VDynamicPropertyDescriptor pdyn = Properties[name] as VDynamicPropertyDescriptor;
					   if (pdyn != null)
		            	{
							
							this.AddPair(new Pair(name, (VTimecodeProperty)pdyn.VProperty, dyne));
		            	}
	            	}
            	}	
            }
				
      	}   
		}
		#endregion

#region Properties
	[VCategory("Timecode"), Sort(1)]
	public VTimeCode TimeCode
	{
		get
		{
			return _TimeCode.Value; 
		}
		set
		{
			if (!_TimeCode.Value.Equals(value))
			{
				_TimeCode.SetValue(value);
			}
		}
	}

	[System.ComponentModel.DefaultValue(typeof(VTimeCode), "0")]
	[VCategory("Timecode"), Sort(2)]
	public VTimeCode Accuracy
	{
		get
		{
			return _Accuracy.Value; 
		}
		set
		{
			if (!_Accuracy.Value.Equals(value))
			{
				_Accuracy.SetValue(value);
			}
		}
	}
#endregion


	protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	{
		if ((groups & BGroup.A) != 0)
		{
			VTimeCode now = _TimeCode.Value;
			VTimeCode accuracy = _Accuracy.Value;
			
         bool fire = false;
			
         foreach (KeyValuePair<string, Pair> p in pairs)
			{
				// The non-short-circuit |= tests every pair and updates its latch even after an
				// earlier pair fired.
				fire |= p.Value.TestAndFire(now, accuracy);
			}
			
         // Group a is only reported when at least one event was queued this pass.
         if (fire)
         {
            groups |= BGroup.a;
         }
		}
		
      return groups;
	}

	private void AddPair(Pair p)
	{
		// Indexer assignment replaces any pair already stored under the same name instead of
		// throwing.
		pairs[p.Name] = p;
	}
	
   private void RemovePair(Pair p)
	{
		// Uses the pair's current Name, so it must be called before that name changes.
		pairs.Remove(p.Name);
	}

	#region ICustomModel Members
   string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
   {
      addTypes = CustomModelTypes.Inputs;
      return "Timecode Inputs";
   }

   /// <summary>
   /// Builds fresh ITEM wrappers through GetDeleteItems and returns the one whose cue property or
   /// event is m; null when m is null or matches none.
   /// </summary>
   object ICustomModel3.GetItem(IMember m)
   {
      if (m != null)
      {
         foreach (var item in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
         {
            var vi = item as ITEM;
            if (vi != null && vi.pair != null)
            {
               if (vi.pair.vEvent == m || vi.pair.vTimecode == m)
               {
                  return vi;
               }
            }
         }
      }
      return null;
   }

   public CustomModelTypes CanAdd
   {
      get { return CustomModelTypes.Event; }
   }
   /// <summary>
   /// Deletion is offered only while at least one dynamic descriptor holds a timecode property;
   /// otherwise None.
   /// </summary>
   public CustomModelTypes CanDelete
   {
      get {
              var can = CustomModelTypes.None;
              foreach (PropertyDescriptor p in Properties)
              {
                  var vpd = p as VDynamicPropertyDescriptor;
                  if (vpd != null && vpd.VProperty is VTimecodeProperty)
                  {
                      can |= CustomModelTypes.Event;
                      break;
                  }
              }
              return can;
      }
   }

   /// <summary>
   /// Returns a single template titled Timecode when events are requested, null otherwise.
   /// </summary>
   public object[] GetAddItems(CustomModelTypes forType)
   {
      if (forType.HasFlag(CustomModelTypes.Event))
      {
         var items = new ITEM[] { new ITEM("Timecode") };
         return items;
      }
      return null;
   }

   public object[] GetDeleteItems(CustomModelTypes forType)
   {
      // Unlike GetAddItems, this returns an empty array, not null, when nothing matches.
      ArrayList arr = new ArrayList();
		if ((forType & CustomModelTypes.Event) != 0)
      {
         foreach (var p in pairs.Values)
         {
            arr.Add(new ITEM(p));
         }

      }

      return arr.ToArray();
   }

   public bool AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
   {
      newInput = null;
      newOutput = null;
      var i = item as ITEM;
      // Objects that are not ITEM instances are refused, leaving both outputs null.
      return i != null && i.Add(this, name, cat, out newInput, out newOutput);
   }


   public bool DeleteItem(object item)
   {
      var i = item as ITEM;
      return i != null && i.Delete(this);
   }

   public string DefaultCategory
   {
      // Matches the second entry of SORTED, so added cues land in the category shown after
      // Timecode.
      get { return "Cues"; }
   }

   #endregion

#region Sort Cat
   public bool CanSort
   {
      get
      {
         return true;
      }
   }

   [System.ComponentModel.Localizable(false)]
   private static string[] SORTED = { "Timecode", "Cues" };
   public string[] GetDefaultCollapsed()
   {
      return null;
   }

   public string[] GetSortedCats()
   {
      return SORTED;
   }
#endregion
}
}
