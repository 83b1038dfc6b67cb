/*
 * Drives float values over time from a shared set of low-frequency oscillators. Acquire binds a
 * VSingle target to an Lfo and reuses any live instance whose ToString key matches, so oscillators
 * with equal settings share one registry entry held by weak reference. Process is called with the
 * current time. It evaluates each live oscillator once, pushes the result to all of its targets
 * through SetValueByLfo, and drops registry entries whose Lfo has been collected.
 * Serialize/Deserialize and ToString/TryParse are two persisted forms of the same five fields, and
 * Presets lists ready-made oscillators.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.CModel
{
	using IO;
	using System.Collections;

	public class Lfo
	{
		/// <summary>
		/// Registry keyed by ToString text and guarded by lock(typeof(Lfo)). Weak references let an
		/// Lfo be collected once nothing else holds it, and Process then prunes the dead key.
		/// </summary>
		static Dictionary<string, WeakReference<Lfo>> lfos = new Dictionary<string, WeakReference<Lfo>>();

		int hashCode;

		[Localizable(false)] string toString;

		/// <summary>
		/// Values driven by this oscillator. The set is created on the first AddTarget and guarded
		/// by lock(this).
		/// </summary>
		HashSet<VSingle> targets;

		/// <summary>
		/// Period index of the last Noise value sent, so Noise emits at most once per period.
		/// </summary>
		long lastPeriod;

		public LfoType Type { get; private set; }
		public float Min { get; private set; }
		public float Max { get; private set; }
		public float Duration { get; private set; }
		public float Offset { get; private set; }


		public Lfo(LfoType type, float min, float max, float duration, float offset)
		{
			this.Type = type;
			this.Min = min;
			this.Max = max;
			this.Duration = duration;
			this.Offset = offset;

			// Computed once because the fields never change after construction. Equals compares
			// the same five fields, so equal instances always get the same hash.
			hashCode = (int)(min * 2.3f + max * 4.6f + duration + 8.9f + offset * 16.1f + (int)type * 33.3f);
		}


		#region Serialization

		internal void Serialize(ISerializer serializer)
		{
			// Field order must match Deserialize: version, type as one byte, then Min, Max,
			// Duration, Offset.
			serializer.WriteVersion(1);

			serializer.Write((byte)Type);
			serializer.Write(Min);
			serializer.Write(Max);
			serializer.Write(Duration);
			serializer.Write(Offset);
		}

		internal static Lfo Deserialize(IDeserializer deserializer)
		{
			deserializer.ReadVersion(1);

			var type = (LfoType)deserializer.ReadByte();
			var min = deserializer.ReadSingle();
			var max = deserializer.ReadSingle();
			var dur = deserializer.ReadSingle();
			var offset = deserializer.ReadSingle();

			return new Lfo(type, min, max, dur, offset);
		}

		#endregion


		public override int GetHashCode()
		{
			return hashCode;
		}

		public override bool Equals(object obj)
		{
			var lfo = obj as Lfo;
			return lfo != null && lfo.Type == Type && lfo.Min == Min && lfo.Max == Max && lfo.Duration == Duration && lfo.Offset == Offset;
		}

		public override string ToString()
		{
			// Cached because Acquire uses this string as the registry key on every call. Invariant
			// culture keeps the decimal separator fixed, matching the invariant parsing in
			// TryParse.
			if (toString == null)
				toString = string.Format(CultureInfo.InvariantCulture, "lfo({0}, {1}, {2}, {3}, {4})", Type, Min, Max, Duration, Offset);

			return toString;
		}


		[Localizable(false)]
		public static Lfo Parse(string str)
		{
			if (!TryParse(str, out var lfo)) throw new FormatException();
			return lfo;
		}

		[Localizable(false)]
		public static bool TryParse(string str, out Lfo lfo)
		{
			lfo = null;
			// The prefix match ignores case but the closing parenthesis must match exactly. Null
			// input fails here.
			if (!(str?.StartsWith("lfo(", StringComparison.InvariantCultureIgnoreCase) ?? false) || !str.EndsWith(")")) return false;

			// Strips the leading "lfo(" and the trailing ")" and splits the rest at commas. Any
			// comma count other than four fails.
			var pars = str.Substring(4, str.Length - 5).Split(',');
			if (pars.Length != 5) return false;

			if (!Enum.TryParse(pars[0], true, out LfoType type)) return false;
			if (!float.TryParse(pars[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var min)) return false;
			if (!float.TryParse(pars[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var max)) return false;
			if (!float.TryParse(pars[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var dur)) return false;
			if (!float.TryParse(pars[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)) return false;

			lfo = new Lfo(type, min, max, dur, offset);

			return true;
		}

		private void AddTarget(VSingle target)
		{
			// Takes only the instance lock. Acquire calls this while already holding the registry
			// lock, which is the same lock order Process uses.
			lock (this)
			{
				if (targets == null) targets = new HashSet<VSingle>();
				targets.Add(target);
			}
		}

		private void RemoveTarget(VSingle target)
		{
			lock (this)
			{
				targets.Remove(target);
			}
		}

		public static void Acquire(VSingle target, LfoType type, float min, float max, float duration, float offset)
		{
			Acquire(target, new Lfo(type, min, max, duration, offset));
		}

		/// <summary>
		/// Does nothing if the target already has a Binding. Otherwise a live entry with the same
		/// key replaces the passed lfo, a dead entry is overwritten with it, and a missing key is
		/// added. The target is then linked in both directions.
		/// </summary>
		public static void Acquire(VSingle target, Lfo lfo)
		{
			var key = lfo.ToString();

			lock (typeof(Lfo))
			{
				if (target.Binding != null) return;

				if (lfos.TryGetValue(key, out var lfoRef))
				{
					// Reuses the shared instance so that one evaluation serves every target with
					// the same settings.
					if (lfoRef.TryGetTarget(out Lfo vLfo)) lfo = vLfo;
					else lfos[key] = new WeakReference<Lfo>(lfo);
				}
				else
				{
					lfos.Add(key, new WeakReference<Lfo>(lfo));
				}

				target.SetLfo(lfo);
				lfo.AddTarget(target);
			}
		}

		public static void Release(VSingle target, Lfo lfo)
		{
			// Only the target set changes. The registry entry stays until the Lfo is collected and
			// Process removes it.
			if (target != null && lfo != null) lfo.RemoveTarget(target);
		}

		/// <summary>
		/// clusterTime seeds Noise. time must be in the same unit as Duration because it sets the
		/// phase.
		/// </summary>
		public static void Process(ulong clusterTime, double time)
		{
			lock (typeof(Lfo))
			{
				if (lfos.Count == 0) return;

				// Keys of collected entries are gathered here and removed after the loop, because
				// the dictionary cannot change while it is being enumerated.
				var clear = (List<string>)null;

				foreach (var pair in lfos)
				{
					if (pair.Value.TryGetTarget(out Lfo lfo))
					{
						lfo.ProcessInternal(clusterTime, time);
					}
					else
					{
						if (clear == null) clear = new List<string>();
						clear.Add(pair.Key);
					}
				}


				if (clear != null)
				{
					foreach (var c in clear)
					{
						lfos.Remove(c);
					}
				}
			}
		}

		private void ProcessInternal(ulong clusterTime, double time)
		{
			double val;

			lock (this)
			{
				// With no targets nothing is computed, so Noise also keeps its lastPeriod.
				if (targets?.Count > 0)
				{
					var type = Type;
					var duration = (double)Duration;
					var min = (double)Min;
					var max = (double)Max;
					var span = max - min;
					// Phase in [0,1) is (time+Offset) modulo Duration, divided by Duration; a
					// Duration of 0 or less pins it at 0. Example: time 2.25, Offset 0, Duration 1
					// gives 0.25. C# % keeps the sign of the dividend, so a negative time+Offset
					// gives a negative phase.
					var phase = (duration <= 0.0) ? (0.0) : (((time + Offset) % duration) / duration);

					switch (Type)
					{
						case LfoType.ConstMin: val = min; break;
						case LfoType.ConstMax: val = max; break;
						// With Min 0 and Max 100 at phase 0.25: sin(π/2)=1, so (1+1)/2*100 = 100.
						// Cosine gives (0+1)/2*100 = 50 at the same phase.
						case LfoType.Sine: val = ((Math.Sin(Math.PI * 2.0 * (phase)) + 1.0) / 2.0) * span + min; break;
						// Half a sine per period: Min at both ends of the period and Max at phase
						// 0.5.
						case LfoType.HalfSine: val = Math.Sin(Math.PI * (phase)) * span + min; break;
						case LfoType.Cosine: val = ((Math.Cos(Math.PI * 2.0 * (phase)) + 1.0) / 2.0) * span + min; break;
						// Falls from Max at phase 0 towards Min at the end of the period.
						case LfoType.HalfCosine: val = ((Math.Cos(Math.PI * (phase)) + 1.0) / 2.0) * span + min; break;
						// Min at phase 0, Max at 0.5, then back to Min. With Min 0 and Max 100,
						// phase 0.25 gives 50.
						case LfoType.Triangle: val = (1.0 - Math.Abs(phase - 0.5) * 2.0) * span + min; break;
						case LfoType.Linear: val = (phase) * span + min; break;
						// Min for the first half of the period and Max for the second half.
						case LfoType.Sqare: val = (phase < 0.5) ? min : max; break;
						case LfoType.Noise:
							// Index of the current whole period, without Offset applied. A
							// Duration of 0 or less gives the constant -1.
							var period = (duration <= 0.0) ? (-1L) : ((long)Math.Floor(time / duration));
							if (lastPeriod != period)
							{
								// A new value is drawn only when the period index changes.
								// Otherwise the method returns without touching the targets, which
								// keep their previous value.
								val = RandomMurMur.Get(clusterTime, hashCode) * span + min;
								lastPeriod = period;
							}
							else return;
							break;
						case LfoType.Infinite:
							// Not wrapped, so the value rises by span every Duration without
							// limit. Example: Min 0, Max 360, Duration 1 gives 720 at time 2.
							if (duration != 0.0) val = ((time + Offset) / duration) * span + min;
							else val = 0.0;
							break;
						default: val = min; break;
					}

					// The value is computed in double and handed to the targets as float.
					foreach (var vSingle in targets) vSingle.SetValueByLfo((float)val);
				}
			}
		}


		[Localizable(false)]
		internal static IEnumerable<KeyValuePair<string, Lfo>> Presets()
		{
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_SawTooth:Linear 1", new Lfo(LfoType.Linear, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_SawTooth:Linear 100", new Lfo(LfoType.Linear, 0.0f, 100.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_RotateCW:Linear -360 (Rotate CW)", new Lfo(LfoType.Linear, 0.0f, -360.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_RotateCCW:Linear 360 (Rotate CCW)", new Lfo(LfoType.Linear, 0.0f, 360.0f, 1.0f, 0));

			// A "-" key with a null Lfo marks a break between groups of presets, so callers must
			// allow a null value.
			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Triangle:Triangle 1", new Lfo(LfoType.Triangle, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Triangle:Triangle 100", new Lfo(LfoType.Triangle, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Sine:Sine 1", new Lfo(LfoType.Sine, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Sine:Sine 100", new Lfo(LfoType.Sine, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Halfsine:Half Sine 1", new Lfo(LfoType.HalfSine, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Halfsine:Half Sine 100", new Lfo(LfoType.HalfSine, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Cosine:Cosine 1", new Lfo(LfoType.Cosine, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Cosine:Cosine 100", new Lfo(LfoType.Cosine, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Halfcosine:Half Cosine 1", new Lfo(LfoType.HalfCosine, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Halfcosine:Half Cosine 100", new Lfo(LfoType.HalfCosine, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Random:Noise 1", new Lfo(LfoType.Noise, 0.0f, 1.0f, 1.0f, 0));
			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Random:Noise 100", new Lfo(LfoType.Noise, 0.0f, 100.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("-", null);

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Alternate:Alternate 1", new Lfo(LfoType.Sqare, 0.0f, 1.0f, 1.0f, 0));

			yield return new KeyValuePair<string, Lfo>("AppIcons.PropertyEditor.LFO_Infinite:Infinite 1", new Lfo(LfoType.Infinite, 0.0f, 1.0f, 1.0f, 0));
		}
	}
}
