namespace Zalrafen.License.Flow
{
	/// <summary>
	/// The licensed details (features and counted limits) the program reports and asks for.
	/// </summary>
	public enum LicDetail
	{
		Any,
		Full,
		CountedOverall,
		MaxScene_LowLevelNodes,
		Size,
		GroupId,
		InstanceCount,
		Cluster,
		GfxCluster,
		PipeLimit,
		SystemPipe0,
		SystemPipe1,
		SystemPipe2,
		SystemPipe3,
		SystemHmdOut,
		SystemShaping,
		SystemHOut,
		SystemSdiOut,
		SystemSdi3GOnly,
		SystemNdiOut,
		SystemDirectXSharedSurface,
		SystemNullDevice,
		SystemEncStream,
		SystemHighendIp,
		VgOut,
		NtiOut,
		VioOut,
		VioIn,
		DopeSpeed,
		TransferSpeed,
		Monitoring,
		LicNestSlave,
		LicNestMaster,
		NetNodePrj,
		NetNodeShd,
		Warp,
		Edge,
		TiS,
		TiDi,
		AdvCodecsGOP,
		FFAPI8_3BitTexturesDxt7,
		Branding,
		NoLicensePipeTable,
		UnknownlicensePLE,
		LayerMaterial_LensDistortion,
		SC_Map,
		BasicsWebMap,
	}

	/// <summary>
	/// What the licence state causes.
	/// </summary>
	public enum LicSymptom
	{
		None,
		/// <summary>A counted limit is exceeded.</summary>
		LimitExceeded,
		/// <summary>A hard limit is exceeded; the action must not happen.</summary>
		Blocking,
		/// <summary>A detail reported by this machine is exceeded.</summary>
		Machine1,
		/// <summary>No licence holds; the video output carries the branding.</summary>
		LIC_NoVideo,
		/// <summary>A temporary licence ran out.</summary>
		W_LockedTrial,
	}
}
