/*
 * Operator choices for each output type; each value is stored as an integer in an output's
 * operator property and chosen by a switch in that output's Validate, with Index (0) as the
 * starting value.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	public partial class MultiSwitcher
	{
		public enum OpSingle
		{
			Index=0,
			LastChanged,
			Sum,
			Min,
			Max,
			Average,
		}

		public enum OpDouble
		{
			Index=0,
			LastChanged,
			Sum,
			Min,
			Max,
			Average,
		}

		public enum OpInt32
		{
			Index=0,
			LastChanged,
			Sum,
			Min,
			Max,
			Average,
			AverageFloor,
			AverageCeiling,
		}

		public enum OpBoolean
		{
			Index=0,
			LastChanged,
			AllOn,
			AllOff,
			AnyOn,
			AnyOff,
			SingleOn,
			SingleOff,
		}

		public enum OpString
		{
			Index=0,
			LastChanged,
			Concat,
			Longest,
			Shortest,
			FirstNonEmpty,
			FirstNonEmptyTrimmed,
		}

		/// <summary>
		/// Index is the only event operator.
		/// </summary>
		public enum OpEvent
		{
			Index=0,
		}

		public enum OpTexture
		{
			Index=0,
			FirstValid,
		}
	}
}
