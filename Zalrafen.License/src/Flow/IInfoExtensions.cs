using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Zalrafen.License.Flow
{
	/// <summary>
	/// The licence flow: the parts of the program (IInfo) register and report how much of a
	/// detail they use; the licensed amount comes from LicInfo's state. LicInfo holds no
	/// per-detail amounts, so a detail counts as licensed only where LicInfo's state names it
	/// (Full: a full licence; UnknownlicensePLE: PLE mode; NoLicensePipeTable: no licence at all);
	/// every other detail is not licensed (licensed amount 0).
	/// </summary>
	public static class IInfoExtensions
	{
		sealed class Reporter
		{
			public IInfo Info;
			public Dictionary<LicDetail, Func<int>> Readers = new Dictionary<LicDetail, Func<int>>();
		}

		static readonly object sync = new object();
		static readonly List<Reporter> reporters = new List<Reporter>();
		static readonly Dictionary<LicDetail, int> used = new Dictionary<LicDetail, int>();
		static EventHandler<ExceedEventArgs> exceedChanged;

		static int LicensedAmount(LicDetail detail)
		{
			switch (detail)
			{
				case LicDetail.Full:
					return LicInfo.FullMode ? 1 : 0;
				case LicDetail.UnknownlicensePLE:
					return LicInfo.PLE ? 1 : 0;
				case LicDetail.NoLicensePipeTable:
					return LicInfo.Edition == LicEdition.None ? 1 : 0;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Registers a reporter for the details it is responsible for.
		/// </summary>
		public static void RegisterMe<T>(this T info) where T : IInfo
		{
			var r = new Reporter { Info = info };
			var thisExp = Expression.Constant(info, info.GetType());
			foreach (var d in info.ResponsibleFor() ?? Enumerable.Empty<LicDetail>())
			{
				var exp = info.Cat(null, thisExp, d);
				if (exp != null)
					r.Readers[d] = Expression.Lambda<Func<int>>(exp).Compile();
			}
			lock (sync)
				reporters.Add(r);
		}

		public static void RegisterToExceedChange(DetailsCopy details, EventHandler<ExceedEventArgs> handler)
		{
			lock (sync)
				exceedChanged += handler;
		}

		static int ReadUsed(LicDetail detail)
		{
			int sum = 0;
			Reporter[] all;
			lock (sync)
				all = reporters.ToArray();
			foreach (var r in all)
			{
				Func<int> read;
				if (r.Readers.TryGetValue(detail, out read))
					sum += read();
			}
			return sum;
		}

		/// <summary>
		/// Reads again how much of detail is in use. Returns true when the detail is not exceeded;
		/// a detail that becomes exceeded is announced to the RegisterToExceedChange handlers.
		/// </summary>
		public static bool UpdateIsNotExceeded(this IInfo info, LicDetail detail)
		{
			int now = ReadUsed(detail);
			int licensed = LicensedAmount(detail);
			bool wasExceeded;
			lock (sync)
			{
				int before;
				wasExceeded = used.TryGetValue(detail, out before) && before > licensed;
				used[detail] = now;
			}
			bool exceeded = now > licensed;
			if (exceeded && !wasExceeded)
			{
				var h = exceedChanged;
				if (h != null)
					h(info, new ExceedEventArgs(new LicDetailValues(detail, new LicValues { Licensed = licensed, Used = now })));
			}
			return !exceeded;
		}

		/// <summary>
		/// Updates the detail and answers whether the feature may work: it must be licensed and not
		/// exceeded.
		/// </summary>
		public static bool UpdateIsWorking(this IInfo info, LicDetail detail)
		{
			return UpdateIsNotExceeded(info, detail) && IsLicensed(detail);
		}

		public static LicValues GetLicValues(this LicDetail detail)
		{
			int u;
			lock (sync)
				used.TryGetValue(detail, out u);
			return new LicValues { Licensed = LicensedAmount(detail), Used = u };
		}

		public static bool IsLicensed(this LicDetail detail)
		{
			return LicensedAmount(detail) > 0;
		}

		/// <summary>
		/// True when the feature is not licensed, so the program points the user at it.
		/// </summary>
		public static bool MustAdvertise(this LicDetail detail)
		{
			return !IsLicensed(detail);
		}

		public static bool ShouldStopWorking(this LicDetail detail, int count)
		{
			return count > LicensedAmount(detail);
		}

		/// <summary>
		/// The symptom that using count of detail would cause: Blocking for the hard scene limits,
		/// LimitExceeded for the other details, None within the licensed amount.
		/// </summary>
		public static LicSymptom WouldCauseSymptom(this LicDetail detail, int count)
		{
			if (count <= LicensedAmount(detail))
				return LicSymptom.None;
			return detail == LicDetail.MaxScene_LowLevelNodes ? LicSymptom.Blocking : LicSymptom.LimitExceeded;
		}

		public static string GetExceededMessage(this LicDetail detail, int count)
		{
			return string.Format("License limit of {0} exceeded: {1} used, {2} licensed.", detail, count, LicensedAmount(detail));
		}

		public static bool IsActive(LicSymptom symptom)
		{
			switch (symptom)
			{
				case LicSymptom.LIC_NoVideo:
					return LicInfo.Edition == LicEdition.None;
				case LicSymptom.W_LockedTrial:
					return LicInfo.TempMode && LicInfo.TempTimeLeft <= TimeSpan.Zero;
				case LicSymptom.Machine1:
				case LicSymptom.LimitExceeded:
					return Snapshot(false).Any(v => v.Values.IsExceeded);
				default:
					return false;
			}
		}

		internal static List<LicDetailValues> Snapshot(bool update)
		{
			var details = new List<LicDetail>();
			lock (sync)
			{
				foreach (var r in reporters)
					foreach (var d in r.Readers.Keys)
						if (!details.Contains(d))
							details.Add(d);
			}
			if (update)
				foreach (var d in details)
				{
					int now = ReadUsed(d);
					lock (sync)
						used[d] = now;
				}
			return details.Select(d => new LicDetailValues(d, GetLicValues(d))).ToList();
		}

		public static IEnumerable<LicDetailValues> GetExceeded(IEnumerable<LicDetailValues> values)
		{
			return values.Where(v => v.Values.IsExceeded).ToList();
		}

		/// <summary>
		/// The address of a page that solves the given licence issues. No such address is
		/// configured in this version, so the answer is null.
		/// </summary>
		public static Uri GetSolveLicenseIssuesUri(IEnumerable<LicDetailValues> values, string source)
		{
			return null;
		}
	}
}
