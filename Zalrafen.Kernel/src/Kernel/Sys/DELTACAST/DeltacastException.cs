/*
 * Exception type for board failures that keeps the native error code next to a readable message.
 */
using System;
using Zalrafen.Kernel.Sys.DELTACAST;

namespace Zalrafen.Kernel.Sys.DELTACAST
{
	public class DeltacastException : Exception
	{
		/// <summary>
		/// Holds NOCODE when the exception was built from a plain message.
		/// </summary>
		ErrorCode err;

		/// <summary>
		/// Maps each known native error code to fixed English text. Any code not listed falls to
		/// the default branch, which includes the numeric value; for example, an unlisted code 999
		/// reads "Unknown VHD_ERRORCODE 999".
		/// </summary>
		public static string GetErrorText(ErrorCode err)
		{
			switch (err)
			{
				case ErrorCode.NOCODE: return "No error code available";
				case ErrorCode.NOERROR: return "No error";
				case ErrorCode.FATAL_ERR: return "Fatal error occurred (should re-install)";
				case ErrorCode.ERROR: return "Operation failed (undefined error)";
				case ErrorCode.NO_MORE_RSRC: return "Not enough resource to complete the operation";
				case ErrorCode.NOT_IMPLEMENTED: return "Not implemented yet";
				case ErrorCode.NOT_FOUND: return "Required element was not found";
				case ErrorCode.BAD_PARAMETER: return "Bad argument value";
				case ErrorCode.BAD_POINTER: return "Invalid pointer";
				case ErrorCode.BAD_HANDLE: return "Invalid handle";
				case ErrorCode.BAD_INDEX: return "Invalid property index";
				case ErrorCode.BAD_STREAM: return "Invalid stream or invalid stream type";
				case ErrorCode.RSRC_LOCKED: return "Resource is currently locked";
				case ErrorCode.BRD_ERROR: return "Board is not available";
				case ErrorCode.BRD_INCOHERENCE: return "Incoherent board state or register value";
				case ErrorCode.DRV_INCOHERENCE: return "Incoherent driver state";
				case ErrorCode.LIB_INCOHERENCE: return "Incoherent library state";
				case ErrorCode.CONFIG_LOCKED: return "Configuration is locked";
				case ErrorCode.ALREADY_USED_CHN: return "Requested channel is already used";
				case ErrorCode.ALREADY_USED_STRM: return "Requested stream is already used";
				case ErrorCode.RDONLY_PROPERTY: return "Property is read-only";
				case ErrorCode.OFFLINEONLY_PROPERTY: return "Property is off line-only";
				case ErrorCode.TX_PROPERTY: return "Property is of TX streams";
				case ErrorCode.TIMEOUT: return "Time-out occurred";
				case ErrorCode.NOT_RUNNING_STREAM: return "Stream is not running";
				case ErrorCode.SIGNAL_ERR: return "Bad input signal, or unsupported standard";
				case ErrorCode.GENLOCK_ERR: return "Bad genlock signal, or unsupported standard";
				case ErrorCode.ALREADY_LOCK: return "Frame already locked";
				case ErrorCode.ALREADY_UNLOCK: return "Frame already unlocked";
				case ErrorCode.MASTER_CLOCK_OPENED_ERROR: return "Selected video standard is incompatible with running clock system";
				case ErrorCode.ANC_LINE_EMPTY: return "ANC line is empty";
				case ErrorCode.ANC_LINE_FULL: return "ANC line is full";
				case ErrorCode.BUFFER_TOO_SMALL: return "Buffer too small";
				case ErrorCode.NO_VALID_ANC: return "Received ANC aren't standard";
				case ErrorCode.INVALID_CONFIG: return "Invalid configuration";
				case ErrorCode.BAD_FIRMWARE: return "The loaded firmware is not compatible with the installed driver";
				case ErrorCode.BAD_LIBVHD_VERSION: return "The loaded VideomasterHD library is not compatible with the installed driver";
				default: return String.Format("Unknown VHD_ERRORCODE {0}", (int)err);
			}
		}

		public ErrorCode ErrorCode { get { return err; } }

		/// <summary>
		/// Used for failures detected in managed code, such as a missing key board, so no native
		/// code applies.
		/// </summary>
		public DeltacastException(string message)
			: base(message)
		{
			this.err = ErrorCode.NOCODE;
		}

		/// <summary>
		/// The message is just the text for the code.
		/// </summary>
		public DeltacastException(ErrorCode err)
			: base(GetErrorText(err))
		{
			this.err = err;
		}

		/// <summary>
		/// Prefixes the operation name. For example, a message of "OpenBoard" with BAD_HANDLE reads
		/// "OpenBoard failed: Invalid handle".
		/// </summary>
		public DeltacastException(ErrorCode err, string message)
			: base(String.Format("{0} failed: {1}", message, GetErrorText(err)))
		{
			this.err = err;
		}
	}
}
