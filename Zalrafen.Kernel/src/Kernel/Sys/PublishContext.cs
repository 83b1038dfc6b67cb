/*
 * Bundles a project license, publish options and optional serial and access arrays for one publish
 * step. All four are set only by the constructors, and the two array getters hand out copies.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
	public class PublishContext
	{
		private VProjectLicense projectLicense;
		private PublishOptions options;
		private Int64[] serials;
		private ProjectConfig.SysLockAccess[] access;
		public VProjectLicense ProjectLicense { get { return projectLicense; } }
		public PublishOptions Options { get { return options; } }

		public Int64[] Serials
		{
			// Array Clone makes a shallow copy on each read, so changing the returned array leaves
			// the stored one as it is. A null array stays null.
			get { return serials == null ? null : (Int64[])serials.Clone(); }
		}

		public ProjectConfig.SysLockAccess[] Access
		{
			get { return access == null ? null : (ProjectConfig.SysLockAccess[])access.Clone(); }
		}

		/// <summary>A context without a system lock (no serials, no access list).</summary>
		public PublishContext(VProjectLicense projectLicense, PublishOptions options) : this(projectLicense, options, null, null) { }

		public PublishContext(VProjectLicense projectLicense, PublishOptions options, Int64[] serials, ProjectConfig.SysLockAccess[] access)
		{
			this.projectLicense = projectLicense;
			this.options = options;
			this.serials = serials;
			this.access = access;
		}
	}

}
