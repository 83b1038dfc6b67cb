using System;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// The data pools of a project (the folders its resources are sorted into) and the kinds a
	/// member's <see cref="DataPoolAttribute"/> asks for. The numbers of the pools the remoting
	/// interface knows match its DataPool enum (Scenes 2, Images 4, ..., Sounds 18); the other
	/// names that stand for the same pool share its number. The kernel's files call it DataPool
	/// and DataPoolEx alike (one type: DataPoolEx is a project-wide alias, see GlobalUsings.cs).
	/// </summary>
	public enum DataPool
	{
		None = 0,
		DataPools = 1,
		Scenes = 2,
		Images = 4,
		Textures = 5,
		Audio = 6,
		Movies = 7,
		Data = 8,
		Geometries = 9,
		Fonts = 12,
		Sound = 18,

		Static = 20,
		Static2,
		Dynamic,
		Dynamic2,
		File,
		FileAccessRead,
		Files,
		Misc,
		Snapshot,
		User,
		Workspace,
		Repository,
		Persistent,
		PreProcessed,
		Placeholder,
		Output2,
		VideoMonitor,
		ZalrafenMovies,
		Animation,
		Content,
		Intern,
		Local,
		DataPoolOnly,
		Images_Vectors,
		XMLFILE2,
		VZWorldRig,
		Project,
		ScenesBundle,
		Scripts,
		ImportAssets,
		Pages,
		DESIGN,
		Storage,
		Pfx,
		External,

		SCENE = Scenes,
		Image = Images,
		Bitmap = Images,
		Video = Movies,
		AudioFiles = Audio,
		SoundFile = Sound,
		Geometry = Geometries,
		Geo = Geometries,
		Models = Geometries,
		Videos = Movies,
		Sounds = Sound,
		Projects = Project,
		ZalrafenMovieClips = ZalrafenMovies,
	}

	/// <summary>
	/// How a member uses its data pool (file dialogs, resource scans, import).
	/// </summary>
	[Flags]
	public enum DataPoolFlags
	{
		None = 0,
		Default = None,
		Favored = 1 << 0,
		PreferReferenced = 1 << 1,
		Make = 1 << 2,
		Request = 1 << 3,
		StaticValue = 1 << 4,
		ReadOnly = 1 << 5,
		AutoUse = 1 << 6,
		KeyIsPool = 1 << 7,
		CheckForExistance = 1 << 8,
		FixedRoot = 1 << 9,
		RelativePath = 1 << 10,
		AllowExternal = 1 << 11,
		Recursive = 1 << 12,
		SelectOutput = 1 << 13,
		NoExtern = 1 << 14,
	}
}
