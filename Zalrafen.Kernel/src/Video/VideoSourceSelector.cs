/*
 * Points an NDI video input, chosen by Ordinal on this site's pipe, at the source named by
 * SourceName, and publishes the NDI source names currently seen. While ChangeSourceOnSet is false,
 * a change is applied right away by the SourceName setter and by ValidateComponent2 when group A
 * is validated. While it is true, only the SetSource(object, EventArgs) handler applies one. Group
 * Z validation refreshes AvailableSources from GetList, whose static cache is shared by all
 * instances and refreshed at most once per UPDATE_FRAMES round trips. lastOrdinal and
 * lastSourceName hold the last applied pair, so unchanged values are not applied again.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using System.Drawing.Design;
using static Zalrafen.Video.VideoPipe;
using Zalrafen.Config;

namespace Zalrafen.Video
{
	[MetaData()]
	[CustomVerbs("Zalrafen.Designer.Wizards.VideoSourceSelectorCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	public class VideoSourceSelector : VComponent, IValueGenerator, IDoNotOptimize
	{
		#region Properties
		/// <summary>
		/// This is the minimum advance of the renderer round-trip counter between two refreshes of
		/// the shared source list.
		/// </summary>
		private const uint UPDATE_FRAMES = 100;
		VInt32 _Ordinal;

		[VProfile(MachineDeviceType.VIDEOPIPE, OnlySwitchableSources = true)]
		[MinMax(0)]
		[DefaultValue(0)]
		[VCategory("Video")]
		[Sort(1)]
		public int Ordinal
		{
			get
			{
				return _Ordinal.Value;
			}
			set
			{
				_Ordinal.SetValue(value);
			}
		}

		VString _SourceName;


		static string[] EMPTY = new string[0];

		[MinMax(0, 9, 1)]
		[DefaultValue(0)]
		[Editor("Zalrafen.Designer.VideoSourceTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[VCategory("Video")]
		[Sort(2)]
		public string SourceName
		{
			get
			{
				return _SourceName.Value;
			}
			set
			{
				// The source is applied only when the stored value actually changed. While
				// ChangeSourceOnSet is true, the new name waits for the Set handler.
				if (_SourceName.SetValue(value))
				{
					if (!_ChangeSourceOnSet.Value)
					{
						this.SetSource(this, EventArgs.Empty);
					}
				}
			}
		}

		[VCategory("Video")]
		[Sort(3)]
		protected VStaticMethod _SetSource;
		[VCategory("Video")]
		[Sort(3)]
		private void SetSource(object sender, EventArgs e)
		{
			// Clamps the ordinal to 0..99 and records the pair, so the next group-A validation
			// sees no change and does not apply it a second time.
			lastOrdinal = Misc.Clamp(Ordinal, 0, 99);
			lastSourceName = _SourceName.Value;
			SetSource(lastOrdinal, lastSourceName);
		}

        VBoolean _ChangeSourceOnSet;

        [VCategory("Video")]
        [Sort(5)]
        public bool ChangeSourceOnSet
        {
            get
            {
                return _ChangeSourceOnSet.Value;
            }
            set
            {
                _ChangeSourceOnSet.SetValue(value);
            }
        }

        VArray<string> _AvailableSources;
        
        [VCategory("Video")]
        [Sort(0)]
        [VBindable(VBindableSupport.Source)]
        public string[] AvailableSources
        {
			get
			{
				return _AvailableSources.Value;
			}
		}
		#endregion

		#region Component Init
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.Z;
			}
		}

		public VideoSourceSelector(VSite site, string name)
			: base(site, name)
		{
			this._Ordinal = new VInt32(BGroup.A, this, 0);
			this._SourceName = new VString(BGroup.A, this, "");
			this._ChangeSourceOnSet = new VBoolean(BGroup.A, this, false);

			this._SetSource = new VStaticMethod(BGroup.A, this, "Set", "SetSource");
			// AvailableSources is in group z, which ValidateComponent2 adds to its result after a
			// refresh.
			this._AvailableSources = new VArray<string>(BGroup.z, this, EMPTY);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(_Ordinal);
			serializer.Write(_SourceName);
			serializer.Write(_SetSource);
			serializer.Write(_AvailableSources);
			serializer.Write(_ChangeSourceOnSet);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			byte v = deserializer.ReadVersion(2);
			_Ordinal = (VInt32)deserializer.ReadObject();
			_SourceName = (VString)deserializer.ReadObject();
			_SetSource = (VStaticMethod)deserializer.ReadObject();
			_AvailableSources = (VArray<string>)deserializer.ReadObject();
			// Version 1 data has no flag, so it defaults to false, matching the constructor. The
			// read order must mirror Serialize.
			if (v >= 2)
				_ChangeSourceOnSet = (VBoolean)deserializer.ReadObject();
			else
				_ChangeSourceOnSet = new VBoolean(BGroup.A, this, false);
		}
		#endregion

		#region Logic
		uint gen = 0;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				if (!_ChangeSourceOnSet.Value)
				{
					// lastSourceName starts null, so the first group-A validation applies the
					// current pair unless the name is null too. Unlike the handler, this path does
					// not clamp the ordinal.
					if ((lastOrdinal != _Ordinal.Value) || (lastSourceName != _SourceName.Value))
					{
						lastOrdinal = _Ordinal.Value;
						lastSourceName = _SourceName.Value;
						SetSource(lastOrdinal, lastSourceName);
					}
				}
			}

			if ((groups & BGroup.Z) != 0)
			{
				try
				{
					// Re-Collect Source List
                    string[] newList;
                    uint newGen;
                    // GetList returns true only to the caller that triggered a refresh. Because
                    // the cache is static, other instances learn of the refresh when newGen
                    // differs from their own gen.
                    if (GetList(renderer.RoundTrip, out newList, out newGen) || (gen != newGen))
                    {
                        gen = newGen;
                        this._AvailableSources.SetValue(newList);
                        // Adding group z makes whatever depends on AvailableSources revalidate.
                        groups |= BGroup.z;
                    }
				}
				catch (Exception ex)
				{
					VLog.Error(this, SR.E20069, ex, VPopup.Never);
				}
			}

			return groups;
		}

		int lastOrdinal = 0;

		string lastSourceName = null;

		/// <summary>
		/// Looks up video input ordinal on the site's pipe and accepts only an NDI input. Option 50
		/// holds the source name. A blank name disables the board; otherwise the name is written
		/// and the board enabled. The method returns after the first matching option, or silently
		/// if none matches. A non-NDI board or a missing board or pipe index is logged as an error,
		/// and exceptions are logged rather than thrown.
		/// </summary>
		private void SetSource(int ordinal, string srcName)
		{
			try
			{
				int? pipeIndex = Site.PipeIndexPositive;
				StreamInfo board = pipeIndex.HasValue ? MachineManager.LocalInternal[pipeIndex].GetVideoIn(ordinal) : null;
				if ((board != null) && (board.IsInput) && (board.IsNdi))
				{
					foreach (Option setting in board.Settings)
					{
						OptionString s = setting as OptionString;
						if ((s != null) && (((Option)s).Opt == OPT_NDI_SOURCE_NAME))
						{
							if (string.IsNullOrWhiteSpace(srcName))
							{
								board.Disable();
                                VLog.Info(this, string.Format(SR.E20070, ordinal), VPopup.Never);
							}
							else
							{
								s.Value = srcName;
								board.Enable();
                                VLog.Info(this, string.Format(SR.E20075, ordinal, srcName), VPopup.Never);
							}
							return;
						}
					}
					return;
				}

				if (board != null)
				{
					VLog.Error(this, string.Format(SR.E20072, board.DisplayName), VPopup.Never);
				}
				else
				{
					VLog.Error(this, string.Format(SR.E20073, Ordinal), VPopup.Never);
				}
			}
			catch (Exception ex)
			{
				VLog.Error(this, SR.E20074, ex, VPopup.Never);
			}
		}

		private const int OPT_NDI_SOURCE_NAME = 50;
		private const int OPT_NDI_SOURCE_LIST = 26;

		static OptionString NdiSourceNameList;
		private static uint lastRoundTrip;
		private static string[] lastList = EMPTY;
		private static uint currentGeneration;
		static string lastStr;

		/// <summary>
		/// Calls the list with round trip 0. It refreshes only when the stored round trip is above
		/// 0, and then resets it to 0. Otherwise it returns the cached list, which is EMPTY before
		/// any refresh.
		/// </summary>
		static public string[] GetList()
		{
			string[] dummy;
			uint dummy2;
			GetList(0, out dummy, out dummy2);
			return dummy;
		}
		static bool GetList(uint rt, out string[] sourceList, out uint generation)
		{
			// The first test catches a counter that went backwards and keeps the uint subtraction
			// from wrapping. With a stored value of 500, rt 550 returns the cache, while rt 601
			// and rt 400 both refresh.
			if ((lastRoundTrip > rt) || (rt - lastRoundTrip > UPDATE_FRAMES))
			{
				// The round trip is stored before the search, so a failed search also waits a full
				// window before trying again.
				lastRoundTrip = rt;

				// Re-Get NdiSourceName-Option if not yet cached: We cache it,
				// because we don't know when this would change, and also searching it will
				// take some time...
				if (NdiSourceNameList == null)
				{ 
					// Takes string option 26 from the first NDI-vendor board that has it. Once
					// found, it stays cached for the process; a failed search is repeated on the
					// next refresh.
					foreach (var board in MachineManager.LocalInternal.VideoPipe.Boards)
					{
						if (NdiSourceNameList != null)
							break;
						
						if (board.Value.Vendor == VendorIdEnum.VP_VENDOR_NDI)
						{
							foreach (Option s in board.Value.Settings)
							{
								OptionString os = s as OptionString;
								if ((os != null) && (((Option)os).Opt == OPT_NDI_SOURCE_LIST))
								{
									NdiSourceNameList = os;
									break;
								}
							}
						}
					}
				}

				if (NdiSourceNameList != null)
				{
					// We will always re-split, to at least update the Time-Info in the array (That's what
					// we use for the info to the user, so he can see when it gets updated)...
                    lastStr = NdiSourceNameList.Value ?? "";
					// The value is split on newlines and sorted. The generation goes up on every
					// refresh, even when the text is unchanged.
					lastList = lastStr.Split('\n');
                    Array.Sort(lastList);
                    sourceList = lastList;
                    currentGeneration++;
                    generation = currentGeneration;
                    return true;
				}

			}
            // When the call is throttled or no list option exists, the cached list and current
            // generation are returned with false.
            sourceList = lastList;
            generation = currentGeneration;
			return false;
		}

        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Sender;
        }

		#endregion
	}
}
