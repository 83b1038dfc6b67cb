/*
 * Describes multisampling choices. FSMS is a sample-quality value with three named presets, and
 * its equality and hash depend only on Quality. MultisamplingMode bundles a display name, a sample
 * count, a Direct3D9 multisample type and a quality level.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

using System.Resources;

using Microsoft.Win32.SafeHandles;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Wic;
using Atalasoft.Imaging.Codec;

using SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
	public class FSMS
	{
		public static readonly FSMS NONE = new FSMS("None", 0);
		public static readonly FSMS MEDIUM = new FSMS("Medium", -1);
		public static readonly FSMS BEST = new FSMS("Best", -2);

		public string Text;
		public int Quality;

		/// <summary>
		/// Instances built here have no text, so ToString prints the count; for example, new
		/// FSMS(4) gives "4 Samples".
		/// </summary>
		public FSMS(int quality)
		{
			Text = null;
			Quality = quality;
		}

		private FSMS(string text, int quality)
		{
			Text = text;
			Quality = quality;
		}

		public bool Compare(int quality)
		{
			return Quality == quality;
		}

		public override string ToString()
		{
			if (Text == null) return String.Format("{0} Samples", Quality);
			return Text;
		}

		public override bool Equals(object obj)
		{
			FSMS other = obj as FSMS;
			// Text is ignored, so new FSMS(0) equals NONE.
			if (other != null) return other.Quality == Quality;
			return false;
		}

		public override int GetHashCode()
		{
			// The hash matches Equals because it also uses Quality alone.
			return Quality;
		}
	}

	public struct MultisamplingMode
	{
		public string Name;
		public int Samples;
		public SlimDX.Direct3D9.MultisampleType SampleType;
		public int Quality;

		public MultisamplingMode(string name, int samples, SlimDX.Direct3D9.MultisampleType sampleType, int quality)
		{
			Name = name;
			Samples = samples;
			SampleType = sampleType;
			Quality = quality;
		}
	}
}
