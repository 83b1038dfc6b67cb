/*
 * Keeps a static registry of broadcast output boards and at most one open board. The static
 * constructor finds every IBoardVendor class in this assembly and registers the boards of vendors
 * whose API is available, with NoneBoard_Vendor boards placed first.
 * InitializeBoardByMachineConfig opens a board from the machine configuration with fallbacks, and
 * CloseBoard disposes it; these, InitializeBoard, CurrentBoard and the input queries lock on the
 * type. The VDevice property ties the board's D3D resources to the render device's reset, lost and
 * destroyed events, and the render hooks forward to the open board.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Sys.Broadcast
{
    public static class BroadcastManager
    {
        internal static readonly string MODULE = "Broadcast";

        static readonly List<IBoardVendor> vendors = new List<IBoardVendor>();
        /// <summary>
        /// boardsOrdered gives display order with the none board first; boards maps the same
        /// descriptors by UniqueID for lookups.
        /// </summary>
        static readonly List<BoardDescriptor> boardsOrdered = new List<BoardDescriptor>();
        static readonly Dictionary<string, BoardDescriptor> boards = new Dictionary<string, BoardDescriptor>();

        static BroadcastBoard currentBoard = null;
        static BroadcastConfiguration activeConfiguration = null;

        static bool disablePreview;
        public static bool DisablePreview
        {
            get { return disablePreview; }
            set
            {
                disablePreview = value;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException if no board was registered; otherwise returns index
        /// 0, where the static constructor inserts NoneBoard_Vendor boards.
        /// </summary>
        public static BoardDescriptor NONE { get { return boardsOrdered[0]; } }
        public static BoardDescriptor[] BoardDescriptors
        {
            get
            {
                return boardsOrdered.ToArray();
            }
        }

        public static BroadcastBoard CurrentBoard { get { lock (typeof(BroadcastManager)) { return currentBoard; } } }

        public static bool ShouldExcludeDirectShowDevice(String displayName)
        {
            BroadcastConfiguration cfg;
            // Returns false when the machine configuration names no board or one that is not
            // registered.
            var bd = GetBoardDescriptorByMachineConfig(out cfg);
            if (bd == null) return false;
            return bd.Vendor.ShouldExcludeDirectShowDevice(displayName);
        }



        static BroadcastManager()
        {
            foreach (var type in typeof(BroadcastManager).Assembly.GetTypes())
            {
                if (type.IsClass && typeof(IBoardVendor).IsAssignableFrom(type))
                {
                    try
                    {
                        // Needs a public parameterless constructor. A vendor that throws here or
                        // while listing boards is logged and skipped, though boards it added
                        // before the failure stay registered; a UniqueID already in the dictionary
                        // also throws from Add and ends that vendor's registration.
                        var vendor = (IBoardVendor)Activator.CreateInstance(type);
                        vendors.Add(vendor);

                        if (vendor.ApiAvailable)
                            foreach (var bd in vendor.Boards)
                            {
                                boards.Add(bd.UniqueID, bd);
                                // Inserting at 0 keeps the none board first whatever order
                                // GetTypes returns the vendors in.
                                if (vendor is NoneBoard_Vendor)
                                    boardsOrdered.Insert(0, bd);
                                else
                                {
                                    boardsOrdered.Add(bd);
                                    VLog.Info(MODULE, string.Format("Device found: {0}", bd), VPopup.Never);
                                }
                            }
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(MODULE, string.Format("Error accessing type {0}", type.FullName), ex, VPopup.Never);
                    }
                }
            }
        }

        public static INoneDirectShowVideoInput GetInput(string uniqueID)
        {
            lock (typeof(BroadcastManager))
            {
                if (currentBoard == null)
                    return null;
                return currentBoard.GetInput(uniqueID);
            }
        }

        public static NoneDirectShowVideoInputStatus GetInputStatus(int index)
        {
            lock (typeof(BroadcastManager))
            {
                if (currentBoard == null)
                    return NoneDirectShowVideoInputStatus.NotAvailable;
                return currentBoard.GetInputStatus(index);
            }

        }

        /// <summary>
        /// NONE true picks the none board at index 0; otherwise the first real board at index 1 is
        /// used, and if there is none the none board is used and NONE is set to true so the caller
        /// knows. The result is a fresh instance of the vendor's ConfigurationClass with SetDefault
        /// applied for that board.
        /// </summary>
        public static BroadcastConfiguration GetDefaultConfiguration(out BoardDescriptor bd, ref bool NONE)
        {
            if (NONE) bd = boardsOrdered[0];
            else if (boardsOrdered.Count > 1) bd = boardsOrdered[1];
            else
            {
                 bd = boardsOrdered[0];
                 NONE = true;
            }

            var config = (BroadcastConfiguration)Activator.CreateInstance(bd.Vendor.ConfigurationClass);
            config.SetDefault(bd);
            return config;
        }

        public static BroadcastBoard InitializeBoardByMachineConfig()
        {            
            // Up to three attempts run in order: the stored machine configuration, then the
            // default board, then the none board unless the default already was it. A fallback
            // that succeeds is written back to MachineConfig.CONFIG.VideoOut, and null is returned
            // when all fail. InitializeBoard takes the same lock again, which the owning thread is
            // allowed to do.
            lock (typeof(BroadcastManager))
            {

                if (currentBoard != null)
                    return currentBoard;

                var config = MachineConfig.CONFIG.VideoOut;
                try
                {
                    config = MachineConfig.CONFIG.VideoOut;
                    return InitializeBoard(config);
                }
                catch(Exception ex)
                {
                    VLog.Error(MODULE, "Couldn't initialize Broadcast Hardware.", ex, VPopup.DesignOnly);
                }

                var NONE = false;
                BoardDescriptor bd;   
                
                config = GetDefaultConfiguration(out bd, ref NONE);
                VLog.Info(MODULE, 
                    string.Format("Falling back to {0}, please check Machine Configuration", bd),
                    VPopup.DesignOnly);
                try
                {
                    var board = InitializeBoard(config);
                    MachineConfig.CONFIG.VideoOut = config;
                    return board;
                }
                catch (Exception ex)
                {
                    VLog.Error(MODULE, "Couldn't initialize Broadcast Hardware.", ex, VPopup.DesignOnly);
                }

                // When the default already was the none board, another none attempt would repeat
                // the one that just failed.
                if (NONE)
                    return null;

                NONE = true; 
                config = GetDefaultConfiguration(out bd, ref NONE);
                VLog.Info(MODULE,
                    string.Format("Falling back to {0}, please check Machine Configuration", bd),
                    VPopup.DesignOnly);
                try
                {
                    var board = InitializeBoard(config);
                    MachineConfig.CONFIG.VideoOut = config;
                    return board;
                }
                catch (Exception ex)
                {
                    VLog.Error(MODULE, "Couldn't initialize Broadcast Hardware.", ex, VPopup.DesignOnly);
                }
                return null;
            }

        }

        public static BoardDescriptor GetBoardDescriptorByMachineConfig(out BroadcastConfiguration config)
        {
            config = MachineConfig.CONFIG.VideoOut;
            return GetBoardDescriptor(config);
        }

        public static BoardDescriptor GetBoardDescriptor(BroadcastConfiguration config)
        {
            BoardDescriptor bd;
            if (config != null && config.BoardUniqueID != null && boards.TryGetValue(config.BoardUniqueID, out bd))
                return bd;

            return null;
        }


        public static BroadcastBoard InitializeBoard(BroadcastConfiguration config)
        {
            // Throws if a board is already open, the configuration is null or has no board ID, the
            // ID is unknown, or the board lacks the requested operation mode or video format.
            lock (typeof(BroadcastManager))
            {
                if (currentBoard != null) throw new InvalidOperationException("already initialized");
                if (config == null) throw new ArgumentNullException("no configuration specified");
                if (config.BoardUniqueID == null)  throw new ArgumentException("No board configured");

                BoardDescriptor bd;
                if (!boards.TryGetValue(config.BoardUniqueID, out bd))
                    throw new ArgumentException(String.Format("board {0} not found, please check machine configuration", config.BoardUniqueID));

                // Every requested mode bit must be among the board's flags: if the board offers
                // bits 1 and 2 and the configuration asks for 1 and 4, the AND gives 1, not 5, and
                // the call throws.
                if ((bd.OperationModes & config.OperationMode) != config.OperationMode)
                    throw new InvalidOperationException(String.Format("Operation mode {0} not supported by {1}", config.OperationMode, bd));
                if (!bd.SupportsVideoFormat(config.VideoFormat))
                    throw new InvalidOperationException(String.Format("Video Format {0} not supported by {1}", config.VideoFormat, bd));

                // The comparison is on the exact runtime type, so a derived configuration class
                // also takes the first path: a new instance of the vendor's class filled by
                // CopyFrom; otherwise config.Clone() becomes the active configuration.
                if (bd.Vendor.ConfigurationClass != config.GetType())
                {
                    VLog.Info(BroadcastManager.MODULE, "Board configuration doesn't match the board vendor. Using default settings.");
                    activeConfiguration = (BroadcastConfiguration)Activator.CreateInstance(bd.Vendor.ConfigurationClass);
                    activeConfiguration.CopyFrom(config);
                }
                else
                    activeConfiguration = config.Clone();

                // Clearing VDevice unhooks the device events while the vendor initializes, and
                // since currentBoard is still null no DestroyD3D runs. Restoring it in finally
                // rehooks them and, when the new board was set, calls its CreateD3D with that
                // device; if the vendor throws, currentBoard stays null and only the events are
                // rehooked.
                var oldD3DDevice = vDevice;
                VDevice = null;
                try
                {
                    currentBoard = bd.Vendor.InitializeBoard(bd, activeConfiguration, bd.Tag);
                }
                finally
                {
                    VDevice = oldD3DDevice;
                }

                return currentBoard;
            }
        }

        public static bool IsDVI(BroadcastConfiguration config)
        {
            BoardDescriptor bd;
            if (config != null && config.BoardUniqueID != null && boards.TryGetValue(config.BoardUniqueID, out bd))
                return bd.Vendor.IsDVI;
            return false;
        }


        public static void CloseBoard()
        {
            lock (typeof(BroadcastManager))
            {
                try
                {
                    if (currentBoard != null)
                        currentBoard.Dispose();
                }
                finally
                {
                    // Cleared in finally, so a Dispose that throws still leaves the manager ready
                    // for a new InitializeBoard.
                    currentBoard = null;
                }
            }

        }

        private static VDevice vDevice;

        /// <summary>
        /// Setting the same device does nothing. A change first has the board release its D3D
        /// resources and unsubscribes from the old device, then hooks the new one and has the board
        /// create resources for it; null on either side skips that half. The setter takes no lock.
        /// </summary>
        public static VDevice VDevice
        {
            get { return vDevice; }
            set
            {
                if (vDevice != value)
                {
                    if (vDevice != null)
                    {
                        if (currentBoard != null) currentBoard.DestroyD3D();

                        vDevice.DeviceReset -= vDevice_DeviceReset;
                        vDevice.DeviceLost -= vDevice_DeviceLost;
                        vDevice.DeviceDestroyed -= vDevice_DeviceDestroyed;                        

                    }

                    vDevice = value;
                    if (vDevice != null)
                    {
                        if (currentBoard != null) currentBoard.CreateD3D(vDevice);

                        vDevice.DeviceReset += vDevice_DeviceReset;
                        vDevice.DeviceLost += vDevice_DeviceLost;
                        vDevice.DeviceDestroyed += vDevice_DeviceDestroyed;                        
                    }
                }
            }
        }

        /// <summary>
        /// Lost and destroyed release the board's device resources, and reset recreates them with
        /// the current vDevice.
        /// </summary>
        private static void vDevice_DeviceDestroyed(object sender, EventArgs e)
        {
            if (currentBoard != null) currentBoard.DestroyD3D();
        }

        private static void vDevice_DeviceReset(object sender, EventArgs e)
        {
            if (currentBoard != null) currentBoard.CreateD3D(vDevice);
        }

        private static void vDevice_DeviceLost(object sender, EventArgs e)
        {
            if (currentBoard != null) currentBoard.DestroyD3D();
        }

        /// <summary>
        /// Forwarded only when a board is open; unlike the input queries, these hooks read
        /// currentBoard without the lock.
        /// </summary>
        public static void BeforeChildren(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (currentBoard != null) currentBoard.BeforeChildren(renderer, device,context);
        }

        public static void AfterChildren(VRenderer renderer, VDevice device, VRenderContext context)
        {
            if (currentBoard != null) currentBoard.AfterChildren(renderer, device, context);
        }
    }
}
