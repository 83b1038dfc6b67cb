using System;
using System.Text;

namespace Zalrafen.Kernel
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The exception as the user reads it: the title (if any), then the message of the
		/// exception and of each inner exception, one a line, without stack traces.
		/// </summary>
		public static string PresentForUser(this Exception ex, string title)
		{
			var sb = new StringBuilder();
			if (!string.IsNullOrEmpty(title))
				sb.Append(title);
			for (var e = ex; e != null; e = e.InnerException)
			{
				if (e is System.Reflection.TargetInvocationException && e.InnerException != null)
					continue;
				if (sb.Length > 0)
					sb.Append('\n');
				sb.Append(e.Message);
			}
			return sb.ToString();
		}
	}
}
