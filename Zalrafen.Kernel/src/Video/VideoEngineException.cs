/*
 * Exception types for video engine errors. InternalVideoEngineException derives from
 * VideoEngineException, so a catch of the base type handles both.
 */
using System;

namespace Zalrafen.Video
{
	public class VideoEngineException : Exception
	{
		public VideoEngineException() : base() { }
		public VideoEngineException(string message) : base(message) { }
		public VideoEngineException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// Offers the same three constructor forms as Exception.
	/// </summary>
	public class InternalVideoEngineException : VideoEngineException
	{
		public InternalVideoEngineException() : base() { }
		public InternalVideoEngineException(string message) : base(message) { }
		public InternalVideoEngineException(string message, Exception innerException) : base(message, innerException) { }
	}
}
