/*
 * Holds one problem found by a check as a severity and a message that never change, and prints
 * them as "Severity: Message".
 */
namespace Zalrafen.Config
{
	public enum ConfigValidationSeverity { Warning, Error, Fatal }

	/// <summary>A problem found while checking a configuration against the machine.</summary>
	public class ConfigValidationIssue
	{
		public ConfigValidationIssue(ConfigValidationSeverity severity, string message)
		{
			Severity = severity;
			Message = message;
		}

		public ConfigValidationSeverity Severity { get; }
		public string Message { get; }
		/// <summary>
		/// This is an exact match, so a Fatal issue reports IsError false; callers that want errors
		/// and worse must check both properties.
		/// </summary>
		public bool IsError => Severity == ConfigValidationSeverity.Error;
		public bool IsFatal => Severity == ConfigValidationSeverity.Fatal;

		public override string ToString() => Severity + ": " + Message;
	}
}
