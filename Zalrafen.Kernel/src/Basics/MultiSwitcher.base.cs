/*
 * Adds and removes outputs and inputs and maps an output's position to its letters and BGroups.
 * Outputs are added and removed at the end, and each new output copies the first output's input
 * count, so adding or removing an input touches all outputs at once. Each structural change
 * invalidates all input groups plus I, so the outputs are re-evaluated and the count properties
 * refreshed.
 */
using System;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	public partial class MultiSwitcher
	{
		bool IManagedCategories.CanSort
		{
			get { return true; }
		}

		string[] IManagedCategories.GetSortedCats()
		{
			return new[] { "Switcher" };
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return null;
		}

		#region Outputs

		/// <summary>
		/// 26 is the number of letters A to Z used for output names.
		/// </summary>
		public bool CanAddOutput()
		{
			return this.outputs != null && this.outputs.Count < 26;
		}

		public void AddOutput(MultiSwitcherOutputTypes t)
		{
			OutputBase o = null;

			switch (t)
			{
				case MultiSwitcherOutputTypes.Single:
					o = new OutputSingle(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.Double:
					o = new OutputDouble(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.Integer:
					o = new OutputInt32(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.Boolean:
					o = new OutputBoolean(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.String:
					o = new OutputString(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.Event:
					o = new OutputEvent(this, this.outputs.Count);
					break;
				case MultiSwitcherOutputTypes.Texture:
					o = new OutputTexture(this, this.outputs.Count);
					break;
			}

			if (o != null)
			{
				// Later outputs copy the first output's input count, e.g. with 4 inputs on output
				// A, a new output B also gets 4.
				if (this.outputs.Count == 0)
				{
					// First output must have 2 inputs
					o.AddInput();
					o.AddInput();
					this.outputs.Add(o);
				}
				else
				{
					int s = this.outputs[0].InputCount;
					for (int i = 0; i < s; i++)
					{
						o.AddInput();
					}
					this.outputs.Add(o);
				}
				this.Invalidate(this.InputGroups | BGroup.I);
			}
		}

		public bool CanRemoveOutput()
		{
			return this.outputs.Count > 0;
		}

		public void RemoveOutput()
		{
			int outputCount = this.outputs.Count;
			if (outputCount > 0)
			{
				this.outputs[outputCount-1].Dispose();
				this.outputs.RemoveAt(outputCount-1);
				this.Invalidate(this.InputGroups | BGroup.I);
			}
		}

		#endregion // Outputs

		#region Inputs

		/// <summary>
		/// Only the first output is checked because all outputs share its count; 100 matches the
		/// per-output cap.
		/// </summary>
		public bool CanAddInput()
		{
			return (this.outputs.Count > 0 && this.outputs[0].InputCount < 100);
		}

		public void AddInput()
		{
			if (this.CanAddInput())
			{
				foreach (var o in this.outputs)
				{
					o.AddInput();
				}
			}
			this.Invalidate(this.InputGroups | BGroup.I);
		}

		public bool CanRemoveInput()
		{
			// Keeps at least two inputs, the count every first output starts with.
			return this.outputs.Count > 0 && this.outputs[0].InputCount > 2;
		}

		public void RemoveInput()
		{
			if (this.CanRemoveInput())
			{
				foreach (var o in this.outputs)
				{
					o.RemoveInput();
				}
			}
			this.Invalidate(this.InputGroups | BGroup.I);
		}

		#endregion // Inputs


		#region Helper Methods

		/// <summary>
		/// Only eight groups per side exist, so positions wrap with &amp; 7: outputs 0, 8, 16 and
		/// 24 all share A and a and are validated together.
		/// </summary>
		static BGroup[] INPUT_GROUPS = new BGroup[] { BGroup.A, BGroup.B, BGroup.C, BGroup.D, BGroup.E, BGroup.F, BGroup.G, BGroup.H };
		static BGroup[] OUTPUT_GROUPS = new BGroup[] { BGroup.a, BGroup.b, BGroup.c, BGroup.d, BGroup.e, BGroup.f, BGroup.g, BGroup.h };

		internal static string GetInputCategory(int index)
		{
			// Position 0 gives A and 2 gives C; the same letter names the output and prefixes its
			// inputs and operator.
			return string.Format("{0}", (char)('A' + index));
		}

		internal static string GetOutputCategory(int index)
		{
			return "Output";
		}

		internal static string GetOperatorPropertyName(int index)
		{
			return string.Format("{0}Operation", (char)('A' + index));
		}

		internal static string GetInputName(int index, int inputIndex)
		{
			// Two-digit input number: output 1, input 5 gives B05.
			return string.Format("{0}{1:00}", (char)('A' + index), inputIndex);
		}

		internal static BGroup GetInputBGroup(int index)
		{
			return INPUT_GROUPS[index & 7];
		}

		internal static string GetOutputName(int index)
		{
			return string.Format("{0}", (char)('A' + index));
		}

		internal static BGroup GetOutputBGroup(int index)
		{
			return OUTPUT_GROUPS[index & 7];
		}

		#endregion // Helper Methods
	}
}
