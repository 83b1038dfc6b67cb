/*
 * Turns a COMException into an exception whose message comes from a fixed table that maps 32-bit
 * error codes to a symbolic name and a description. The nested item class keeps that table in a
 * static Hashtable keyed by the code as an int. Its static constructor fills the table once,
 * before the first lookup, and GetMessage is the only reader. For a code whose upper 16 bits are
 * 0xe30d, GetMessage first tries to split it into two table codes and join both descriptions.
 * Otherwise, or when the first half has no entry, it looks up the whole code. When no usable entry
 * is found, the COMException's own Message is used, and the COMException is always kept as the
 * inner exception.
 */
using System;
using System.Collections;

namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// Exception type raised in place of a COMException. The only constructor requires one, and the
	/// message is computed from its ErrorCode before the base Exception is built. The COMException
	/// is passed on as InnerException, so callers can still read the original HRESULT and text
	/// through it even when the table supplied the message.
	/// </summary>
	public class MvException : System.Exception
	{
		/// <summary>
		/// One table entry: the code as a signed int, its symbolic name and its description. The
		/// class is private, so entries are reachable only through Get from within MvException.
		/// Instances are created solely by the static constructor's array, and neither class writes
		/// the public fields after construction.
		/// </summary>
		private class MvErrorItem
		{
			/// <summary>
			/// Symbolic name with its padding trimmed; it appears last inside the parentheses of
			/// ToString. It is not part of the lookup key, so two entries may share a name without
			/// conflict.
			/// </summary>
			public string name;
			/// <summary>
			/// Both the lookup key and the hex value shown by ToString. It is stored as int, the
			/// same type as COMException.ErrorCode, so Get receives exactly the bit pattern the COM
			/// layer reports; for example, 0x89998FFF is held as -1986424833.
			/// </summary>
			public int code;
			/// <summary>
			/// Description text, trimmed. It leads the string built by ToString and becomes the
			/// exception message.
			/// </summary>
			public string desc;

            /// <summary>
            /// Maps boxed Int32 codes to MvErrorItem instances. As a static field initializer it
            /// runs before the static constructor body, so the table already exists when AddItems
            /// fills it. Only AddItems writes to it, and only from the static constructor, so after
            /// type initialization it is only read. Keys must be boxed Int32: a long or uint key of
            /// the same value would not compare equal, which is why Get takes an int.
            /// </summary>
            static Hashtable itemHash = new Hashtable();

			/// <summary>
			/// Takes the code as uint so the table can use hex literals such as 0xe30d0100, which
			/// exceed int.MaxValue and cannot be passed as a constant int argument. A null name or
			/// desc would throw NullReferenceException from Trim; every entry in the table supplies
			/// both as literals.
			/// </summary>
			public MvErrorItem(string name, uint code, string desc)
			{
				// Trim removes the trailing spaces and tab characters that pad the names in the
				// table; for example, the END_OF_DISK name followed by spaces and tabs becomes
				// END_OF_DISK. This keeps padding out of the ToString output.
				this.name = name.Trim();
				// Reinterprets the 32 bits as a signed int. In the default unchecked context,
				// values from 0x80000000 up wrap to negatives; for example, 0xe3000000 becomes
				// -486539264, while 0x230d0000 stays positive. The bit pattern is unchanged, and
				// both Get and ToString rely on that. Under checked arithmetic this cast would
				// throw OverflowException for those values.
				this.code = (int)code;
				// Descriptions are trimmed too, so trailing spaces or tabs, as in the END_OF_FILE
				// entry, do not reach the message.
				this.desc = desc.Trim();
			}

			/// <summary>
			/// Produces the text used as the exception message. For split codes, GetMessage
			/// concatenates two of these results directly, with no separator.
			/// </summary>
			public override string ToString()
			{
				// {1:x} prints the int in lowercase hex from its two's-complement bits, so a
				// negative code still shows as its eight original digits. The FAIL entry, for
				// example, yields "Generic error. (0x89998fff,FAIL)".
				return String.Format("{0} (0x{1:x},{2})", desc, code, name);
			}
            /// <summary>
            /// Returns the entry for code, or null when the code is absent, because the Hashtable
            /// indexer yields null for a missing key rather than throwing. Callers must check for
            /// null; GetMessage does so on every path.
            /// </summary>
            public static MvException.MvErrorItem Get(int code)
            {
                // The int argument is boxed as Int32 to match the keys stored by AddItems. The
                // cast back to MvErrorItem cannot fail, because AddItems stores only MvErrorItem
                // values.
                return (MvException.MvErrorItem)itemHash[code];
            }

            /// <summary>
            /// Registers each item under its code. Hashtable.Add throws ArgumentException for a key
            /// already present, so every code in the table must be unique. A repeated code would
            /// make the static constructor throw, and every later use of MvErrorItem, including
            /// each GetMessage call, would then fail with TypeInitializationException.
            /// </summary>
            private static void AddItems(MvException.MvErrorItem[] items)
            {
                // Iterates in array order; a null element would throw NullReferenceException on
                // i.code, and the table contains none.
                foreach (MvException.MvErrorItem i in items)
                {
                    // Keys are the signed int form of each code, which matches what (int) of the
                    // sign-extended ErrorCode yields in GetMessage.
                    itemHash.Add(i.code, i);
                }
            }

            /// <summary>
            /// Runs once, before the first access to MvErrorItem (in practice the first Get from
            /// GetMessage), and after the itemHash initializer. The runtime completes type
            /// initialization before any thread can use the type, so concurrent first lookups all
            /// see the filled table.
            /// </summary>
            static MvErrorItem()
            {
                // The whole table: each entry pairs a padded name, a code written as a uint hex
                // literal and a description. Order does not affect lookup; only the uniqueness of
                // codes matters. To add an entry, use a code not already present and non-null
                // strings. For codes whose upper 16 bits are 0xe30d, GetMessage may split the code
                // before any whole-code lookup, so such entries interact with that masking.
                AddItems(new MvException.MvErrorItem[] {
                    new MvException.MvErrorItem("FAIL                                              ",        0x89998FFF, "Generic error."),
                    new MvException.MvErrorItem("INVALID_STRUCTURE_SIZE                            ",        0x89998001, "Structure size not set or not valid."),
                    new MvException.MvErrorItem("NOT_SUPPORTED                                     ",        0x89998002, "The requested operation is not supported."),
                    new MvException.MvErrorItem("NOT_IMPLEMENTED                                   ",        0x89998003, "The code is not implemented yet for the requested operation."),
                    new MvException.MvErrorItem("ALREADY_ATTACHED                                  ",        0x89998004, "A custom object with the same GUID is already attached."),
                    new MvException.MvErrorItem("NOT_FOUND                                         ",        0x89998005, "No custom object of this GUID has been attached or requested item could not be found."),
                    new MvException.MvErrorItem("LIST_CORRUPTED                                    ",        0x89998006, "Internal error found in the list. List is corrupted."),
                    new MvException.MvErrorItem("AVCONTENT_IN_USE                                  ",        0x89998007, "Invalid synchronization usage. Reset and Flush can't be performed if write and read count are not zero."),
                    new MvException.MvErrorItem("AVCONTENT_NOT_FLUSHED                             ",        0x89998008, "Alias reference can't be re-assigned if the AVContent hasn't been flushed."),
                    new MvException.MvErrorItem("REFERENCE_NOT_ASSIGNED                            ",        0x89998009, "This operation can't be performed since no user or alias reference has been assigned yet."),
                    new MvException.MvErrorItem("DEVICE_NOT_PRESENT                                ",        0x8999800A, "The module needed for this operation is not properly installed or is not present on the current engine profile."),
                    new MvException.MvErrorItem("SETTINGS_MANAGER_NOT_PRESENT                      ",        0x8999800B, "The settings manager is not properly installed."),
                    new MvException.MvErrorItem("CLOCK_NOT_PRESENT                                 ",        0x8999800C, "The clock driver is not properly installed."),
                    new MvException.MvErrorItem("CANNOT_CREATE_ENGINE_CREATOR                      ",        0x8999800D, "Flex Engine creator is not properly installed."),
                    new MvException.MvErrorItem("INTERNAL_DIALOG_ERROR                             ",        0x8999800E, "The Flex Creator helper had an internal error. The main application should quit."),
                    new MvException.MvErrorItem("USER_CANCELLED_DIALOG                             ",        0x8999800F, "The user clicked cancel in the profile or resoultion selection dialog. The main application should quit."),
                    new MvException.MvErrorItem("NO_HARDWARE_PROFILE_FOUND                         ",        0x89998010, "No hardware profile available in the system."),
                    new MvException.MvErrorItem("NO_RESOURCE_FOUND                                 ",        0x89998011, "Forgot to put <#include MvfHelper.rc> in the application's resource viewer|.RC properties|Resource Includes|Compile-time Directives"),
                    new MvException.MvErrorItem("END_OF_ENUM                                       ",        0x89998012, "No more items to enumerate."),
                    new MvException.MvErrorItem("NOT_SUPPORTED_BY_SURFACE_CONTAINER                ",        0x89998013, "This surface operation can't be performed since the object is a surface container. A GetObject must"),
                    new MvException.MvErrorItem("INVALID_DEVICE_COUNT                              ",        0x89998014, "The requested device is not installed. "),
                    new MvException.MvErrorItem("INVALID_RESOLUTIONS_COUNT                         ",        0x89998015, "The number or resolutions specified is different than the one expected."),
                    new MvException.MvErrorItem("INRES_GENRES_INCOMPATIBLE_COMBINATION             ",        0x89998022, "The input resolution is not compatible with the genlock resolution."),
                    new MvException.MvErrorItem("OUTRES_GENRES_INCOMPATIBLE_COMBINATION            ",        0x89998023, "The output resolution is not compatible with the genlock resolution"),
                    new MvException.MvErrorItem("MFACTOR_INCOMPATIBLE_COMBINATION                  ",        0x89998024, "FrameRate M factors not compatible between genlock and input/output resolution"),
                    new MvException.MvErrorItem("INVALID_IODEVICE_COMBINATION                      ",        0x89998025, "The combination of only one ABOB (or ABobSDI) and only one HDBOB is supported."),
                    new MvException.MvErrorItem("INVALID_DEVICE_INDEX                              ",        0x89998026, "The requested IO Device index is not valid."),
                    new MvException.MvErrorItem("UNSUPPORTED_IOCOMMAND                             ",        0x89998027, "The requested IO command is not supported."),
                    new MvException.MvErrorItem("NO_FX_FOR_OUTPUT_SURFACE_LOCATION                 ",        0x89998028, "The effect or composition can't process in the desired output surface memory location."),
                    new MvException.MvErrorItem("DEVICE_MATCHING_FAILED                            ",        0x89998029, "Can't match input and output device to IO device(s)."),
                    new MvException.MvErrorItem("MAX_FLEXENGINE_REACHED                            ",        0x8999802B, "No more Flex Engines can be created."),
                    new MvException.MvErrorItem("ENGINE_ALREADY_CREATED                            ",        0x8999802C, "A Flex Engine is already created on the desired hardware profile."),
                    new MvException.MvErrorItem("CO_INITIALIZE_NOT_DONE                            ",        0x8999802D, "Application must call COInitialize before using COM objects."),
                    new MvException.MvErrorItem("TOO_MANY_INPUT_SURFACES                           ",        0x8999802E, "Allowed number of effect input surfaces is exceeded."),
                    new MvException.MvErrorItem("MODULE_BUSY                                       ",        0x8999802F, "The module is still processing the last requested operation."),
                    new MvException.MvErrorItem("NO_INPUT_SURFACE                                  ",        0x89998030, "This method requires at least one input surface."),
                    new MvException.MvErrorItem("NO_INPUT_CONTAINER                                ",        0x89998031, "Effect needs effect pattern."),
                    new MvException.MvErrorItem("READ_COUNT_NOT_INCREMENTED                        ",        0x89998032, "Each SignalReadCompletion should match a IncrementReadCount."),
                    new MvException.MvErrorItem("WRITE_COUNT_NOT_INCREMENTED                       ",        0x89998033, "Each SignalWriteCompletion should match a IncrementWriteCount."),
                    new MvException.MvErrorItem("MARKWRITE_ERROR                                   ",        0x89998034, "MarkWriteStartTime not done OR MarkWriteStopTime not done OR MarkWriteStartTime done after MarkWriteStopTime."),
                    new MvException.MvErrorItem("INRES_OUTRES_INCOMPATIBLE_COMBINATION             ",        0x89998035, "The combination of input resolution and output resolution is invalid."),
                    new MvException.MvErrorItem("NOT_READY_FOR_READ                                ",        0x89998036, "The host processor module expects the sources to be MV_FALSE for read."),
                    new MvException.MvErrorItem("COPY_FORMATS_COMBINATION_NOT_SUPPORTED            ",        0x89998037, "The surface format of the source and destination surface imply a special copy that is not supported."),
                    new MvException.MvErrorItem("COPY_RECTANGLES_MISMATCH                          ",        0x89998038, "The source and destination rectangles specified are invalid or imply an unsupported copy."),
                    new MvException.MvErrorItem("POINTER_NOT_ALIGNED                               ",        0x89998039, "The data pointer of the source and/or destination surface is not properly aligned."),
                    new MvException.MvErrorItem("FORMAT_NOT_SUPPORTED                              ",        0x8999803A, "The format of the surface or audiosamples are not supported in the requested processing."),
                    new MvException.MvErrorItem("INPUT_FORMAT_NOT_SUPPORTED                        ",        0x8999803B, "The format of the input surface or audiosamples is not supported in the requested processing."),
                    new MvException.MvErrorItem("OUTPUT_FORMAT_NOT_SUPPORTED                       ",        0x8999803C, "The format of the output surface or audiosamples is not supported in the requested processing."),
                    new MvException.MvErrorItem("PROCESSING_FORMAT_NOT_SUPPORTED                   ",        0x8999803D, "The source and destination format imply a processing that is not supported."),
                    new MvException.MvErrorItem("DESTINATION_BUFFER_TOO_SMALL                      ",        0x8999803E, "Destination buffer is too small."),
                    new MvException.MvErrorItem("BUFFER_SIZE_MISMATCH                              ",        0x8999803F, "Input buffers (audiosamples) must have the same number of samples."),
                    new MvException.MvErrorItem("BUFFER_FORMAT_MISMATCH                            ",        0x89998040, "Input buffers or output buffers (audiosamples) must have the same format."),
                    new MvException.MvErrorItem("IOCTL_FAILED                                      ",        0x89998041, "A kernel driver IO control has failed."),
                    new MvException.MvErrorItem("MUTEX_CREATION_FAILED                             ",        0x89998042, "A mutex creation has failed."),
                    new MvException.MvErrorItem("OUT_OF_MEMORY                                     ",        0x89998043, "Not enough memory to perform the operation"),
                    new MvException.MvErrorItem("INVALID_PARAMETER                                 ",        0x89998044, "One of the method parameter is invalid."),
                    new MvException.MvErrorItem("INVALID_POINTER                                   ",        0x89998045, "One of the method parameter is a uninitialized pointer."),
                    new MvException.MvErrorItem("ALREADY_IN_USE                                    ",        0x89998046, "Failed the module/object is already in use."),
                    new MvException.MvErrorItem("NOT_INITIALIZED                                   ",        0x89998047, "Failed because the module/object is not initialized."),
                    new MvException.MvErrorItem("TIME_OUT                                          ",        0x89998048, "Failed because there was a time out."),
                    new MvException.MvErrorItem("WRONG_STATE                                       ",        0x89998049, "Generic wrong state error, module/filter/object does not have the right state."),
                    new MvException.MvErrorItem("INVALID_EFFECT_TREE                               ",        0x8999804A, "The specified effect tree cannot be used by the transform filter."),
                    new MvException.MvErrorItem("INVALID_FILE_FORMAT                               ",        0x8999804B, "Unreadable file format."),
                    new MvException.MvErrorItem("NO_PROFILE_LOADED                                 ",        0x8999804C, "Failed because no profile was selected on the filter graph."),
                    new MvException.MvErrorItem("OUT_OF_RANGE                                      ",        0x8999804D, "Failed because a given value is out of range."),
                    new MvException.MvErrorItem("HW_OVERLAY_NOT_AVAILABLE                          ",        0x8999804E, "Hardware overlay for live window display is not available."),
                    new MvException.MvErrorItem("OUT_OF_DIRECTX_MEMORY                             ",        0x8999804F, "Failure when allocating DirectX memory."),
                    new MvException.MvErrorItem("DIRECTX_IS_LOST                                   ",        0x89998050, "Failure when the DirectX memory and context are lost."),
                    new MvException.MvErrorItem("INVALID_NODE_RELATIONSHIP                         ",        0x89998051, "Failure when trying to link tree nodes."),
                    new MvException.MvErrorItem("ENUM_OUT_OF_SYNC\t\t\t                        ",        0x89998052, "Using a tree node enumerator out of synch with the current state of the tree."),
                    new MvException.MvErrorItem("INVALID_NODE_INDEX\t\t                        ",        0x89998053, "Trying to force a node index on a reserved value."),
                    new MvException.MvErrorItem("OUT_OF_POOL_MEMORY\t\t                        ",        0x89998054, "No more memory available in resource manager internal pool."),
                    new MvException.MvErrorItem("END_OF_DISK       \t\t                        ",        0x89998055, "End Of Disk. "),
                    new MvException.MvErrorItem("INVALID_DATA       \t\t                        ",        0x89998056, "Invalid data.  "),
                    new MvException.MvErrorItem("INVALID_INDEX       \t\t                        ",        0x89998057, "Invalid index.  "),
                    new MvException.MvErrorItem("WRONG_MEDIATYPE       \t\t                    ",        0x89998058, "Wrong MediaType. Could occur on SetCutlistManager() or pin connection.  "),
                    new MvException.MvErrorItem("WRONG_GRAPHMODE       \t\t                    ",        0x89998059, "Wrong Graph Mode. Could occur when sending Graph state commands."),
                    new MvException.MvErrorItem("GRAPH_HAS_BEEN_BUILT                              ",        0x8999805A, "Graph has already been built. Could occur when user tries to set a number of source(sink, live window) filters after the graph has been built."),
                    new MvException.MvErrorItem("GRAPH_DESTROYED                                   ",        0x8999805B, "GSC uses this to notify the souce loader threads to stop working."),
                    new MvException.MvErrorItem("INVALID_NAME                                      ",        0x8999805C, "Invalid file name. "),
                    new MvException.MvErrorItem("FILE_VERSION_NOT_SUPPORTED                        ",        0x8999805D, "If the file version is not supported."),
                    new MvException.MvErrorItem("ELEMENT_IS_NOT_COMPATIBLE                         ",        0x8999805E, "The element is not compatible with the cutlist."),
                    new MvException.MvErrorItem("ELEMENT_NOT_FOUND                                 ",        0x8999805F, "The specified element is not found in the cutlist."),
                    new MvException.MvErrorItem("CUTLIST_ID_ALREADY_EXISTS                         ",        0x89998060, "There has been a cutlist with the specified cutlist ID in the cutlist manager."),
                    new MvException.MvErrorItem("CUTLIST_ID_NOT_FOUND\t\t                        ",        0x89998061, "There is no cutlist with the specified cutlist ID in the cutlist manager."),
                    new MvException.MvErrorItem("WRONG_ERES                                        ",        0x89998062, "The editing resolution doesn't match the one set in the profile loader."),
                    new MvException.MvErrorItem("POS_NOT_AT_BOUNDARY                               ",        0x89998063, "The timeline position is not at the boundary of an element."),
                    new MvException.MvErrorItem("POS_NOT_BETWEEN_TWO_SPLIT_ELEMENTS                ",        0x89998064, "The timeline position is not at the boundary of two split elements."),
                    new MvException.MvErrorItem("EMPTY_RANGE                                       ",        0x89998065, "The start point and the end point of the specified range are equal."),
                    new MvException.MvErrorItem("CANNOT_CANCEL                                     ",        0x89998066, "Cannot cancel a surface when it's delivered too late to respect the preroll time of output device."),
                    new MvException.MvErrorItem("INVALID_REQUEST                                   ",        0x89998067, "A processing request is invalid."),
                    new MvException.MvErrorItem("REQUEST_NOT_READY                                 ",        0x89998068, "A processing request is not ready to execute."),
                    new MvException.MvErrorItem("REQUEST_NOT_COMPLETED                             ",        0x89998069, "A processing request is not completed."),
                    new MvException.MvErrorItem("REQUEST_NOT_FLUSHED                               ",        0x8999806A, "A processing request is not flushed."),
                    new MvException.MvErrorItem("ENGINE_ALREADY_REGISTERED                         ",        0x8999806B, "A streaming engine is already registered on the scheduler."),
                    new MvException.MvErrorItem("REQUEST_REJECTED                                  ",        0x8999806C, "A processing request was refused because the scheduler is flushing itself."),
                    new MvException.MvErrorItem("POOL_FULL                                         ",        0x8999806D, "Adding a new element to a pool is refused because the pool is full."),
                    new MvException.MvErrorItem("UNKNOWN_EXCEPTION                                 ",        0x8999806E, "An unknown exception was caught by the call."),
                    new MvException.MvErrorItem("MAX_VALUE_REACHED                                 ",        0x8999806F, "There's a maximum value for that and it has been reached.  "),
                    new MvException.MvErrorItem("INCONSISTENCY_DETECTED                            ",        0x89998070, "There's an inconsistency that was detected by the object."),
                    new MvException.MvErrorItem("ARRAY_TOO_SMALL                                   ",        0x89998071, "Provided array is too small."),
                    new MvException.MvErrorItem("NODE_INPUT_NOTREADY                               ",        0x89998072, "Input to a node is not ready."),
                    new MvException.MvErrorItem("INVALID_HANDLE                                    ",        0x89998073, "Handle is invalid."),
                    new MvException.MvErrorItem("DIRECTX_LOCK                                      ",        0x89998074, "Failed to lock some DirectX memory."),
                    new MvException.MvErrorItem("BUFFER_REQUEST_TOO_LATE                           ",        0x89998075, "The requested buffer could not be processed because it's too late."),
                    new MvException.MvErrorItem("BUFFER_REQUEST_PARTIAL_TOO_LATE                   ",        0x89998076, "The requested buffer could only be processed partially. The rest was too late."),
                    new MvException.MvErrorItem("SURFACE_FORMAT_MISMATCH                           ",        0x89998077, "The operation's in/out surface format combination is not supported."),
                    new MvException.MvErrorItem("READ_ACCESS_ONLY                                  ",        0x89998078, "The alias access type is read-only and therefore, can't be used in write access."),
                    new MvException.MvErrorItem("NOT_AVAILABLE                                     ",        0x89998079, "The requested data are not available."),
                    new MvException.MvErrorItem("SYNCHRO_ACCESS_NOT_ENABLED                        ",        0x8999807A, "The AVContent synchronization access is disabled. Occur when a module tries to access an AVContent that has been recycled and returned to the free pool."),
                    new MvException.MvErrorItem("HD_BOB_NOT_PRESENT                                ",        0x8999807B, "HD Resolutions are not supported since there's no HD BOB present in the system."),
                    new MvException.MvErrorItem("AUDIO_MIXER_NOT_PRESENT                           ",        0x8999807C, "An error occured during the initialization of the AudioMixer engine. "),
                    new MvException.MvErrorItem("BUFFER_ENGINE_NOT_PRESENT                         ",        0x8999807D, "An error occured during the initialization of the host buffer engine. "),
                    new MvException.MvErrorItem("SLOW_MOTION_NOT_PRESENT                           ",        0x8999807E, "An error occured during the initialization of the slow motion module. "),
                    new MvException.MvErrorItem("AUDIO_SAMPLES_ENGINE_NOT_PRESENT                  ",        0x8999807F, "An error occured during the initialization of the audio samples engine. "),
                    new MvException.MvErrorItem("FLEX3D_DEVICE_NOT_PRESENT                         ",        0x89998080, "An error occured during the initialization of the Flex3D Device. "),
                    new MvException.MvErrorItem("COMPOSITOR_NOT_PRESENT                            ",        0x89998081, "An error occured during the initialization of the compositor. "),
                    new MvException.MvErrorItem("INPUT_OUTPUT_NOT_PRESENT                          ",        0x89998082, "An error occured during the initialization of the input/output module. "),
                    new MvException.MvErrorItem("HARDWARE_INFO_NOT_PRESENT                         ",        0x89998083, "An error occured during the initialization of the hardware info module. "),
                    new MvException.MvErrorItem("KERNEL_DRIVER_NOT_PRESENT                         ",        0x89998084, "One of the required kernel driver (.sys) is not properly installed. "),
                    new MvException.MvErrorItem("INVALID_PROFILE                                   ",        0x89998085, "An invalid profile type was selected."),
                    new MvException.MvErrorItem("INVALID_MONITOR                                   ",        0x89998086, "Invalid monitor combination detected (live window)."),
                    new MvException.MvErrorItem("PCI_OPTIMIZER_NOT_PRESENT                         ",        0x89998087, "An error occured during the initialization of the PCI optimizer module."),
                    new MvException.MvErrorItem("NOT_ENOUGH_INPUT_SURFACES                         ",        0x89998088, "Not enough surface were send to the effect"),
                    new MvException.MvErrorItem("NOT_ENOUGH_INPUT_CONTAINER                        ",        0x89998089, "Not enough container were send to the effect"),
                    new MvException.MvErrorItem("TOO_MANY_INPUT_CONTAINER                          ",        0x8999808A, "Too many container were send to the effect"),
                    new MvException.MvErrorItem("HW_RENDERER_CREATION_FAILED                       ",        0x8999808B, "The creation of the hardware implementation of the effect failed."),
                    new MvException.MvErrorItem("OUTSIDE_VISIBLE_AREA                              ",        0x8999808C, "Failed because a window is outside the visible area."),
                    new MvException.MvErrorItem("FILE_NOT_FOUND                                    ",        0x8999808D, "Failed because a file was not found."),
                    new MvException.MvErrorItem("NO_COMPLETION_EVENTS                              ",        0x8999808E, "Error in main DirectShow scheduler because no completion events are available for the scheduler."),
                    new MvException.MvErrorItem("NO_EXECUTION_EVENTS                               ",        0x8999808F, "Error in main DirectShow scheduler because no execution events are available for the scheduler."),
                    new MvException.MvErrorItem("NO_MEMORY_AVAILABILITY_EVENTS                     ",        0x89998090, "Error in main DirectShow scheduler because no memory availability events are available for the scheduler."),
                    new MvException.MvErrorItem("UNSUPPORTED_GENLOCK_WIDTH_HEIGHT                  ",        0x89998091, "The requested genlock width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT_WIDTH_HEIGHT                    ",        0x89998092, "The requested input width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT1_WIDTH_HEIGHT                   ",        0x89998093, "The requested input width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT2_WIDTH_HEIGHT                   ",        0x89998094, "The requested input width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT_WIDTH_HEIGHT                   ",        0x89998095, "The requested output width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT1_WIDTH_HEIGHT                  ",        0x89998096, "The requested output width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT2_WIDTH_HEIGHT                  ",        0x89998097, "The requested output width and/or height is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_GENLOCK_FRAMERATE_SCANMODE            ",        0x89998098, "The requested genlock frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT_FRAMERATE_SCANMODE              ",        0x89998099, "The requested input frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT1_FRAMERATE_SCANMODE             ",        0x8999809A, "The requested input frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT2_FRAMERATE_SCANMODE             ",        0x8999809B, "The requested input frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT_FRAMERATE_SCANMODE             ",        0x8999809C, "The requested output frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT1_FRAMERATE_SCANMODE            ",        0x8999809D, "The requested output frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT2_FRAMERATE_SCANMODE            ",        0x8999809E, "The requested output frame rate and/or scan mode is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_GENLOCK_ASPECT_RATIO                  ",        0x8999809F, "The requested genlock aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT_ASPECT_RATIO                    ",        0x899980A0, "The requested input aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT1_ASPECT_RATIO                   ",        0x899980A1, "The requested input aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_INPUT2_ASPECT_RATIO                   ",        0x899980A2, "The requested input aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT_ASPECT_RATIO                   ",        0x899980A3, "The requested output aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT1_ASPECT_RATIO                  ",        0x899980A4, "The requested output aspect ratio is not supported."),
                    new MvException.MvErrorItem("UNSUPPORTED_OUTPUT2_ASPECT_RATIO                  ",        0x899980A5, "The requested output aspect ratio is not supported."),
                    new MvException.MvErrorItem("UIF_VIDEO_CAPTURE_START_FAILED                    ",        0x899980A6, "The UIF video capture returned an error for the start."),
                    new MvException.MvErrorItem("UIF_AUDIO_CAPTURE_START_FAILED                    ",        0x899980A7, "The UIF audio capture returned an error for the start."),
                    new MvException.MvErrorItem("UIF_VIDEO_TIMESTAMP_ZERO                          ",        0x899980A8, "The UIF video capture buffer returned a buffer with timestamp 0."),
                    new MvException.MvErrorItem("UIF_AUDIO_TIMESTAMP_ZERO                          ",        0x899980A9, "The UIF audio capture returned a buffer with timestamp 0."),
                    new MvException.MvErrorItem("UIF_OUT_OF_HOSTBUFFERS                            ",        0x899980AA, "The UIF ran out of host buffers to copy the onboard buffers."),
                    new MvException.MvErrorItem("INVALID_PROCESSING_JOB_STATE                      ",        0x899980AB, "Scheduler has detected an invalid processing job state."),
                    new MvException.MvErrorItem("PROCESSING_JOB_NOT_READY                          ",        0x899980AC, "Scheduler has a problem with a job not ready."),
                    new MvException.MvErrorItem("PROCESSING_JOB_NOT_PREPARED_FOR_EXECUTION         ",        0x899980AD, "Scheduler has a problem with a job not prepared for execution."),
                    new MvException.MvErrorItem("PROCESSING_JOB_NOT_EXECUTING                      ",        0x899980AE, "Scheduler has a problem with a job not executing."),
                    new MvException.MvErrorItem("PROCESSING_JOB_NOT_COMPLETED                      ",        0x899980AF, "Scheduler has a problem with a job not completed."),
                    new MvException.MvErrorItem("PROCESSING_JOB_EXECUTING                          ",        0x899980B0, "Scheduler has a problem with a job executing."),
                    new MvException.MvErrorItem("PROCESSING_JOB_COMPLETED                          ",        0x899980B1, "Scheduler has a problem with a job completed."),
                    new MvException.MvErrorItem("PROCESSING_JOB_REMAINING                          ",        0x899980B2, "Scheduler has a problem with some remaining jobs."),
                    new MvException.MvErrorItem("GRAPH_HAS_NOT_BEEN_DISASSEMBLED                   ",        0x899980B3, "Graph has not been disassembled."),
                    new MvException.MvErrorItem("FILTER_NOT_IN_GRAPH                               ",        0x899980B4, "Graph has probably already been disassembled."),
                    new MvException.MvErrorItem("PROCESSING_NOT_SUPPORTED_IN_CONFIGURATION         ",        0x899980B5, "Processing in not supported in the current configuration"),
                    new MvException.MvErrorItem("INVALID_BITRATE                                   ",        0x899980B6, "Invalid bit rate in codec for compression"),
                    new MvException.MvErrorItem("INVALID_CUTLIST                                   ",        0x899980B7, "Cutlist parameters are invalid for the given file"),
                    new MvException.MvErrorItem("GFX_FILE_IS_REQUIRED                              ",        0x899980B8, "There's no GFX file provided"),
                    new MvException.MvErrorItem("DV_AUDIO_ABSTRACTOR_NOT_PRESENT                   ",        0x899980B9, "An error occured during the initialization of the DV Audio Abstractor module. "),
                    new MvException.MvErrorItem("MEMORY_REGIONS_ALLOCTED_TOO_MANY                  ",        0x899980BA, "Too many memory regions allocated in mvdcache.dll , it's abnormal ."),
                    new MvException.MvErrorItem("INVALID_GOP                                       ",        0x899980BB, "General error reported by the codec for a GOP"),
                    new MvException.MvErrorItem("OPEN_GOP_NOT_SUPPORTED                            ",        0x899980BC, "This type of GOP is not yet supported."),
                    new MvException.MvErrorItem("GOP_TOO_BIG                                       ",        0x899980BD, "More than 30 frames in a GOP. This is a limit inside the codec. It can be change to something bigger."),
                    new MvException.MvErrorItem("CODEC_INFO_NOT_AVAILABLE                          ",        0x899980BE, "The codec info is not avilable. No validation of file format can be done."),
                    new MvException.MvErrorItem("VIDEO_DECODER_NOT_AVAILABLE                       ",        0x899980BF, "The required video decoder is not available. This error code is returned for video only file. This file can not be played."),
                    new MvException.MvErrorItem("AUDIO_DECODER_NOT_AVAILABLE                       ",        0x899980C0, "The required audio decoder is not available. This error code is returned for audio only file. This file can not be played."),
                    new MvException.MvErrorItem("AVI_NOT_SUPPORTED                                 ",        0x899980C1, "The interleaved AV file info is known to matrox file reader but the Video and audio formats are not supported. This warning code is only returned for interleaved AV file.  This file can not be played."),
                    new MvException.MvErrorItem("FILE_FORMAT_NOT_SUPPORTED                         ",        0x899980C2, "The file info is unknown to matrox file reader (eg: a txt file); the file information could not be retried on this file. The file info structure is invalid and should not be used.  This file can not be played."),
                    new MvException.MvErrorItem("ERES_NOT_SET                                      ",        0x899980C3, "The requested check can not be completed because there is no valid resolution setting currently set."),
                    new MvException.MvErrorItem("INCOMPATIBLE_WIDTH                                ",        0x899980C4, "The width of the file and the editing resolution is incompatible. The file can not be streamed."),
                    new MvException.MvErrorItem("INCOMPATIBLE_HEIGHT                               ",        0x899980C5, "The height of the file and the editing resolution is incompatible. The file can not be streamed."),
                    new MvException.MvErrorItem("INCOMPATIBLE_COMPONENT_BIT_COUNT                  ",        0x899980C6, "The component bit count of the file and the editing resolution is incompatible. The file can not be streamed."),
                    new MvException.MvErrorItem("INCOMPATIBLE_FRAME_RATE                           ",        0x899980C7, "The frame rate of the file and the editing resolution is incompatible. The file can not be streamed."),
                    new MvException.MvErrorItem("UNSUPPORTED_DEPTH                                 ",        0x899980C8, "The value for the depth of the surface description is not supported"),
                    new MvException.MvErrorItem("UNSUPPORTED_SURFACE_TYPE                          ",        0x899980C9, "The value for the surface type of the surface description is not supported"),
                    new MvException.MvErrorItem("UNSUPPORTED_MEMORY_LOCATION                       ",        0x899980CA, "The value for the memory location of the surface description is not supported"),
                    new MvException.MvErrorItem("INVALID_POLARITY                                  ",        0x899980CB, "The value for the polarity of the surface description is not valid for the standard used"),
                    new MvException.MvErrorItem("UNSUPPORTED_IMAGE_ORIGIN                          ",        0x899980CC, "The value for the image origin of the surface description is not supported"),
                    new MvException.MvErrorItem("SHAPED_VIDEO_NOT_SUPPORTED                        ",        0x899980CD, "Shaped video is not supported in this module"),
                    new MvException.MvErrorItem("UNSUPPORTED_SURFACE_FORMAT                        ",        0x899980CE, "The value for the surface format of the surface description is not supported"),
                    new MvException.MvErrorItem("UNSUPPORTED_COMPONENT_BIT_COUNT                   ",        0x899980CF, "The value for the component bit count of the surface description is not supported"),
                    new MvException.MvErrorItem("SURFACE_WIDTH_MISMATCH                            ",        0x899980D0, "The width of the input and output surface are not the same"),
                    new MvException.MvErrorItem("INVALID_PITCH                                     ",        0x899980D1, "The pitch does not match the minimum requirement"),
                    new MvException.MvErrorItem("SOURCE_BUFFER_TOO_SMALL                           ",        0x899980D2, "The source buffer is smaller than what it should be"),
                    new MvException.MvErrorItem("POLARITY_TOP_LINE_MISMATCH                        ",        0x899980D3, "The top line value of the surface description does not match the polarity"),
                    new MvException.MvErrorItem("INVALID_COMPRESSED_DATA                           ",        0x899980D4, "The compressed data received if not valid"),
                    new MvException.MvErrorItem("SURFACE_HEIGHT_MISMATCH                           ",        0x899980D5, "The height of the input and output surface are not the same"),
                    new MvException.MvErrorItem("WRONG_EDIT_MODE                                   ",        0x899980D6, "The device control is in the wrong edit mode."),
                    new MvException.MvErrorItem("EDIT_SET_ACTIVE                                   ",        0x899980D7, "The edit was already set active."),
                    new MvException.MvErrorItem("DEVICE_NOT_CUED                                   ",        0x899980D8, "The device was not cued."),
                    new MvException.MvErrorItem("LOST_VIDEO_INPUT                                  ",        0x899980D9, "The video input is lost"),
                    new MvException.MvErrorItem("LOST_EMBEDDED_AUDIO_INPUT                         ",        0x899980DA, "The embedded audio input is lost"),
                    new MvException.MvErrorItem("LOST_GENLOCK                                      ",        0x899980DB, "The genlock was lost."),
                    new MvException.MvErrorItem("GENLOCK_CHANGED                                   ",        0x899980DC, "The genlock has changed."),
                    new MvException.MvErrorItem("CORRUPTION_DETECTED                               ",        0x899980DD, "The buffer that was decompressed was corrupted.  The video data outputted may be incomplete."),
                    new MvException.MvErrorItem("XLINK_DISCONNECTED\t\t\t\t\t\t        ",        0x899980DE, "The xlink has been disconnected."),
                    new MvException.MvErrorItem("GOP_POSITION_INVALID                              ",        0x899980DF, "The IBP codec was asked to decode at a position greater than the number of frame in the GOP."),
                    new MvException.MvErrorItem("INPOINT_NOTSET                                    ",        0x899980E0, "An inpoint timecode was not set for the device control."),
                    new MvException.MvErrorItem("OUTPOINT_NOTSET                                   ",        0x899980E1, "An outpoint timecode was not set for the device control."),
                    new MvException.MvErrorItem("VIDEO_INPUT_ABSENT                                ",        0x899980E2, "The video input is not present."),
                    new MvException.MvErrorItem("INPUT_RESOLUTION_MISMATCH                         ",        0x899980E3, "The input resolution mismatches."),
                    new MvException.MvErrorItem("FILE_ALREADY_OPENED                               ",        0x899980E4, "This file has already been subject to a OpenFile"),
                    new MvException.MvErrorItem("INVALID_CAPTURE_TYPE                              ",        0x899980E5, "This capture type is not supported"),
                    new MvException.MvErrorItem("VIDEO_ENCODER_NOT_AVAILABLE                       ",        0x899980E6, "We do not have a codec for the requested capture type"),
                    new MvException.MvErrorItem("UNSUPPORTED_ENCODER_RESOLUTION                    ",        0x899980E7, "The specified resolution is not supported by the video codec"),
                    new MvException.MvErrorItem("FILENAME_NOT_SPECIFIED                            ",        0x899980E8, "We were asked to open a file but no filename has been supplied"),
                    new MvException.MvErrorItem("INVALID_START_POSITION                            ",        0x899980E9, "The requested start position inside the file is invalid"),
                    new MvException.MvErrorItem("INVALID_FILE_OPEN_MODE                            ",        0x899980EA, "This file open mode is not supported"),
                    new MvException.MvErrorItem("TDIR_NOT_SUPPORTED                                ",        0x899980EB, "This feature is not supported"),
                    new MvException.MvErrorItem("CUSTOMIO_NOT_SUPPORTED                            ",        0x899980EC, "This feature is not supported"),
                    new MvException.MvErrorItem("STRUCTURE_SIZE_MISMATCH                           ",        0x899980ED, "The input structure is of an unexpected size"),
                    new MvException.MvErrorItem("UNSUPPORTED_SCANMODE                              ",        0x899980EE, "The scanmode is not supported"),
                    new MvException.MvErrorItem("UNSUPPORTED_FRAMERATE                             ",        0x899980EF, "The framerate is not supported"),
                    new MvException.MvErrorItem("UNSUPPORTED_ASPECT_RATIO                          ",        0x899980F0, "The aspect ratio is not supported"),
                    new MvException.MvErrorItem("INVALID_PIPELINE_SIZE                             ",        0x899980F1, "The pipeline size is not supported"),
                    new MvException.MvErrorItem("FILE_NOT_OPENED                                   ",        0x899980F2, "No OpenFile was performed"),
                    new MvException.MvErrorItem("NOT_ENOUGH_INPUT_SAMPLES                          ",        0x899980F3, "Not enough input audio samples"),
                    new MvException.MvErrorItem("GRAPH_MUST_BE_STOPPED                             ",        0x899980F4, "Tried to add or remove window when graph was not stopped"),
                    new MvException.MvErrorItem("INCOMPATIBLE_SCAN_MODE                            ",        0x899980F5, "The scan mode of the file and the editing resolution is incompatible. The file can not be streamed."),
                    new MvException.MvErrorItem("INVALID_AVIODML_INDEX                             ",        0x899980F6, "The index of the AVI Open DML file is invalid"),
                    new MvException.MvErrorItem("PARAMETER_ARRAY_TOO_BIG                           ",        0x899980F7, "Parameter array too big"),
                    new MvException.MvErrorItem("UNSUPPORTED_AUDIO_CHANNEL_TYPE                    ",        0x899980F8, "The audio channel type (number of tracks) is not supported"),
                    new MvException.MvErrorItem("MUST_GET_COPY_SIZE                                ",        0x899980F9, "GetSizeOfBufferToAllocateForHostCopy must be called to set the size"),
                    new MvException.MvErrorItem("CANNOT_COPY_WHEN_RUNNING                          ",        0x899980FA, "CopyLastOutputRGBAToHost cannot be called while the graph is running"),
                    new MvException.MvErrorItem("INVALID_THREAD_PRIORITY                           ",        0x899980FB, "The specified thread priority is not within the expected range"),
                    new MvException.MvErrorItem("WAV_FILE_SIZE_LIMIT_REACHED                       ",        0x899980FC, "The .wav file size limit (4 GB) as been reached, cannot write more data "),
                    new MvException.MvErrorItem("DEVICE_HAS_BEEN_OPENED                            ",        0x899980FD, "The VCR device has been opened. "),
                    new MvException.MvErrorItem("UNSUPPORTED_VBI_RESOLUTION                        ",        0x899980FE, "The specified VBI resolution is not supported. "),
                    new MvException.MvErrorItem("DROPPED_SAMPLE                                    ",        0x899980FF, "A sample (field or frame, audio or video) has been dropped. "),
                    new MvException.MvErrorItem("APPEND_SECTOR_SIZE_DIFFERENT                      ",        0x89998100, "On appending , the file has been copied to a drive that has different sector size  to the original drive."),
                    new MvException.MvErrorItem("APPEND_FORMAT_NOT_COMPATIBLE                      ",        0x89998101, "On appending ,  foramt of new data is not compatible of old data , muxer is not set properly. "),
                    new MvException.MvErrorItem("TRUNCATE_POSITION_INVALID                         ",        0x89998102, "On truncation , the required truncation position is not in the file. "),
                    new MvException.MvErrorItem("PLAYLIST_NOT_SET                                  ",        0x89998103, "Playlist has not been set."),
                    new MvException.MvErrorItem("PIPELINE_SIZE_NOT_SET                             ",        0x89998105, "Pipeline size has not been set."),
                    new MvException.MvErrorItem("INVALID_PLAYLIST_TYPE                             ",        0x89998106, "Playlist type is invalid."),
                    new MvException.MvErrorItem("POSITION_PARAMETER_NOT_SET                        ",        0x89998107, "Position parameter is NULL."),
                    new MvException.MvErrorItem("VIDEO_SURFACES_PARAMETER_NOT_SET                  ",        0x89998108, "Video surfaces parameter is NULL."),
                    new MvException.MvErrorItem("POOL_ALLOCATION_FAILED                            ",        0x89998109, "Unable to allocate a specific pool."),
                    new MvException.MvErrorItem("FAILED_TO_RETRIEVE_POSITION_FROM_DISK             ",        0x8999810A, "Specified position was not expected to be read from disk."),
                    new MvException.MvErrorItem("UNSUPPORTED_COMPRESSION_TYPE                      ",        0x8999810B, "Specified compression format is not supported."),
                    new MvException.MvErrorItem("CODEC_OPERATION_FAILED                            ",        0x8999810C, "A codec operation failed with an unknown error."),
                    new MvException.MvErrorItem("AUDIO_SAMPLES_PARAMETER_NOT_SET                   ",        0x8999810D, "Audio samples parameter is NULL."),
                    new MvException.MvErrorItem("TOO_MANY_INPUT_SAMPLES                            ",        0x8999810E, "Caller is expecting too many audio samples in array parameter."),
                    new MvException.MvErrorItem("INPUT_SAMPLES_ARRAY_SIZE_MISMATCH                 ",        0x8999810F, "Caller is changing number of expected samples array size between calls."),
                    new MvException.MvErrorItem("AUDIO_DUPLICATE_FAILED                            ",        0x89998110, "Audio duplication failed with an unknown error."),
                    new MvException.MvErrorItem("UNABLE_TO_RETRIEVE_AUDIO_SAMPLES                  ",        0x89998111, "Unable to retrieve audio samples probably due to pipeline size being insufficient."),
                    new MvException.MvErrorItem("TIMEOUT_WAITING_FOR_DISK                          ",        0x89998112, "Timeout while waiting for a file IO of a specific position."),
                    new MvException.MvErrorItem("CANNOT_CHANGE_DEVICE_WHEN_RUNNING                 ",        0x89998113, "The graph must be stopped to change the input device. "),
                    new MvException.MvErrorItem("ELEMENT_IN_USE                                    ",        0x89998114, "Play list element is already in use "),
                    new MvException.MvErrorItem("ELEMENT_NOT_LOCKED                                ",        0x89998115, "Play list element was not locked"),
                    new MvException.MvErrorItem("ELEMENT_LOST                                      ",        0x89998116, "Play list element was not moved in the play list and is NOT in it anymore"),
                    new MvException.MvErrorItem("INVALID_ELEMENT_TYPE                              ",        0x89998117, "Play list element is not the same type as the play list"),
                    new MvException.MvErrorItem("INVALID_PATH_SIZE                                 ",        0x89998118, "Filename size is too big."),
                    new MvException.MvErrorItem("ELEMENT_ALREADY_IN_PLAYLIST                       ",        0x89998119, "Play list element is already in the list."),
                    new MvException.MvErrorItem("ELEMENT_FOUND                                     ",        0x89998120, "A play list element was found at the specified location."),
                    new MvException.MvErrorItem("UNSUPPORTED_AUDIO_DATA_TYPE                       ",        0x89998121, "The audio data type is not supported on the selected profile"),
                    new MvException.MvErrorItem("HARDDISK_ACCESS_FAILURE                           ",        0x89998122, "Harddisk access failed."),
                    new MvException.MvErrorItem("HARDDISK_TOO_SLOW                                 ",        0x89998123, "Harddisk is too slow."),
                    new MvException.MvErrorItem("PIPES_ALREADY_LINKED                              ",        0x89998124, "The pipes are already connected or already have a trig link."),
                    new MvException.MvErrorItem("PIPES_NOT_CONNECTED                               ",        0x89998125, "The pipes are not connected to one another."),
                    new MvException.MvErrorItem("TOO_MANY_UPSTREAM_PIPES                           ",        0x89998126, "The maximum number of upstream pipes has been reached."),
                    new MvException.MvErrorItem("TPIA_SMALLER_THAN_TPOA                            ",        0x89998127, "The target advance at a pipe's input cannot be smaller than the target advance at its output."),
                    new MvException.MvErrorItem("MAXPIPEDEPTH_SMALLER_THAN_ONE                     ",        0x89998128, "The maximum pipe depth must be greater than 0."),
                    new MvException.MvErrorItem("ENDOFPIPE_WAS_RECEIVED                            ",        0x89998129, "The EndOfPipe pipe element was received, preventing the requested operation from being executed."),
                    new MvException.MvErrorItem("ENDOFPIPE_WAS_PROCESSED                           ",        0x8999812A, "The EndOfPipe pipe element was processed, preventing the requested operation from being executed."),
                    new MvException.MvErrorItem("INCOMPATIBLE_PIPE_ELEMENT                         ",        0x8999812B, "The pipe element is incompatible with the pipe."),
                    new MvException.MvErrorItem("CANCELLATION_TOO_EARLY                            ",        0x8999812C, "The pipe has not yet reached the position specified for the cancellation (TrigDur or ShuttlingSpeed changed too soon)."),
                    new MvException.MvErrorItem("PROBLEM_TALKING_TO_UPSTREAM_PIPE                  ",        0x8999812D, "The pipe had problem talking to an upstream pipe. See the upstream's pipe error."),
                    new MvException.MvErrorItem("PROBLEM_TALKING_TO_DOWNSTREAM_PIPE                ",        0x8999812E, "The pipe had problem talking to a downstream pipe. See the downstream's pipe error."),
                    new MvException.MvErrorItem("INVALID_INSTANTFRAMERATE                          ",        0x8999812F, "Some fields of an InstantFrameRate object are invalid."),
                    new MvException.MvErrorItem("PROBLEM_IN_SUB_PROCESSING                         ",        0x89998130, "The pipe had problem in the sub-processing of a Trig, a ChangeTrigDur, or an EndOfPipe."),
                    new MvException.MvErrorItem("BAD_PIPE_CONFIGURATION                            ",        0x89998131, "The pipe is badly configured."),
                    new MvException.MvErrorItem("BAD_PIPE_STATE                                    ",        0x89998132, "The pipe is in a bad state."),
                    new MvException.MvErrorItem("FAILED_TO_PROCESS_PIPE_ELEMENT                    ",        0x89998133, "A pipe was not able to properly process a pipe element."),
                    new MvException.MvErrorItem("ALREADY_PROCESSING_PIPE_ELEMENT                   ",        0x89998134, "A pipe was already processing a pipe element when it was asked to work on another one."),
                    new MvException.MvErrorItem("PROCESSBEST_PIPE_DOESNT_PROPAGATE_TRIGS           ",        0x89998135, "The ProcessBest processing pipe doesn't support to forward trigs to other pipes."),
                    new MvException.MvErrorItem("TRIM_LENGTH_LARGER_THAN_MEDIA_LENGTH              ",        0x89998136, "The playlist element's trim length exceeds the media's length"),
                    new MvException.MvErrorItem("TRIM_OUTSIDE_MEDIA_RANGE                          ",        0x89998137, "The playlist element's trim infos are out of the media's boundaries"),
                    new MvException.MvErrorItem("TRIM_LENGTH_NOT_SUPPORTED                         ",        0x89998138, "The playlist element's trim length is invalid (ex: zero, or audio and not 1.0)"),
                    new MvException.MvErrorItem("DURATION_LENGTH_NOT_SUPPORTED                     ",        0x89998139, "The playlist element's duration length is invalid (ex: zero)"),
                    new MvException.MvErrorItem("REQUEST_FLUSHED                                   ",        0x8999813A, "Operation on request failed because request is already completed and flushed."),
                    new MvException.MvErrorItem("FILEHANDLE_ALREADY_SET                            ",        0x8999813B, "SetFileHandle on a file handle object failed because the file handle has been set."),
                    new MvException.MvErrorItem("COUNT_OF_LIST_BUSY_BLOCKS_NON_0                   ",        0x8999813C, "In mvdcache , count of list busy blocks is not 0 . This is wrong when FlushCachedInformation is called on blockallocator."),
                    new MvException.MvErrorItem("OUT_OF_ORDER                                      ",        0x8999813D, "This is when a strict order is not respected."),
                    new MvException.MvErrorItem("FILEACCESS_OPENFILE_FAILED                        ",        0x8999813E, "File open failed in CMvdFileAccess module."),
                    new MvException.MvErrorItem("FILEACCESS_GET_FILE_SIZE_FAILED                   ",        0x8999813F, "GetFileSize failed in CMvdFileAccess module."),
                    new MvException.MvErrorItem("MPS_GOP_MEMORY_NOT_ASSIGNED                       ",        0x89998140, "the GOP does not contain a memory buffer yet"),
                    new MvException.MvErrorItem("MPS_FRAME_NOT_FOUND                               ",        0x89998141, "unable to find the specified frame"),
                    new MvException.MvErrorItem("MPS_GOP_CANCELLED                                 ",        0x89998142, "GOP was cancelled"),
                    new MvException.MvErrorItem("MPS_NO_MEMORY_PROVIDER                            ",        0x89998143, "no memory provider was specified"),
                    new MvException.MvErrorItem("MPS_WIDTH_NOT_SUPPORTED                           ",        0x89998144, "specified width is not supported"),
                    new MvException.MvErrorItem("MPS_HEIGHT_NOT_SUPPORTED                          ",        0x89998145, "specified height is not supported"),
                    new MvException.MvErrorItem("MPS_ASPECT_RATIO_NOT_SUPPORTED                    ",        0x89998146, "specified aspect ratio is not supported"),
                    new MvException.MvErrorItem("MPS_FRAME_RATE_NOT_SUPPORTED                      ",        0x89998147, "specified frame rate is not supported"),
                    new MvException.MvErrorItem("MPS_SCAN_MODE_NOT_SUPPORTED                       ",        0x89998148, "specified scan mode is not supported"),
                    new MvException.MvErrorItem("MPS_BIT_COUNT_NOT_SUPPORTED                       ",        0x89998149, "specified number of bits per pixel is not supported"),
                    new MvException.MvErrorItem("MPS_LEVEL_DOES_NOT_MATCH_RESOLUTION               ",        0x8999814A, "specified mpeg level is not supported in the specified resolution"),
                    new MvException.MvErrorItem("MPS_MQUANT_VALUE_NOT_ACCEPTED                     ",        0x8999814B, "specified mquant value is not supported"),
                    new MvException.MvErrorItem("MPS_INVALID_GOP_SIZE                              ",        0x8999814C, "specified GOP size is not supported"),
                    new MvException.MvErrorItem("MPS_INVALID_NUMBER_OF_B_FRAMES                    ",        0x8999814D, "specified number of B frames is not supported"),
                    new MvException.MvErrorItem("MPS_TIMECODE_EXCEEDS_MAXIMUM_VALUE                ",        0x8999814E, "specified timecode is not supported"),
                    new MvException.MvErrorItem("MPS_ENCODER_INITIALIZATION_FAILED                 ",        0x8999814F, "mvMpegStream encoder was unable to complete its initialization"),
                    new MvException.MvErrorItem("MPS_QFACTOR_NOT_SUPPORTED                         ",        0x89998150, "specified QFactor is not supported"),
                    new MvException.MvErrorItem("MPS_ENCODER_CLOSE_FAILED                          ",        0x89998151, "mvMpegStream encoder was unable to complete its close"),
                    new MvException.MvErrorItem("MPS_TIMEOUT_WAITING_FOR_ENCODER                   ",        0x89998152, "fatal internal mvMpegStream timeout"),
                    new MvException.MvErrorItem("MPS_PUTFRAME_SYNCHRONOUS_ERROR                    ",        0x89998153, "unable to encode the specified frame"),
                    new MvException.MvErrorItem("MPS_UNKNOWN_ENCODER_SURFACE                       ",        0x89998154, "mvMpegStream fatal internal error, unable to retrieve compressed surface"),
                    new MvException.MvErrorItem("MPS_GOP_LOCKED                                    ",        0x89998155, "the GOP is currently locked by mvMpegStream"),
                    new MvException.MvErrorItem("MPS_ENCODER_CLOSED                                ",        0x89998156, "the mvMpegStream encoder is closed, this operation is not valid at this time"),
                    new MvException.MvErrorItem("MPS_UNABLE_TO_RETRIEVE_GOP                        ",        0x89998157, "the mvMpegStream encoder failed to obtain a new GOP"),
                    new MvException.MvErrorItem("UNSUPPORTED_PRODUCTS_CONFIGURATION                ",        0x89998158, "Two differents Matrox product can't co-exist in the same system"),
                    new MvException.MvErrorItem("INVALID_PRODUCT_CONFIGURATION                     ",        0x89998159, "No valid Matrox product was found"),
                    new MvException.MvErrorItem("MPS_INVALID_DC_PRECISION                          ",        0x8999815A, "the mvMpegStream encoder DC precision is invalid"),
                    new MvException.MvErrorItem("MPS_INVALID_MOTION_SEARCH_TYPE                    ",        0x8999815B, "the mvMpegStream motion search type is invalid"),
                    new MvException.MvErrorItem("STATE_MISMATCH                                    ",        0x8999815C, "the device is not in a proper state. eg.instead of play state, the device is in stop state"),
                    new MvException.MvErrorItem("END_OF_TAPE                                       ",        0x8999815D, "the device reaches the end of the tape                  "),
                    new MvException.MvErrorItem("DEVICE_AUTO_STOP                                  ",        0x8999815E, "Some deck will stop itself after pausing for a while. The application needs to know this error to stop asking for buffer. "),
                    new MvException.MvErrorItem("BAD_GPU_DRIVER                                    ",        0x8999815F, "the current driver for the video card will cause problems."),
                    new MvException.MvErrorItem("FRAME_COUNT_LIMIT_REACHED                         ",        0x89998160, "the specified file can't store any more frames or samples, possibly because it would overflow the allocated AVI header size"),
                    new MvException.MvErrorItem("INCOMPATIBLE_BITS_PER_SAMPLE                      ",        0x89998161, "At audio sample creation, valid bits per sample is not compatible with total bits per sample"),
                    new MvException.MvErrorItem("DEVICE_IN_WRONG_STATE                             ",        0x89998162, "device is not in the expected state, causes: end-of-tape, the device is stopped by the user while it's playing or device is in local mode instead of remote mode"),
                    new MvException.MvErrorItem("TAPE_ABSENT                                       ",        0x89998163, "There is no tape installed in the device"),
                    new MvException.MvErrorItem("OUT_OF_MEMORY_DX                                  ",        0x89998164, "Not enough memory 3D DX to perform the operation"),
                    new MvException.MvErrorItem("INVALID_AUDIO_CHANNEL_TYPE                        ",        0x89998165, "Specified channel type not supported or invalid"),
                    new MvException.MvErrorItem("INVALID_AUDIO_SAMPLING_RATE                       ",        0x89998166, "Specified sampling rate not supported or invalid"),
                    new MvException.MvErrorItem("INVALID_AUDIO_DATA_TYPE                           ",        0x89998167, "Specified data type not supported or invalid"),
                    new MvException.MvErrorItem("IN_POINT_NOT_REACHED\t\t\t  \t\t            ",        0x89998168, "In point couldn't be found"),
                    new MvException.MvErrorItem("END_OF_FILE\t\t\t\t\t\t\t\t\t    ",        0x89998169, "End of file has been reached\t\t"),
                    new MvException.MvErrorItem("FILEACCESS_WRITE_FAILED\t\t\t\t\t        ",        0x8999816A, "Write to file failed"),
                    new MvException.MvErrorItem("FILEACCESS_READ_FAILED\t\t\t\t\t        ",        0x8999816B, "Reading a file failed"),
                    new MvException.MvErrorItem("INVALID_DONGLE_ID                                 ",        0x8999816C, "The MDUF dongle ID does not correspond to the board dongle ID."),
                    new MvException.MvErrorItem("INVALID_DONGLE_DATA                               ",        0x8999816D, "The MDUF dongle data does not correspond to the board dongle data."),
                    new MvException.MvErrorItem("INVALID_UPGRADE_MODEL                             ",        0x8999816E, "The requested upgrade model is not valid for the current board."),
                    new MvException.MvErrorItem("INVALID_OEM_ID                                    ",        0x8999816F, "The OEM ID does is not represented in the proper range."),
                    new MvException.MvErrorItem("INVALID_BOARD_PART_NUMBER                         ",        0x89998170, "The MDIF file part number does not match the MDIF dongle data."),
                    new MvException.MvErrorItem("NOT_LOCKED                                        ",        0x89998171, "Object is not locked (and it needs to be!)"),
                    new MvException.MvErrorItem("ALREADY_LOCKED                                    ",        0x89998172, "Object is already locked."),
                    new MvException.MvErrorItem("FAILED_TO_OPEN_FILE                               ",        0x89998173, "Failed to open the specified file"),
                    new MvException.MvErrorItem("INTERNAL_QUICKTIME_ERROR_OCCURED                  ",        0x89998174, "An internal quicktime error occured while playing the movie"),
                    new MvException.MvErrorItem("FAILED_TO_GET_AUDIO_DATA                          ",        0x89998175, "Failed to get audio data from the movie"),
                    new MvException.MvErrorItem("REQUIRE_QUICKTIME_7                               ",        0x89998176, "This module/functionnality requires QuickTime 7          "),
                    new MvException.MvErrorItem("FAILED_TO_ADD_VIDEO_DATA                          ",        0x89998177, "Failed to add video data to the movie file       "),
                    new MvException.MvErrorItem("FAILED_TO_ADD_AUDIO_DATA                          ",        0x89998178, "Failed to add audio data to the movie file"),
                    new MvException.MvErrorItem("FAILED_TO_INITIALIZE_COMPRESSION_SESSION          ",        0x89998179, "Failed to initialize a compression session"),
                    new MvException.MvErrorItem("FAILED_TO_COMPRESS_FRAME                          ",        0x8999817A, "Failed to compress a frame sent to the compressor"),
                    new MvException.MvErrorItem("OPTION_CREATION_FAILED                            ",        0x8999817B, "Failed to create an option for the compression session"),
                    new MvException.MvErrorItem("FAILED_TO_CREATE_PATH                             ",        0x8999817C, "An attempt to create a path failed"),
                    new MvException.MvErrorItem("FAILED_TO_FLATTEN_MOVIE                           ",        0x8999817D, "Failed to flatten the movie file to the specified destination"),
                    new MvException.MvErrorItem("THREAD_CREATION_FAILED                            ",        0x8999817E, "Failed to create a new thread"),
                    new MvException.MvErrorItem("AUDIO_EXTRACTION_INITIALIZATION_FAILED            ",        0x8999817F, "Failed to initialize the audio extraction module"),
                    new MvException.MvErrorItem("FILE_ALREADY_EXISTS                               ",        0x89998180, "The specified file already exists"),
                    new MvException.MvErrorItem("REBOOT_REQUIRED                                   ",        0x89998181, "A reboot is required for system to work well."),
                    new MvException.MvErrorItem("WINDOWS_MEDIA_AUDIO_CODEC_NOT_FOUND               ",        0x89998182, "The requested Windows Media Audio CODEC was not fond in the system."),
                    new MvException.MvErrorItem("VIDEO_POSITION_CANCELLED                          ",        0x89998183, "A video position that was expected has been cancelled (ex: disk read command cancel)"),
                    new MvException.MvErrorItem("AUDIO_POSITION_CANCELLED                          ",        0x89998184, "An audio position that was expected has been cancelled (ex: disk read command cancel)"),
                    new MvException.MvErrorItem("UNEXPECTED_GETPOSITION                            ",        0x89998185, "An internal GetPosition has failed (flex internal error)"),
                    new MvException.MvErrorItem("TIMEOUT_WAITING_FOR_FLEX_AV_CLIP                  ",        0x89998186, "Timeout while waiting for a flex av clip to return the data"),
                    new MvException.MvErrorItem("TIMEOUT_WAITING_FOR_THREAD                        ",        0x89998187, "Timeout while waiting for an internal thread to wake up"),
                    new MvException.MvErrorItem("OUT_OF_CACHE_MEMORY                               ",        0x89998188, "Unable to retrieve internal memory from the cache module"),
                    new MvException.MvErrorItem("MPEG_VIDEO_READ_FAILED                            ",        0x89998189, "An error occured while reading from the flex mpeg clip reader"),
                    new MvException.MvErrorItem("MPEG_AUDIO_READ_FAILED                            ",        0x89998190, "An error occured while reading from the flex mpeg clip reader"),
                    new MvException.MvErrorItem("MPEG_SEEK_FAILED                                  ",        0x89998191, "An error occured while seeking on the flex mpeg clip reader"),
                    new MvException.MvErrorItem("IONotSupported                       ",                0xefac9000, "Generic driver error: I/O is not supported"),
                    new MvException.MvErrorItem("InvalidSurfacePolarity               ",                0xefac9001, "Generic driver error: Invalid surface polarity"),
                    new MvException.MvErrorItem("InvalidSurfaceFormat                 ",                0xefac9002, "Generic driver error: Invalid surface format"),
                    new MvException.MvErrorItem("InvalidSurfaceBitCount               ",                0xefac9003, "Generic driver error: Invalid surface bit count"),
                    new MvException.MvErrorItem("InvalidSurface                       ",                0xefac9004, "Generic driver error: Invalid surface"),
                    new MvException.MvErrorItem("BufferInError                        ",                0xefac9005, "Generic driver error: Buffer error"),
                    new MvException.MvErrorItem("InvalidMemLocation                   ",                0xefac9006, "Generic driver error: Invalid memory location"),
                    new MvException.MvErrorItem("CustomResourcesError                 ",                0xefac9007, "Generic driver error: Custom Resources Error"),
                    new MvException.MvErrorItem("InvalidInterruptVector               ",                0xefac9008, "Generic driver error: Invalid interrupt vector value"),
                    new MvException.MvErrorItem("QueryBusInterfaceFailure             ",                0xefac9009, "Generic driver error: Query Bus interface failure"),
                    new MvException.MvErrorItem("QueryInterstackInterfaceFailure      ",                0xefac900a, "Generic driver error: Query interstack interface failure"),
                    new MvException.MvErrorItem("InvalidInterfacePointer              ",                0xefac900b, "Generic driver error: Invalid interface pointer"),
                    new MvException.MvErrorItem("InvalidAudioSamplesSize              ",                0xefac900c, "Generic driver error: The audio samples size is not modulo the number of tracks"),
                    new MvException.MvErrorItem("InvalidParameterSize                 ",                0xefac900d, "Generic driver error: The size of one of the passed parameter(s) is invalid"),
                    new MvException.MvErrorItem("SourceSynchroInError                 ",                0xefac900e, "Generic driver error: Source Synchro In Error"),
                    new MvException.MvErrorItem("DestinationSynchroInError            ",                0xefac900f, "Generic driver error: Destination Synchro In Error"),
                    new MvException.MvErrorItem("VbiNotSupported                      ",                0xefac9010, "Generic driver error: Vbi is not supported"),
                    new MvException.MvErrorItem("IOParamOutOfRange                    ",                0xeb0b9000, "ABOB error: I/O Parameter out of range"),
                    new MvException.MvErrorItem("IOCalculationError                   ",                0xeb0b9001, "ABOB error: I/O calculation error"),
                    new MvException.MvErrorItem("IOBobInternalError                   ",                0xeb0b9002, "ABOB error: BOB internal error"),
                    new MvException.MvErrorItem("IOInvalidIOCardId                    ",                0xeb0b9003, "ABOB error: Invalid IO card ID"),
                    new MvException.MvErrorItem("IOInavlidNotification                ",                0xeb0b9004, "ABOB error: Invalid IO notification"),
                    new MvException.MvErrorItem("ParamOutOfRange                      ",                0xe30f9000, "HDBOB error: parameter out of range"),
                    new MvException.MvErrorItem("CalculationError                     ",                0xe30f9001, "HDBOB error: calculation error"),
                    new MvException.MvErrorItem("UnsupportedGenlockResolution         ",                0xe30f9002, "HDBOB error: unsupported genlock resolution"),
                    new MvException.MvErrorItem("UnsupportedInputResolution           ",                0xe30f9003, "HDBOB error: unsupported input resolution"),
                    new MvException.MvErrorItem("NoCurrentResolution                  ",                0xe400f000, "HQScaler error: no current resolutin"),
                    new MvException.MvErrorItem("NoIOResolution                       ",                0xe400f001, "HQScaler error: no IO resolution"),
                    new MvException.MvErrorItem("SurfaceResolutionMismatch            ",                0xe400f002, "HQScaler error: surface resolution mismatches"),
                    new MvException.MvErrorItem("SurfaceNULL                          ",                0xe400f003, "HQScaler error: null surface"),
                    new MvException.MvErrorItem("InvalidInputRectangle                ",                0xe400f004, "HQScaler error: invalid input rectangle"),
                    new MvException.MvErrorItem("InvalidOutputRectangle               ",                0xe400f005, "HQScaler error: invalid output rectangle"),
                    new MvException.MvErrorItem("Invalid32Sequence                    ",                0xe400f006, "HQScaler error: invalid 32 sequence"),
                    new MvException.MvErrorItem("BufferAlreadyQueued                  ",                0xe400f007, "HQScaler error: buffer already queued"),
                    new MvException.MvErrorItem("SetCallbackFailed                    ",                0xe30c1000, "Input error: set callback failed"),
                    new MvException.MvErrorItem("PrerollNotRespected                  ",                0xe30c1001, "Input error: preroll not respected"),
                    new MvException.MvErrorItem("InvalidStartTime                     ",                0xe30c1002, "Input error: invalid start time"),
                    new MvException.MvErrorItem("InvalidVbiTime                       ",                0xe30c1003, "Input error: The time of the vbi surface must match the video surface"),
                    new MvException.MvErrorItem("InvalidVbiSettings                   ",                0xe30c1004, "Input error: The software setting of vbi must match the hardware setting of Vbi."),
                    new MvException.MvErrorItem("InvalidRectangle                     ",                0xe312a000, "LQ Scaler error: invalid rectangle"),
                    new MvException.MvErrorItem("InvalidHzScalingFactor               ",                0xe312a001, "LQ Scaler error: invalid horizontal scaling factor"),
                    new MvException.MvErrorItem("InvalidVtScalingFactor               ",                0xe312a002, "LQ Scaler error: invalid vertital scaling factor"),
                    new MvException.MvErrorItem("NoDestinationPitchSupported          ",                0xe312a003, "LQ Scaler error: no destination pitch is supported"),
                    new MvException.MvErrorItem("InvalidSourceSurfacePolarity         ",                0xe312a004, "LQ Scaler error: invalid source surface polarity"),
                    new MvException.MvErrorItem("InvalidDestinationSurfacePolarity    ",                0xe312a005, "LQ Scaler error: invalid destination surface polarity"),
                    new MvException.MvErrorItem("InvalidStatusValue                   ",                0xe312a006, "LQ Scaler error: Invalid Status Value"),
                    new MvException.MvErrorItem("ScalingNotSupported                  ",                0xe312a007, "LQ Scaler error: Scaling not supported"),
                    new MvException.MvErrorItem("InvalidHwID                          ",                0xe313f001, "Memory manager error: invalid hardware ID"),
                    new MvException.MvErrorItem("InvalidParameters                    ",                0xe313f002, "Memory manager error: invalid parameters"),
                    new MvException.MvErrorItem("NoOnBoardMemory                      ",                0xe313f003, "Memory manager error: no on board memory"),
                    new MvException.MvErrorItem("InvalidStructSize                    ",                0xe313f004, "Memory manager error: invalid struct size"),
                    new MvException.MvErrorItem("InvalidStructVersion                 ",                0xe313f005, "Memory manager error: invalid struct version"),
                    new MvException.MvErrorItem("InvalidBitCount                      ",                0xe313f006, "Memory manager error: invalid bit count"),
                    new MvException.MvErrorItem("MemoryFreeFailure                    ",                0xe313f007, "Memory manager error: free memory failed"),
                    new MvException.MvErrorItem("AvailableFnCallFailure               ",                0xe313f008, "Memory manager error: available function call failed "),
                    new MvException.MvErrorItem("InvalidWidth                         ",                0xe313f009, "Memory manager error: invalid width"),
                    new MvException.MvErrorItem("NewDescriptionSizeTooBig             ",                0xe313f00a, "Memory manager error: New surface description size is bigger then the already allocated buffer size."),
                    new MvException.MvErrorItem("InvalidCurrentThreadPriority         ",                0xe3060000, "Misc error: Invalid Current Thread Priority"),
                    new MvException.MvErrorItem("InvalidNewThreadPriority             ",                0xe3060001, "Misc error: Invalid New Thread Priority"),
                    new MvException.MvErrorItem("UnableAllocateMemoryDescriptor       ",                0xe3060002, "Misc error: Unable Allocate Memory Descriptor"),
                    new MvException.MvErrorItem("AddListItemError                     ",                0xe3060003, "Misc error: Add List Item Error"),
                    new MvException.MvErrorItem("RemoveListItemError                  ",                0xe3060004, "Misc error: Remove List Item Error"),
                    new MvException.MvErrorItem("CantFindListItem                     ",                0xe3060005, "Misc error: Can't Find List Item"),
                    new MvException.MvErrorItem("ObjectCreationFailed                 ",                0xe3060006, "Misc error: Object Creation Failed"),
                    new MvException.MvErrorItem("MemoryMappingError                   ",                0xe3060007, "Misc error: Memory Mapping Error"),
                    new MvException.MvErrorItem("ReadDoneCountNotNull                 ",                0xe3060008, "Misc error: Read Done Count Not Null"),
                    new MvException.MvErrorItem("WriteDoneCountNotNull                ",                0xe3060009, "Misc error: Write Done Count Not Null"),
                    new MvException.MvErrorItem("SynchroObjStillReferenced            ",                0xe306000a, "Misc error: Synchro Object Still Referenced"),
                    new MvException.MvErrorItem("ValueAlreadySet                      ",                0xe306000b, "Misc error: Value Already Set"),
                    new MvException.MvErrorItem("NotLastTransfer                      ",                0xe306000c, "Misc error: Not Last Transfer"),
                    new MvException.MvErrorItem("ReadDoneCountError                   ",                0xe306000d, "Misc error: Read Done Count Error"),
                    new MvException.MvErrorItem("WriteDoneCountError                  ",                0xe306000e, "Misc error: Write Done Count Error"),
                    new MvException.MvErrorItem("NoMoreSynchroAvailable               ",                0xe306000f, "Misc error: No More Synchro Available"),
                    new MvException.MvErrorItem("Cancelled                            ",                0xe306f000, "Sync: Output dropped a buffer, cancelled"),
                    new MvException.MvErrorItem("HwFailure                            ",                0xe306f001, "Sync: HW failure"),
                    new MvException.MvErrorItem("PlayedLate                           ",                0xa306f002, "Sync: Output dropped a buffer, played late"),
                    new MvException.MvErrorItem("CancelledLate                        ",                0xa306f003, "Sync: Output dropped a buffer, cancelled late"),
                    new MvException.MvErrorItem("RepeatedFrame                        ",                0xa306f004, "Sync: Output repeated a buffer"),
                    new MvException.MvErrorItem("ReadCntError                         ",                0xe306f005, "Sync: Read count error"),
                    new MvException.MvErrorItem("WriteCntError                        ",                0xe306f006, "Sync: Write count error"),
                    new MvException.MvErrorItem("InvalidDeviceState                   ",                0xe306f007, "Sync: Invalid device state"),
                    new MvException.MvErrorItem("InvalidBuffer                        ",                0xe306f008, "Sync: Invalid buffer"),
                    new MvException.MvErrorItem("QueueBufferFull                      ",                0xe306f009, "Sync: Buffer queue is full"),
                    new MvException.MvErrorItem("InvalidBufferUnstableInputSignal     ",                0xa306f00a, "Sync: The input signal has been unstable during buffer usage into the hardware, it is (or could be) invalid"),
                    new MvException.MvErrorItem("InvalidBufferUnstableGenlockSignal   ",                0xa306f00b, "Sync: The genlock signal has been unstable during buffer usage into the hardware, it is (or could be) invalid"),
                    new MvException.MvErrorItem("InvalidBufferTime                    ",                0xa306f00c, "Sync: Invalid buffer time (late or not respect the preroll)"),
                    new MvException.MvErrorItem("DeviceNotReady                       ",                0xa306f00d, "Sync: Device cannot accept buffer because it is busy"),
                    new MvException.MvErrorItem("InvalidBufferNoInputSignal           ",                0xa306f00e, "Sync: The input signal has not been detected during buffer usage into the hardware, it is mostly black"),
                    new MvException.MvErrorItem("InterruptDropped                     ",                0xa306f00f, "Sync: An interrupt was missed. The delay between two Isr was too long."),
                    new MvException.MvErrorItem("OutOfBuffer                          ",                0xa306f010, "Sync: The input does not have any other buffers to capture."),
                    new MvException.MvErrorItem("InvalidBufferSize                    ",                0xe306f011, "Sync: Invalid buffer size = 0"),
                    new MvException.MvErrorItem("InvalidBufferFormat                  ",                0xe306f012, "Sync: Invalid buffer format"),
                    new MvException.MvErrorItem("InvalidBufferPointer                 ",                0xe306f013, "Sync: Invalid buffer pointer"),
                    new MvException.MvErrorItem("InvalidBufferForRead                 ",                0xe306f014, "Sync: Invalid buffer for read (not ready for read)"),
                    new MvException.MvErrorItem("ErrorNestedEffect                    ",                0xe3150000, "Mmgd error: Nested Effect"),
                    new MvException.MvErrorItem("ErrorEffectInputInError              ",                0xe3150001, "Mmgd error: Effect Input In Error"),
                    new MvException.MvErrorItem("ErrorEffectOutputInError             ",                0xe3150002, "Mmgd error: Effect Output In Error"),
                    new MvException.MvErrorItem("ErrorTooManyEffectsInQueue           ",                0xe3150003, "Mmgd error: Too Many Effects In Queue"),
                    new MvException.MvErrorItem("ErrorUnexpectedEndSynchronizedAccess ",                0xe3150004, "Mmgd error: Unexpected End Synchronized Access"),
                    new MvException.MvErrorItem("ErrorUnexpectedNotificationReceived  ",                0xe3150005, "Mmgd error: Unexpected Notification Received"),
                    new MvException.MvErrorItem("ErrorFlushingAllPendingData          ",                0xe3150006, "Mmgd error: Flushing All Pending Data"),
                    new MvException.MvErrorItem("ErrorTooManyInputSurfaces            ",                0xe3150007, "Mmgd error: Too Many Input Surfaces"),
                    new MvException.MvErrorItem("ErrorOutOfBusMasteringBuffers        ",                0xe3150008, "Mmgd error: Out Of Bus Mastering Buffers"),
                    new MvException.MvErrorItem("InvalidSynchroObject                 ",                0xe31aa000, "Neptune error: Invalid Synchro Object"),
                    new MvException.MvErrorItem("InvalidStructureSize                 ",                0xe31aa001, "Neptune error: Invalid Structure Size"),
                    new MvException.MvErrorItem("InvalidSurfaceSize                   ",                0xe31aa002, "Neptune error: Invalid Surface Size"),
                    new MvException.MvErrorItem("InvalidTransferObject                ",                0xe31aa003, "Neptune error: Invalid Transfer Object"),
                    new MvException.MvErrorItem("InvalidDestinationSurfaceSize        ",                0xe31aa004, "Neptune error: Invalid Destination Surface Size"),
                    new MvException.MvErrorItem("DestinationBiggerThanEres            ",                0xe31aa005, "Neptune error: Destination Bigger Than Eres"),
                    new MvException.MvErrorItem("AddToWaitingListFailed               ",                0xe31aa006, "Neptune error: Add To Waiting List Failed"),
                    new MvException.MvErrorItem("InvalidSurfaceDimension              ",                0xe31aa007, "Neptune error: Invalid Surface Dimension"),
                    new MvException.MvErrorItem("InvalidShapeAttributeForInputTx      ",                0xe31aa008, "Neptune error: Invalid shape combination for input transfer"),
                    new MvException.MvErrorItem("InvalidShapeAttributeForOutputTx     ",                0xe31aa009, "Neptune error: Invalid shape combination for output transfer"),
                    new MvException.MvErrorItem("InvalidBoardId                       ",                0xe31ef001, "OnBoardIO error: Invalid Board ID"),
                    new MvException.MvErrorItem("UnsupportedInterruptVector           ",                0xe31ef002, "OnBoardIO error: Unsupported interrupt vector"),
                    new MvException.MvErrorItem("UnsupportedInterruptStatus           ",                0xe31ef003, "OnBoardIO error: Unsupported interrupt status"),
                    new MvException.MvErrorItem("UnsupportedControlParameter          ",                0xe31ef004, "OnBoardIO error: Unsupported parameter"),
                    new MvException.MvErrorItem("CommandNotSupported                  ",                0xe31ef005, "OnBoardIO error: Command (SetDefault, GetDefault, SetCurrent, ...) not supported"),
                    new MvException.MvErrorItem("UnsupportedVInChannel                ",                0xe31ef006, "OnBoardIO error: Unsupported video input channel"),
                    new MvException.MvErrorItem("UnsupportedVOutChannel               ",                0xe31ef007, "OnBoardIO error: Unsupported video output channel"),
                    new MvException.MvErrorItem("UnsupportedVInSource                 ",                0xe31ef008, "OnBoardIO error: Unsupported video input source"),
                    new MvException.MvErrorItem("UnsupportedGenlockSource             ",                0xe31ef009, "OnBoardIO error: Unsupported genlock input source"),
                    new MvException.MvErrorItem("ParameterOutOfRange                  ",                0xe31ef00a, "OnBoardIO error: Parameter out of range"),
                    new MvException.MvErrorItem("InvalidVideoChannelForParam          ",                0xe31ef00b, "OnBoardIO error: Invalid video channel for the specified paramater"),
                    new MvException.MvErrorItem("ComputationError                     ",                0xe31ef00c, "OnBoardIO error: Computation error"),
                    new MvException.MvErrorItem("InvalidGenlockRes                    ",                0xe31ef00d, "OnBoardIO error: Genlock resolution invalid"),
                    new MvException.MvErrorItem("InvalidInOutRes                      ",                0xe31ef00e, "OnBoardIO error: Input/Output resolution invalid"),
                    new MvException.MvErrorItem("InvalidGenlockStatus                 ",                0xe31ef00f, "OnBoardIO error: Invalid genlock status combination"),
                    new MvException.MvErrorItem("InterfacePtrNotFound                 ",                0xe31ef010, "OnBoardIO error: The interface pointer was not found in the IF Container list."),
                    new MvException.MvErrorItem("UnsupportedEAInChannel               ",                0xe31ef011, "OnBoardIO error: Unsupported embedded audio input channel"),
                    new MvException.MvErrorItem("UnsupportedEAOutChannel              ",                0xe31ef012, "OnBoardIO error: Unsupported embedded audio output channel"),
                    new MvException.MvErrorItem("UnsupportedAudioCaptureChannel       ",                0xe31ef013, "OnBoardIO error: Unsupported audio capture channel"),
                    new MvException.MvErrorItem("UnsupportedAudioPlaybackChannel      ",                0xe31ef014, "OnBoardIO error: Unsupported audio playback channel"),
                    new MvException.MvErrorItem("UnsupportedCaptureAudioSource        ",                0xe31ef015, "OnBoardIO error: Unsupported capture audio source"),
                    new MvException.MvErrorItem("UnsupportedAesEbuInputChannel        ",                0xe31ef016, "OnBoardIO error: Unsupported AES/EBU input channel"),
                    new MvException.MvErrorItem("UnsupportedAesEbuOutputChannel       ",                0xe31ef017, "OnBoardIO error: Unsupported AES/EBU output channel"),
                    new MvException.MvErrorItem("UnsupportedAudioCaptureClkSrc        ",                0xe31ef018, "OnBoardIO error: Unsupported audio capture clock source"),
                    new MvException.MvErrorItem("PowerPCTimeOut                       ",                0xe31ef019, "OnBoardIO error: Timeout expired while waiting for the PPC"),
                    new MvException.MvErrorItem("PowerPCReturnedError                 ",                0xe31ef01A, "OnBoardIO error: An error command was returned by the Power PC unit."),
                    new MvException.MvErrorItem("PowerPCWrongAnswer                   ",                0xe31ef01B, "OnBoardIO error: The PowerPC did not answer with the right command."),
                    new MvException.MvErrorItem("PowerPCInvalidCommand                ",                0xe31ef01C, "OnBoardIO error: The returned command does not exist."),
                    new MvException.MvErrorItem("PowerPCInvalidCommandSize            ",                0xe31ef01D, "OnBoardIO error: The returned size of the specified command is not right."),
                    new MvException.MvErrorItem("PowerPCInvalidPageCntAndSize         ",                0xe31ef01E, "OnBoardIO error: The dongle EEPROM page size or count is invalid"),
                    new MvException.MvErrorItem("PowerPCWrongDongleMemoryPage         ",                0xe31ef01F, "OnBoardIO error: Wrong dongle memory page returned."),
                    new MvException.MvErrorItem("PowerPCWrongPageOffset               ",                0xe31ef020, "OnBoardIO error: The page offset is not the one asked for."),
                    new MvException.MvErrorItem("PowerPCWrongPagePartSize             ",                0xe31ef021, "OnBoardIO error: The page size is not the one asked for."),
                    new MvException.MvErrorItem("PowerPCInitializationFailed          ",                0xe31ef022, "OnBoardIO error: The initialization of the Power PC controller object has failed."),
                    new MvException.MvErrorItem("InvalidVideoSignalType               ",                0xe31ef023, "OnBoardIO error: Invalid video signal type"),
                    new MvException.MvErrorItem("DongleWrongInitialCRC                ",                0xe31ef024, "OnBoardIO error: The dongle content has a wrong CRC before the operation"),
                    new MvException.MvErrorItem("DataWrongCRC                         ",                0xe31ef025, "OnBoardIO error: The data provided has wrong CRC"),
                    new MvException.MvErrorItem("DongleDataCheckFailed                ",                0xe31ef026, "OnBoardIO error: The dongle content after the operation is not the expected one"),
                    new MvException.MvErrorItem("DongleReturnedError                  ",                0xe31ef027, "OnBoardIO error: The dongle returned an error"),
                    new MvException.MvErrorItem("UnsupportedEDIDVersion               ",                0xe31ef028, "OnBoardIO error: The version of the EDID structure contained in the monitor's EEPROM is not supported by this driver."),
                    new MvException.MvErrorItem("EDIDChecksumError                    ",                0xe31ef029, "OnBoardIO error: Checksum error in the EDID data of DVI monitor"),
                    new MvException.MvErrorItem("InformationUnavailable               ",                0xe31ef02A, "OnBoardIO error: The require information cannot be found and in therefore not available."),
                    new MvException.MvErrorItem("OutputBufferLate                     ",                0x230d0000, "mvkOutput error: OutputBufferLate"),
                    new MvException.MvErrorItem("InitializationFailed                 ",                0xe30df002, "Output error: Initialization Failed"),
                    new MvException.MvErrorItem("SourceBufferInError                  ",                0xe30df003, "Output error: Source Buffer In Error"),
                    new MvException.MvErrorItem("CantGetClockPtr                      ",                0xe30df005, "Output error: Can't Get Clock Ptr"),
                    new MvException.MvErrorItem("SetCallbackError                     ",                0xe30df006, "Output error: Set Callback Error"),
                    new MvException.MvErrorItem("ClearCallbackError                   ",                0xe30df007, "Output error: Clear Callback Error"),
                    new MvException.MvErrorItem("InterfaceNotAvailable                ",                0xe30df008, "Output error: Interface is Not Available"),
                    new MvException.MvErrorItem("CantGetResolutions                   ",                0xe30df009, "Output error: Can't Get Resolutions"),
                    new MvException.MvErrorItem("EventsNotCreated                     ",                0xe30df00a, "Output error: Events is Not Created"),
                    new MvException.MvErrorItem("SetStillModeTooLate                  ",                0xe30df00c, "Output error: Set Still Mode Too Late"),
                    new MvException.MvErrorItem("QueueItemError                       ",                0xe30df00d, "Output error: Queue Item Error"),
                    new MvException.MvErrorItem("QueueError                           ",                0xe30df00e, "Output error: Queue Error"),
                    new MvException.MvErrorItem("UnQueueError                         ",                0xe30df00f, "Output error: UnQueue Error"),
                    new MvException.MvErrorItem("SynchroInError                       ",                0xe30df010, "Output error: Synchro In Error"),
                    new MvException.MvErrorItem("RegisterForReadFailed                ",                0xe30df011, "Output error: Register For Read Failed"),
                    new MvException.MvErrorItem("OutputBufferLateError                ",                0xe30df012, "Output error: Output Buffer Late Error"),
                    new MvException.MvErrorItem("BufferTimeAlreadyQueued              ",                0xe30df013, "Output error: Buffer Time Already Queued"),
                    new MvException.MvErrorItem("PolarityMismatch                     ",                0xe30df014, "Output error: Polarity Mismatches"),
                    new MvException.MvErrorItem("BufferOutOfOrder                     ",                0xe30df015, "Output error: Buffer is Out Of Order"),
                    new MvException.MvErrorItem("RequestLate                          ",                0xe30df016, "Output error:  Request is Late"),
                    new MvException.MvErrorItem("AddBufferFailed                      ",                0xe30d0100, "Output IoCtl ORed error: Add Buffer Failed"),
                    new MvException.MvErrorItem("SetStillModeFailed                   ",                0xe30d0200, "Output IoCtl ORed error: Set Still Mode Failed"),
                    new MvException.MvErrorItem("CancelAllFailed                      ",                0xe30d0300, "Output IoCtl ORed error: Cancel All Failed"),
                    new MvException.MvErrorItem("CancelFromFailed                     ",                0xe30d0400, "Output IoCtl ORed error: Cancel From Failed"),
                    new MvException.MvErrorItem("GetPrerollFailed                     ",                0xe30d0500, "Output IoCtl ORed error: Get Preroll Failed"),
                    new MvException.MvErrorItem("GetNotifEventsFailed                 ",                0xe30d0600, "Output IoCtl ORed error: Get Notif Events Failed"),
                    new MvException.MvErrorItem("InvalidPointer                       ",                0xe3000000, "System clock error: Invalid Pointer"),
                    new MvException.MvErrorItem("InvalidSystemClockResolution         ",                0xe3000001, "System clock error: Invalid system clock resolution Resolution"),
                    new MvException.MvErrorItem("InvalidBoardID                       ",                0xe314f000, "Transfer error: Invalid Board ID"),
                    new MvException.MvErrorItem("InvalidMemLocationParams             ",                0xe314f001, "Transfer error: Invalid Memory Location Params"),
                    new MvException.MvErrorItem("SGBufferError                        ",                0xe314f002, "Transfer error: SG Buffer Error"),
                    new MvException.MvErrorItem("SGListGenerateError                  ",                0xe314f003, "Transfer error: SG List Generate Error"),
                    new MvException.MvErrorItem("InvalidTxStatusValue                 ",                0xe314f004, "Transfer error: Invalid Tx Status Value"),
                    new MvException.MvErrorItem("InvalidTransferSize                  ",                0xe314f005, "Transfer error: Invalid video transfer size"),
                    new MvException.MvErrorItem("InvalidHostBuffer                    ",                0xe314f006, "Transfer error: Invalid parameter(s) in host memory buffer"),
                    new MvException.MvErrorItem("InvalidLocalBuffer                   ",                0xe314f007, "Transfer error: Invalid parameter(s) in local memory buffer"),
                    new MvException.MvErrorItem("HostBufferNotQuadWordAligned         ",                0xe314f008, "Transfer error: The received host buffer is not quadword aligned"),
                    new MvException.MvErrorItem("SynchroUsageProblem                  ",                0xe314f009, "Transfer error: Problem using synchro of buffer"),
                    new MvException.MvErrorItem("AudioSizesNotEqual                   ",                0xe314f00A, "Transfer error: The local and host memory buffers must have the same size "),
                    new MvException.MvErrorItem("AudioNumberOfTracksNotEqual          ",                0xe314f00B, "Transfer error: The local and host memory buffers must have the same number of tracks "),
                    new MvException.MvErrorItem("ComponentBitCountNotEqual            ",                0xe314f00C, "Transfer error: The local and host memory buffers must have the same component bit count"),
                    new MvException.MvErrorItem("AudioBitsPerSampleNotEqual           ",                0xe314f00D, "Transfer error: The local and host audio buffers must have the same number of valid bits per sample"),
                    new MvException.MvErrorItem("InvalidAudioSamplesCount             ",                0xe31f0000, "Audio input error: The audio samples count is not supported vs the input resolution"),
                    new MvException.MvErrorItem("InvalidAudioSamplesPolarity          ",                0xe31f0001, "Audio input error: The audio samples polarity is not supported vs the input resolution"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidDataType      ",                0xe31f0002, "Audio input error: Buffer data type not matching the channel data type "),
                    new MvException.MvErrorItem("AudioInputBufferInvalidNumberOfTracks",                0xe31f0003, "Audio input error: Buffer data has invalid number of tracks "),
                    new MvException.MvErrorItem("AudioOutputBufferLate                ",                0xe3200000, "Audio output error: BufferLate"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidDataType     ",                0xe3200001, "Audio output error: Buffer data type not matching the channel data type "),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidNumberOfTracks",                0xe3200002, "Audio output error: Buffer data has invalid number of tracks "),
                    new MvException.MvErrorItem("MasterInterruptError                 ",                0xebad3000, "Bus error: Master Interrupt Error"),
                    new MvException.MvErrorItem("InvalidRegisterLUT                   ",                0xebad3001, "Bus error: Invalid Register LUT"),
                    new MvException.MvErrorItem("PciDmaAddressError                   ",                0xebad3002, "Bus error: Pci Dma Address Error"),
                    new MvException.MvErrorItem("DwnldBobFpgaTimeOut                  ",                0xebad3003, "Bus error: Download Bob Fpga TimeOut"),
                    new MvException.MvErrorItem("BobDetectionFailed                   ",                0xebad3004, "Bus error: Bob Detection Failed"),
                    new MvException.MvErrorItem("InvalidIntDescriptor                 ",                0xebad3005, "Bus error: Invalid Int Descriptor"),
                    new MvException.MvErrorItem("InvalidGennumStandards               ",                0xebad3006, "Bus error: Invalid Gennum Standards"),
                    new MvException.MvErrorItem("InvalidInterruptSource               ",                0xebad3007, "Bus error: Invalid interrupt source"),
                    new MvException.MvErrorItem("BadSriCall                           ",                0xebad3008, "Bus error: SRI bus cannot work at execution level > keDeferedInterruptExecutionLevel"),
                    new MvException.MvErrorItem("SriTimeout                           ",                0xebad3009, "Bus error: A timeout has happen while using the SRI bus"),
                    new MvException.MvErrorItem("SriInvalidAddress                    ",                0xebad300a, "Bus error: Error acknowledging the address on the SRI bus "),
                    new MvException.MvErrorItem("SriHpDataAlreadyValid                ",                0xebad300b, "Bus error: SRI bus state error"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidSize          ",                0xe3070000, "Audio intput error: Buffer size =0"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidFormat        ",                0xe3070001, "Audio input error: Buffer format != 32 bits"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidChannel       ",                0xe3070002, "Audio input error: Buffer channel != 2 (stereo)"),
                    new MvException.MvErrorItem("AudioInputInvalidStartTime           ",                0xe3070003, "Audio input error: Start time invalid (not respect preroll)"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidMemory        ",                0xe3070004, "Audio input error: Buffer host memory invalid"),
                    new MvException.MvErrorItem("AudioInputQueueFull                  ",                0xe3070005, "Audio input error: Buffer queue overflow"),
                    new MvException.MvErrorItem("AudioInputBufferInvalidTime          ",                0xe3070006, "Audio input error: Buffer with invalid time"),
                    new MvException.MvErrorItem("AudioInputDeviceNotReady             ",                0xe3070007, "Audio input error: input DMA not ready then can't start"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidSize         ",                0xe3070008, "Audio output error: Buffer size =0"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidFormat       ",                0xe3070009, "Audio output error: Buffer format != 32 bits"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidChannel      ",                0xe307000a, "Audio output error: Buffer channel != 2 (stereo)"),
                    new MvException.MvErrorItem("AudioOutputInvalidStartTime          ",                0xe307000b, "Audio output error: Start time invalid (not respect preroll)"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidMemory       ",                0xe307000c, "Audio output error: Buffer host memory invalid"),
                    new MvException.MvErrorItem("AudioOutputQueueFull                 ",                0xe307000d, "Audio output error: Buffer queue overflow"),
                    new MvException.MvErrorItem("AudioOutputBufferInvalidTime         ",                0xe307000e, "Audio output error: Buffer with invalid time"),
                    new MvException.MvErrorItem("MxoStateAlreadyLocked                ",                0xe3370000, "The MXO State is already Locked by another process or thread."),
                    new MvException.MvErrorItem("MxoStateNotLocked                    ",                0xe3370001, "The MXO State is not locked by any process."),
                    new MvException.MvErrorItem("MxoStateAlreadyLockedByAnotherProcess",                0xe3370002, "The MXO State is already locked by another process."),
                    new MvException.MvErrorItem("MxoNotReadyYet                       ",                0xe3370003, "The MXO box is not yet ready to be lock."),
                    new MvException.MvErrorItem("MxoStateAlreadyLockedByAnotherThreadInSameProcess  ",  0xe3370004, "The MXO State is already locked by another thread in the same process."),
                    new MvException.MvErrorItem("MxoStateBeingUnplugged               ",                0xe3370005, "The MXO is unplugged, so the driver is shutting down")    
                   });
            }
        }

        static string[] Severity = { "Success", "Informational", "Warning", "Error" };

		/// <summary>
		/// Computes the message with the static GetMessage before the base constructor runs, since
		/// instance members cannot be used in a constructor initializer. comException becomes
		/// InnerException. A null comException fails with NullReferenceException inside GetMessage,
		/// before any Exception state is set.
		/// </summary>
		public MvException(System.Runtime.InteropServices.COMException comException) : base(GetMessage(comException), comException)
		{
		}

		/// <summary>
		/// Builds the message in up to three steps: a split lookup for codes whose upper 16 bits
		/// are 0xe30d, then a whole-code lookup, then the COMException's Message as a fallback. The
		/// result is the joined text of two entries, the text of one entry, or the COM message.
		/// </summary>
		private static string GetMessage(System.Runtime.InteropServices.COMException comException)
		{
            // ErrorCode is the HRESULT as an int. Widening it to Int64 sign-extends negative
            // values, so 0xe30df312 becomes 0xFFFFFFFFe30df312, and the mask below must discard
            // those upper bits.
            Int64 code = comException.ErrorCode;

			// 0xffff0000 is a uint literal promoted to long with zero upper bits, so the AND keeps
			// only bits 16 to 31 and drops the sign extension. With code 0xFFFFFFFFe30df312 the
			// result is 0xe30d0000, which equals the long value of 0xe30d0000, so the branch is
			// entered. A code such as 0x230d0000 differs in the top byte and skips it.
			if((code & 0xffff0000) == 0xe30d0000)
			{
				// special Flex Failure Code containing two hresults

				int code1 = (int)code & unchecked((int)0xffff0f00);
				// The two masks split the low 16 bits. code1 keeps bits 8 to 11 and clears bits 0
				// to 7 and 12 to 15, while code2 clears bits 8 to 11 and keeps the rest. (int)code
				// drops the sign extension and restores the original bits. For 0xe30df312, code1
				// is 0xe30d0300 and code2 is 0xe30df012, and both have entries in the table.
				int code2 = (int)code & unchecked((int)0xfffff0ff);

				// code1 decides which path is taken. If it has no entry, the split is abandoned
				// and the whole code is looked up below. For 0xe30df003, code1 is 0xe30d0000,
				// which has no entry, so control falls through and finds the 0xe30df003 entry
				// itself.
				MvErrorItem err1 = MvErrorItem.Get(code1);

				// Once code1 matches, the result is settled inside this block, and the whole-code
				// lookup below is not reached for this code.
				if(err1 != null)
				{
                    // code2 carries the bits that code1 cleared. For 0xe30d0100, code2 is
                    // 0xe30d0000, which has no entry.
                    MvException.MvErrorItem err2 = MvException.MvErrorItem.Get(code2);

					// When only code1 matches, the COM message is returned rather than the code1
					// text alone; for example, 0xe30d0100 yields comException.Message. When both
					// match, the two ToString results are joined with no separator, so 0xe30df312
					// gives "Output IoCtl ORed error: Cancel All Failed
					// (0xe30d0300,CancelAllFailed)Output error: Output Buffer Late Error
					// (0xe30df012,OutputBufferLateError)".
					if(err2 == null)
						return comException.Message;
					else
						return err1.ToString() + err2.ToString();
				}
			}

            // Reached for every code outside the 0xe30d group, and for 0xe30d codes whose code1
            // part has no entry. (int)code again restores the original 32 bits, so 0x89998FFF,
            // held as -1986424833 after the cast, finds the FAIL entry.
            MvException.MvErrorItem err = MvException.MvErrorItem.Get((int)code);

			// A code absent from the table keeps the COM layer's own message text. Otherwise the
			// entry's ToString, such as "Generic error. (0x89998fff,FAIL)", replaces it.
			if(err == null)
				return comException.Message;
			else
				return err.ToString();
        }
	}
}
