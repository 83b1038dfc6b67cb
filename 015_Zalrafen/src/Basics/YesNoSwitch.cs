/*
 * A two-way switcher whose output links are "No" at index 0 and "Yes" at index 1, in the order the
 * constructor creates them. GetActiveOutput picks the link from the Yes value cached by the last
 * Proc validation. A change of that value invalidates absNodes and their reverse nodes. Icons for
 * both states are loaded once per process and used both for the links and for the dynamic class
 * icon.
 */
namespace Zalrafen.Basics
{
    using ex = Zalrafen.Kernel.Sys.VAbort;

	using System;
	using System.Drawing;
	using System.Reflection;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Runtime.Serialization;
	using System.Security.Permissions;

    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Sys.LS;
    using Zalrafen.Kernel.Sys.CS;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Gfx.Media;
    using Zalrafen.Kernel.Gfx.Anim;
    using Zalrafen.Kernel.Gfx.FX;
    using Zalrafen.Kernel.IO;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;


	[ClassIconAttribute("Icons.YesNo.png", "Zalrafen.Nodes.Design")]
	[Category("World")]
	[VToolBoxItem("YesNo", "", "Icons.YesNo.png", "Zalrafen.Nodes.Design", 
			  BaseItem = typeof(SwitcherBase), ParentItem = typeof(SwitcherBase))]
	public class YesNoSwitch : SwitcherBase,IDynamicIcon, IManagedCategories

	{
		/// <summary>
		/// Shared by all instances and set before loading, so a failed load is never retried and
		/// YES and NO stay null.
		/// </summary>
		static bool triedImages;
		static Image YES, NO;

		bool _yes = false;
		private VBoolean _Yes;

		protected override BGroup InputGroups { get { return BGroup.Proc; } }

		/// <summary>
		/// Double-clicking an output link selects it: index 1 sets Yes and index 0 clears it; an
		/// output not in LinkLists returns false.
		/// </summary>
		override public bool OutputDoubleClicked(ILinkList output)
		{
			if (output != null)
			{
				int i = LinkLists.IndexOf(output);
				if (i >= 0)
				{
					Yes = (i == 1);
					return true;
				}
			}
			return false;
		}

		[Category("YesNo")]
		[VBindableAttribute]
		[DefaultValue(false)]
		[Visual(VisualFlag.NewLine | VisualFlag.Width | VisualFlag.Button)]
		public bool Yes
		{ 
			get { return _Yes.Value; }
			set { _Yes.SetValue(value); } 
		}

		public YesNoSwitch( VSite site, string name )
			: base(site, name)
		{
			_Yes = new VBoolean(BGroup.Proc, this, false);
			_Yes.Favored = true;

			LinkLists.CreateLinkList("No");
			LinkLists.CreateLinkList("Yes");

			// Also called from OnDeserialization, so loaded instances get the link images too.
			SetupIcons();
		
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize (serializer, context);

			serializer.WriteVersion(1);
			serializer.Write(_Yes);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize (deserializer, context);

			deserializer.ReadVersion(1);
			_Yes = (VBoolean)deserializer.ReadObject();

		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization (sender);
			SetupIcons();
			// Resetting to the sentinel makes the first validation after loading count as a
			// change.
			lastValidated = int.MaxValue;
		}

		private void SetupIcons()
		{
			if (!triedImages)
			{
				triedImages = true;
				try 
				{
					YES = Image.FromStream(Assembly.Load("Zalrafen.Nodes.Design").GetManifestResourceStream("Icons.YesNoYES.png"));
					NO = Image.FromStream(Assembly.Load("Zalrafen.Nodes.Design").GetManifestResourceStream("Icons.YesNoNO.png"));

				} catch { }
			}

			LinkLists[0].Image = NO;
			LinkLists[1].Image = YES;
		}

		/// <summary>
		/// int.MaxValue is neither 0 nor 1, so the first Proc validation always invalidates
		/// absNodes.
		/// </summary>
		int lastValidated = int.MaxValue;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{

			if ((groups & BGroup.Proc) != 0)
			{
				// Cached for GetActiveOutput, so the active output matches the last validated
				// state.
				_yes = _Yes.Value;
				int val = _yes?1:0;
				if (val != lastValidated)
				{
					lastValidated = val;
					if (absNodes != null) 
					{
						absNodes.Invalidate(AbsGroup.Changed);
						absNodes.InvalidateRevNodes();
					}
				}
			}
			return base.ValidateComponent2 (renderer, device, groups);
		}


		protected override int GetActiveOutput()
		{
			if (!_yes)
				return 0;

			return 1;
		}



		#region IDynamicIcon Members
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Reads _Yes directly rather than the cached _yes, so the icon can show a value that
			// is not yet validated.
			if (!_Yes.Value)
				return NO;

			return YES;
		}

		#endregion

		#region IManagedCategories Members

		public bool CanSort { get { return true; } }

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		/// <summary>
		/// Category order: YesNo first, then State.
		/// </summary>
		public string[] GetSortedCats()
		{
			string[] ret = new string[2];
			ret[0] = "YesNo";
			ret[1] = "State";

			return ret;
		}

		#endregion
	}
}
