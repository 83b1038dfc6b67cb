/*
 * Captures audio from a device input, runs it through the selected analyzer and passes the result
 * to the selected output group. Validating group A turns the site's pipe index and Ordinal into an
 * audio input pair, converts Gain from dB to a linear factor and fetches an analyzer resource with
 * that parameter set. Validating group Z reads data from that resource and hands it to the output
 * group; when the output accepts it, groups a and pg are added. PipeIndexChanged schedules group A
 * again only when the index differs from the one last used.
 */
using System;

using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Annotations;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Sound
{
	[MetaData]
	class AudioAnalysis : VComponent, IValueGenerator, IPipeIndexDependant, IManagedCategories
	{
		public AudioAnalysis(VSite site, string name)
			: base(site, name)
		{
			// Defaults are a scope analyzer and a float array output.
			Analyzer.SelectPreset<PgAnalyzerScope>(null);
			Output.SelectPreset<PgAnalysisOutFloatArray>(null);
		}

		[OrdinaryProperty(
			BGroup = BGroup.A,
			Category = "Device",
			Default = 0,
			Sort = 10)]
		[VProfile(MachineDeviceType.AudioCapture)]
		VInt32 Ordinal;

		[OrdinaryProperty(
			BGroup = BGroup.A,
			Category = "Device",
			Default = AnalysisChannels.Mid,
			Sort = 11,
			PropertyType = typeof(AnalysisChannels))]
		VInt32 Channels;

		[OrdinaryProperty(
			BGroup = BGroup.A,
			Category = "Device",
			Default = 0.0f,
			Min = -30f,
			Max = 30f,
			Unit = "dB",
			Sort = 12)]
		VSingle Gain;

		[OrdinaryProperty(
			BGroup = BGroup.A,
			Category = "Analysis")]
		[PropertyGroupOption(typeof(PgAnalyzerScope), typeof(PgAnalyzerSpectrum), typeof(PgAnalyzerVUMeter))]
		VGroupProperty<PgAnalyzerBase> Analyzer;

		[OrdinaryProperty(
			BGroup = BGroup.A,
			Category = "Analysis")]
		[PropertyGroupOption(typeof(PgAnalysisOutFloatArray), typeof(PgAnalysisOutTexture1D), typeof(PgAnalysisOutTexture2D))]
		VGroupProperty<PgAnalysisOutBase> Output;

		int? lastPipeIndex;
		protected override BGroup InputGroups => BGroup.A | BGroup.Z | BGroup.PG;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				try
				{
					int audioPair = -1;
					// Stores the index that was used, so PipeIndexChanged can tell a real change
					// from a repeat.
					var si = lastPipeIndex = Site.PipeIndex;
					// With no pipe index, or a negative one, audioPair stays -1.
					if (si.HasValue && si.Value >= 0)
                    {
						audioPair = MachineManager.LocalInternal[si].GetAudioIn(Ordinal.Value);
                    }

					// Gain in dB is clamped to ±30 and becomes an amplitude factor 10^(dB/20): 0
					// dB gives 1, -20 dB gives 0.1, +6 dB gives about 2.
					AnalyzerBasePS eps = new AnalyzerBasePS
					{
						Pair = audioPair,
						Channels = (AnalysisChannels)Channels.Value,
						Gain = (float)Math.Pow(10.0, Misc.Clamp(Gain.Value, -30.0f, 30.0f) / 20.0),
						HCCoeff = 1.0f
					};
					// ps is null when no analyzer preset is selected.
					ValueType ps = Analyzer.Value?.MakePS(ref eps);
					// The current res is passed in so the manager can reuse it.
					res = (VResAnalyzer)renderer.ResourceManager.GetResource(this, res, AnalyzerRG.Singleton, ps, device);
				}
				catch (Exception ex)
				{
					// The failure is logged and res keeps its previous value.
					VLog.Error(this, global::SR.E20403, ex, VPopup.Never);
				}
			}

			float[] analysis = null;
			if (groups.HasFlag(BGroup.Z))
			{
				bool signed = false;
				analysis = Analyzer.Value?.GetData(res, out signed);
				if (analysis != null)
				{
					// Groups a and pg are added only when an output group exists and its SetOutput
					// returns true.
					if (Output.Value?.SetOutput(renderer, analysis, signed) ?? false)
					{
						groups |= BGroup.a | BGroup.pg;
						Output.Validate(renderer, device);
					}
				}
			}

			return groups;
		}

		VResAnalyzer res;

		public void PipeIndexChanged(int? newPipeIndex)
		{
			// A null index compared with a null index counts as equal, so no invalidation happens.
			if (newPipeIndex != lastPipeIndex)
			{
				Invalidate(BGroup.A);
			}
		}

		[System.ComponentModel.Localizable(false)]
		static string[] sortedCats = { "Device", "Analyzer", "Output" };
		static string[] collapsedCats = {};

		bool IManagedCategories.CanSort
		{
			get
			{
				return true;
			}
		}

		string[] IManagedCategories.GetSortedCats()
		{
			return sortedCats;
		}

		string[] IManagedCategories.GetDefaultCollapsed()
		{
			return collapsedCats;
		}
	}
}
