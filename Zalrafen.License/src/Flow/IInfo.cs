using System.Collections.Generic;
using System.Linq.Expressions;

namespace Zalrafen.License.Flow
{
	/// <summary>
	/// A part of the program that reports how much of some licensed details it uses. Cat returns
	/// an expression (of type int) that reads the amount of detail in use from thisExp, or null
	/// when inExp already holds one.
	/// </summary>
	public interface IInfo
	{
		IEnumerable<LicDetail> ResponsibleFor();
		Expression Cat(Expression inExp, Expression thisExp, LicDetail detail);
	}

	/// <summary>
	/// A node whose work needs a licensed detail.
	/// </summary>
	public interface ILicensedObject
	{
		LicDetail LicenseDetail { get; }
	}

	/// <summary>
	/// The licensed and the used amount of a detail.
	/// </summary>
	public sealed class LicValues
	{
		public int Licensed { get; internal set; }
		public int Used { get; internal set; }
		public bool IsExceeded => Used > Licensed;
	}

	/// <summary>
	/// A detail with its values.
	/// </summary>
	public sealed class LicDetailValues
	{
		public LicDetail Detail { get; }
		public LicValues Values { get; }

		public LicDetailValues(LicDetail detail, LicValues values)
		{
			Detail = detail;
			Values = values;
		}

		public string GetExceededMessage() => IInfoExtensions.GetExceededMessage(Detail, Values.Used);
	}

	/// <summary>
	/// Raised when a detail becomes exceeded; ExceededDetail is null when all details should be
	/// looked at.
	/// </summary>
	public class ExceedEventArgs : System.EventArgs
	{
		public LicDetailValues ExceededDetail { get; }

		public ExceedEventArgs(LicDetailValues exceededDetail)
		{
			ExceededDetail = exceededDetail;
		}
	}

	/// <summary>
	/// A copy of the values of every reported detail, taken at Create.
	/// </summary>
	public sealed class DetailsCopy
	{
		readonly List<LicDetailValues> values;

		DetailsCopy(List<LicDetailValues> values)
		{
			this.values = values;
		}

		/// <summary>
		/// With update set, every reporter is asked again before the copy is taken.
		/// </summary>
		public static DetailsCopy Create(bool update)
		{
			return new DetailsCopy(IInfoExtensions.Snapshot(update));
		}

		public IEnumerable<LicDetailValues> GetDetailValues() => values;
	}
}
