/*
 * Switch nodes that route a scene-graph branch to one of several output link lists and block every
 * output but the active one. During an abstract-tree scan, SwitcherBase steps its index cursor
 * across the outputs, and CreateAbsNode stamps that index into each ABS node, with -1 marking the
 * master node. Each per-output ABS node blocks itself whenever its index differs from
 * GetActiveOutput. Switcher picks the output with an integer Case that wraps or clamps over a list
 * of outputs that can grow or shrink. YesNoSwitch has fixed outputs No (0) and Yes (1), chosen by
 * a boolean. Both read their property in ValidateComponent2 and, when the chosen output changes,
 * invalidate blocking on their abs nodes so ABS.Validate recomputes it.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing;

using SlimDX;
using SlimDX.Direct3D9;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Remoting;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	///////////////////////////////////////////////////////////////////////////////
	#region class SwitcherBase

	[Zalrafen.Kernel.MetaDataAttribute]
	public abstract class SwitcherBase : VLinkable, ISingleLinkable, IDoNotCount
	{
		/// <summary>
		/// Scan cursor shared by AbsScanDown and CreateAbsNode: -1 outside a scan, otherwise the
		/// number of output passes started for lastAbsTreeSwitcher.
		/// </summary>
		int index = -1;

		/// <summary>
		/// Tree whose scan is in progress; a call with a different tree starts a new scan, and null
		/// lets the same tree start over.
		/// </summary>
		AbsTree lastAbsTreeSwitcher;

		/// <summary>
		/// Index of the output to leave unblocked; a value that matches no output index, such as
		/// -1, blocks every output node.
		/// </summary>
		protected abstract int GetActiveOutput();

		protected override BGroup InputGroups { get { return BGroup.None; } }

		public SwitcherBase(VSite site, string name)
			: base(site, name)
		{
		}

		[Browsable(false)]
		public override bool Inactive
		{
			get { return base.Inactive; }
			// The assigned value is ignored and false is always passed down, so the switcher
			// itself never becomes inactive.
			set { base.Inactive = false; }
		}


		///////////////////////////////////////////////////////////////////////

		protected override AbsNodeBase CreateAbsNode() { return new ABS(this, index); }

		///////////////////////////////////////////////////////////////////////

		class ABS : AbsNodeBase
	{
		SwitcherBase swBase;
		int index;
		/// <summary>
		/// Only the node built while the cursor was -1 is the master; the others report Artificial.
		/// </summary>
		bool master;

		public override bool Artificial { get { return !master; } }

		public ABS(SwitcherBase swBase, int index) : base(swBase)
		{
			this.swBase = swBase;
			this.index = index;
			master = index < 0;
		}

		public override string ToString() { return string.Format("#{0} {1}", index, base.ToString()); }

		///////////////////////////////////////////////////////////////////

		public override void Validate(VRenderer renderer, VDevice device)
		{
			// Blocking is recomputed only when that group was invalidated, but InvalidGroups is
			// cleared on every call.
			if ((InvalidGroups & AbsGroup.InactiveBlocking) != 0)
			{
				AbsBlocked newBlock = Blocking.BlockFlags;

				// Master node, or an index past the outputs: it carries only the owner's own
				// manual block and mirrors the owner's inactive flag.
				if (index < 0 || index > swBase.LinkLists.Count)
				{
					if (Linkable.__blocked) newBlock |= AbsBlocked.Manual;

					if (blockFlags != newBlock)
					{
						blockFlags = newBlock;
						if (RevNode != null) RevNode.InvalidateDueBlocking();
					}

					InvalidateBlocking();
					Inactive = Linkable.__inactive;
				}
				else
				{
					// Output node: manually blocked unless it is the active output, e.g. with
					// active output 1, nodes #0 and #2 get Manual and node #1 keeps the base
					// flags.
					if (Linkable.__blocked || swBase.GetActiveOutput() != index) newBlock |= AbsBlocked.Manual;

					if (blockFlags != newBlock)
					{
						blockFlags = newBlock;
						InvalidateBlocking();
						if (RevNode != null) RevNode.InvalidateDueBlocking();
					}
				}
			}
			InvalidGroups = AbsGroup.None;
		}

		protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
		{
			return base.Setup(renderer, device, context);
		}

		protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
		{
			base.Restore(renderer, device, context);
		}

	}


		/// <summary>
		/// A first call for a tree re-scans this switcher once per output; each re-entry with the
		/// same tree takes the else branch and scans the next output's targets.
		/// </summary>
		protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
		{
			if (lastAbsTreeSwitcher != tree)
			{
				treeGeneration = tree.Generation;
				lastAbsTreeSwitcher = tree;
				// With index at 0 and lastAbsTreeSwitcher set, each nested AbsScan that comes back
				// here advances to the next output.
				index = 0;
				for (int i = 0; i < LinkLists.Count; i++)
					AbsScan(tree, context, depth + 1);
				// With no outputs there is no re-entry to reset the state, so it is reset here.
				if (LinkLists.Count == 0)
				{
					index = -1;
					lastAbsTreeSwitcher = null;
				}
				return true;
			}
			else
			{
				// Pass k scans LinkLists[k-1]; with 3 outputs the re-entries scan lists 0, 1 and
				// 2.
				index++;

				bool ret = false;

				ILinkList list = LinkLists[index - 1];
				int cnt = list.Count;
				if (cnt > 0)
					for (int i = 0; i < cnt; i++)
					{
						// The result is true only when this output has at least one link.
						ret = true;
						list[i].Target.AbsScan(tree, context, depth + 1);
					}

				// After the last output the state is reset, so the next scan of any tree starts
				// fresh.
				if (index >= LinkLists.Count)
				{
					index = -1;
					lastAbsTreeSwitcher = null;
				}
				return ret;
			}
		}


		///////////////////////////////////////////////////////////////////////
		#region Serialize/Deserialize

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Clears a cursor left in the stream, so nodes built after loading start from the
			// master case.
			index = -1;
		}

		#endregion

		///////////////////////////////////////////////////

		public ILinkList Out { get { return LinkLists.Count > 0 ? LinkLists[0] : null; } }
	}

	#endregion
	///////////////////////////////////////////////////////////////////////////////
	#region class Switcher
	[CreatorAttribute("Zalrafen.Designer.Wizards.SwitcherCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
	[CustomVerbsAttribute("Zalrafen.Designer.Wizards.SwitcherCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[Zalrafen.Kernel.MetaDataAttribute]
	public class Switcher : SwitcherBase
	{
		/// <summary>
		/// Stored, bindable case, which may lie outside the outputs; _case holds the effective
		/// index.
		/// </summary>
		VInt32 _Case;
		VBoolean _Wrap;
		
		protected VInt32 _Count;

		VStaticMethod _Set;

		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

		/// <summary>
		/// Effective active output computed by GetValues, or -1 for none.
		/// </summary>
		int _case = -1;
		bool _wrap = true;
		/// <summary>
		/// int.MaxValue never equals a valid _case, so the first group-A validation always
		/// invalidates blocking.
		/// </summary>
		int lastValidated = int.MaxValue;


		///////////////////////////////////////////////////////////////////

		[VCategory("Case")]
		[VBindable]
		[Visual(VisualFlag.RepaintAll)]
		[DefaultValue(0)]
		public int Case
		{
			get { return _Case.Value; }
			set
			{
				// Without wrap, the value is clamped: with 3 outputs, 5 becomes 2 and -2 becomes
				// 0.
				if (!_Wrap.Value)
				{
					if (value >= LinkLists.Count) value = LinkLists.Count - 1;
					if (value < 0) value = 0;
				}

				// The effective case is recomputed only when the stored value actually changed.
				if (_Case.SetValue(value)) GetValues();
			}
		}

		[VCategory("Case")]
		[VBindable]
		[Visual(VisualFlag.RepaintAll)]
		[DefaultValue(true)]
		public bool Wrap
		{
			get { return _Wrap.Value; }
			set
			{
				if (_Wrap.SetValue(value)) GetValues();
			}
		}

		[VCategory("Case")]
		private void Set(object sender, EventArgs e)
		{
			// An event without an integer argument selects output 0.
			Case = ((e is VEventArgsInt32) ? ((VEventArgsInt32)e).Arg : 0);
		}

		[VBindable(VBindableSupport.Source)]
		public int Count { get { return _Count.Value; } }

		///////////////////////////////////////////////////////////////////
		#region Construction
		public Switcher(VSite site, string name)
			: this(site, name, 2)
		{ }


		public Switcher(VSite site, string name, int numOutputs)
			: base(site, name)
		{
			_Case = new VInt32(BGroup.A, this, 0);
			_Wrap = new VBoolean(BGroup.A, this, true);
			_Set = new VStaticMethod(BGroup.A, this, "Set", "Set");
			// Count lives in group b and mirrors LinkLists.Count; ValidateComponent2 keeps it in
			// sync.
			_Count = new VInt32(BGroup.b, this, numOutputs);

			_Case.Favored = true;

			for (int i = 0; i < numOutputs; i++)
				AddOutput();
		}

		#endregion
		///////////////////////////////////////////////////////////////////
		#region Serialize/Deserialize

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(3);

			serializer.Write(_Case);
			serializer.Write(_Wrap);
			serializer.Write(_Set);
			serializer.Write(_Count);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Streams older than version 3 hold no count, so a fresh 0 is used until the next
			// group-B validation resyncs it.
			int version = deserializer.ReadVersion(3);

			_Case = (VInt32)deserializer.ReadObject();
			_Wrap = (VBoolean)deserializer.ReadObject();
			_Set = (VStaticMethod)deserializer.ReadObject();
			_Count = (version >= 3) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.b, this, 0);

			// Forces the next group-A validation to invalidate the blocking of the loaded nodes.
			lastValidated = int.MaxValue;
		}

		#endregion

		//////////////////////////////////////////////////////////////

		public override bool OutputDoubleClicked(ILinkList output)
		{
			if (output != null)
			{
				int idx = LinkLists.IndexOf(output);
				if (idx >= 0)
				{
					// Double-clicking an output makes it the active case.
					Case = idx;
					return true;
				}
			}
			return false;
		}

		public void AddOutput()
		{
			// Link edits are bracketed by Begin/EndUpdateLinks; the finally block always ends the
			// update and invalidates group B so Count is resynced.
			Site.BeginUpdateLinks();
			try
			{
				// Created without a name; CreateOutputNames names it along with all the others.
				ILinkList outputList = LinkLists.CreateLinkList("", -1);
				Site.LinksModified();

				CreateOutputNames();
				SetupIcons();
			}
			finally
			{
				Site.EndUpdateLinks();
				Invalidate(BGroup.B);
			}
		}
		public void RemoveOutput()
		{
			Site.BeginUpdateLinks();

			try
			{
				// Only the last output can be removed, and only when it has no links; otherwise
				// this throws. With no outputs nothing changes.
				int chkIdx = LinkLists.Count - 1;
				if (chkIdx >= 0)
				{
					if (LinkLists[chkIdx].Count == 0)
					{
						LinkLists.DeleteLinkList(LinkLists[chkIdx]);
						Site.LinksModified();

						CreateOutputNames();
						SetupIcons();
					}
					else
						throw new Exception("Out must be empty");
				}
			}
			finally
			{
				Site.EndUpdateLinks();
				Invalidate(BGroup.B);
			}
		}

		/// <summary>
		/// Shared by all switchers and looked up once; a failed lookup leaves the images null, and
		/// icons are then skipped.
		/// </summary>
		static bool triedImages;
		static Image ON, OFF;

		void SetupIcons()
		{
			if (VRenderer.DesignMode)
			{
				if (!triedImages)
				{
					triedImages = true;
					try
					{
						ON = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("AppIconsLarge.HE.YesNoYES");
						OFF = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("AppIconsLarge.HE.YesNoNO");
					}
					catch { }
				}

				if (ON != null && OFF != null)
				{
					int cnt = LinkLists.Count;
					for (int i = 0; i < cnt; i++)
						LinkLists[i].Image = i == _case ? ON : OFF;
				}
			}
		}

		void CreateOutputNames()
		{
			for (int i = 0; i < LinkLists.Count; i++)
				LinkLists[i].Name = string.Format(Zalrafen.Kernel.MetaData.Nodes.Switcher_Output_Name, i);
		}

		void GetValues()
		{
			_wrap = _Wrap.Value;
			_case = _Case.Value;

			int cnt = LinkLists.Count;
			// Wrapping maps any case into range: with 3 outputs, 7 gives 1, and -1 gives -1 % 3 =
			// -1, then 3 + -1 = 2.
			if (_wrap && cnt > 0)
			{
				_case %= cnt;
				if (_case < 0) _case = cnt + _case;
			}

			// Catches a stored case left out of range without wrap, e.g. after outputs were
			// removed, and the zero-output case.
			if (_case < 0 || _case >= cnt) _case = -1;

			SetupIcons();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				GetValues();

				// Only a change of the effective output forces the abs nodes and their reverse
				// nodes to recompute blocking.
				if (_case != lastValidated)
				{
					lastValidated = _case;
					if (absNodes != null)
					{
						absNodes.Invalidate(AbsGroup.Blocking);
						absNodes.InvalidateRevNodes();
					}
				}
			}

			// The count is updated only when group B is validated; if it changed, group b is added
			// so that bindings on Count see the change.
			if (groups.HasFlag(BGroup.B) && _Count.SetValue(LinkLists.Count))
			{
				groups |= BGroup.b;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override int GetActiveOutput() { return _case; }

		[System.ComponentModel.Localizable(false)]
		public override string GetToolTip() { return string.Format("{0} @ {1}",
			base.GetToolTip(), _case); }
	}

	#endregion
	///////////////////////////////////////////////////////////////////////////////
	#region class YesNoSwitch
	[Zalrafen.Kernel.MetaDataAttribute]
	public class YesNoSwitch : SwitcherBase, IDynamicIcon, IManagedCategories
	{
		VBoolean _Yes;

		/// <summary>
		/// Value read at the last group-A validation; GetActiveOutput and the tooltip use it.
		/// </summary>
		bool _yes;


		protected override BGroup InputGroups { get { return BGroup.A; } }

		///////////////////////////////////////////////////////////////////

		static bool triedImages;
		static Image YES, NO;

		///////////////////////////////////////////////////////////////////

		public override bool OutputDoubleClicked(ILinkList output)
		{
			if (output != null)
			{
				int idx = LinkLists.IndexOf(output);
				if (idx >= 0)
				{
					// Output index 1 is Yes, so double-clicking it sets true and double-clicking
					// No sets false.
					Yes = idx == 1;
					return true;
				}
			}
			return false;
		}

		///////////////////////////////////////////////////////////////////

		[VCategory("YesNo")]
		[VBindable]
		[Visual(VisualFlag.RepaintAll)]
		[DefaultValue(false)]
		public bool Yes
		{
			get { return _Yes.Value; }
			set { _Yes.SetValue(value); }
		}

		///////////////////////////////////////////////////////////////////
		#region Construction

		public YesNoSwitch(VSite site, string name)
			: base(site, name)
		{
			_Yes = new VBoolean(BGroup.A, this, false);

			_Yes.Favored = true;

			// Creation order fixes index 0 as No and 1 as Yes, which GetActiveOutput and the icons
			// rely on.
			LinkLists.CreateLinkList(Zalrafen.Kernel.MetaData.Nodes.YesNoSwitch_Output_Name_No, -1);
			LinkLists.CreateLinkList(Zalrafen.Kernel.MetaData.Nodes.YesNoSwitch_Output_Name_Yes, -1);

			SetupIcons();
		}

		#endregion
		///////////////////////////////////////////////////////////////////
		#region Serialize/Deserialize

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Yes);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_Yes = (VBoolean)deserializer.ReadObject();
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			SetupIcons();
			// Forces the next group-A validation to invalidate the blocking of the loaded nodes.
			lastValidated = int.MaxValue;
		}

		void SetupIcons()
		{
			if (VRenderer.DesignMode)
			{
				if (!triedImages)
				{
					triedImages = true;
					try
					{
						YES = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("AppIconsLarge.HE.YesNoYES");
						NO = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("AppIconsLarge.HE.YesNoNO");
					}
					catch { }
				}
				// Expects both outputs to exist; if the lookup failed, the images assigned are
				// null.
				LinkLists[0].Image = NO;
				LinkLists[1].Image = YES;
			}
		}

		#endregion

		/// <summary>
		/// int.MaxValue never equals 0 or 1, so the first group-A validation always invalidates
		/// blocking.
		/// </summary>
		int lastValidated = int.MaxValue;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				_yes = _Yes.Value;

				// Maps the boolean to an output index, which is compared with the last one
				// validated.
				int validIdx = _yes ? 1 : 0;

				if (validIdx != lastValidated)
				{
					lastValidated = validIdx;
					if (absNodes != null)
					{
						absNodes.Invalidate(AbsGroup.Blocking);
						absNodes.InvalidateRevNodes();
					}
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override int GetActiveOutput() { return _yes ? 1 : 0; }

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Reads the stored value rather than _yes, so the icon can show a change before the
			// next validation; the images stay null outside design mode.
			return _Yes.Value ? YES : NO;
		}

		public bool CanSort { get { return true; } }
		public string[] GetDefaultCollapsed() { return null; }

		/// <summary>
		/// Category order reported to IManagedCategories through GetSortedCats.
		/// </summary>
		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] { "YesNo", "State" };

		public string[] GetSortedCats() { return SORTED; }

		public override string GetToolTip()
		{
			string outName;

			if (_yes)
				outName = Zalrafen.Kernel.MetaData.Nodes.YesNoSwitch_Output_Name_Yes;
			else
				outName = Zalrafen.Kernel.MetaData.Nodes.YesNoSwitch_Output_Name_No;

			// The tooltip names the output selected at the last validation.
			return string.Format("{0} @ {1}", base.GetToolTip(), outName);
		}
	}
	#endregion
}
