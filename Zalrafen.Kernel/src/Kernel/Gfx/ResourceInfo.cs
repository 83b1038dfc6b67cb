using System.Xml.Serialization;
using System.ComponentModel;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// This structure contains general informations about renderer resources
	/// which are used for statistics and for debugging
	/// </summary>

	public struct ResourceInfo
	{

		/// <summary>
		/// Category of resource
		/// </summary>
		public ResourceCategories Category;

		/// <summary>
		/// Displayname of resource
		/// </summary>
		public string Name;

		/// <summary>
		/// Constructor for filling this structure with data
		/// </summary>
		/// <param name="category">Category for the new ResourceInfo fstructure</param>
		/// <param name="name">Name for the new ResourceInfo structure</param>
		[Localizable(false)]
		public ResourceInfo(ResourceCategories category, string name)
		{
			// Name is stored as given, so it may be null.
			Category = category;
			Name = name;
		}
	}

	
	/// <summary>
	/// Structure which remember the sizes of a resource in different pools
	/// adn provides some tooling
	/// </summary>
    public struct ResourceMemoryLoad
    {
        /// <summary>
        /// size in system memory
        /// </summary>
        public MemoryUsage MemoryLoad_SYSTEM;

        /// <summary>
        /// size in video memory
        /// </summary>
        public MemoryUsage MemoryLoad_VIDEO;

        /// <summary>
        /// Constructor for initializing the struct
        /// </summary>
        /// <param name="memoryLoadSystem">the value for <see cref="MemoryLoad_SYSTEM"/></param>
        /// <param name="memoryLoadVideo">the value for <see cref="MemoryLoad_VIDEO"/></param>
        public ResourceMemoryLoad(MemoryUsage memoryLoadSystem, MemoryUsage memoryLoadVideo)
        {
            // Values are copied as given; MemoryPool derives its flags from their Size fields on
            // each read.
            MemoryLoad_SYSTEM = memoryLoadSystem;
            MemoryLoad_VIDEO = memoryLoadVideo;
        }

        /// <summary>
        /// Readonly Property which gives a flag of which memory pools 
        /// the resource is in
        /// </summary>
        public MemoryPools MemoryPool
        {
            get
            {
                // Combines pool flags from sizes above zero: system 0 and video 512 give Video
                // only, both positive give System|Video, both zero give no flag.
                return (MemoryPools)(
                    ((this.MemoryLoad_SYSTEM.Size > 0) ? (int)MemoryPools.System : 0) |
                    ((this.MemoryLoad_VIDEO.Size > 0) ? (int)MemoryPools.Video : 0));
            }
        }

        /// <summary>
        /// Readonly property which gives a memory structure representing "nolocation"
        /// </summary>
        public static ResourceMemoryLoad None
        {
            // The default struct leaves both usages at their default value, so the resource counts
            // as being in no pool.
            get { return new ResourceMemoryLoad(); }
        }

        /// <summary>
        /// Readonly property gives a memory stucture representing "unknown location"
        /// </summary>
        public static ResourceMemoryLoad Unknown
        {
            // Marks both pools as DontKnow, unlike None where both are simply left at their
            // default.
            get { return new ResourceMemoryLoad(MemoryUsage.DontKnow, MemoryUsage.DontKnow); }
        }
    }
}
