// Stand-in for the Windows API Code Pack's known folders (Microsoft.WindowsAPICodePack.Shell): the
// folders the kernel names, resolved through Environment.SpecialFolder and the PUBLIC and
// USERPROFILE environment variables (their usual places where the system has no such folder).
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder
    {
        string Path { get; }
        bool PathExists { get; }
        string CanonicalName { get; }
    }

    sealed class KnownFolder : IKnownFolder
    {
        readonly Func<string> path;
        public KnownFolder(string name, Func<string> path) { CanonicalName = name; this.path = path; }
        public string CanonicalName { get; }
        public string Path => path() ?? "";
        public bool PathExists { get { var p = Path; return p.Length > 0 && Directory.Exists(p); } }
        public override string ToString() => CanonicalName;
    }

    public static class KnownFolders
    {
        static string Special(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        static string Profile_ => Environment.GetEnvironmentVariable("USERPROFILE") ?? Special(Environment.SpecialFolder.UserProfile);
        static string InProfile(string sub) => System.IO.Path.Combine(Profile_, sub);
        static string Public_ => Environment.GetEnvironmentVariable("PUBLIC") ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Profile_.TrimEnd('/', '\\')) ?? "", "Public");
        static string InPublic(string sub) => System.IO.Path.Combine(Public_, sub);
        static string Or(string path, string fallback) => string.IsNullOrEmpty(path) ? fallback : path;

        public static IKnownFolder Profile { get; } = new KnownFolder("Profile", () => Profile_);
        public static IKnownFolder Desktop { get; } = new KnownFolder("Desktop", () => Or(Special(Environment.SpecialFolder.DesktopDirectory), InProfile("Desktop")));
        public static IKnownFolder Documents { get; } = new KnownFolder("Personal", () => Or(Special(Environment.SpecialFolder.MyDocuments), InProfile("Documents")));
        /// <summary>
        /// Downloads is always the Downloads folder under the profile path. The code pack asks the
        /// shell instead, so a Downloads folder the user has moved is found there but not here.
        /// </summary>
        public static IKnownFolder Downloads { get; } = new KnownFolder("Downloads", () => InProfile("Downloads"));
        public static IKnownFolder Pictures { get; } = new KnownFolder("My Pictures", () => Or(Special(Environment.SpecialFolder.MyPictures), InProfile("Pictures")));
        public static IKnownFolder Music { get; } = new KnownFolder("My Music", () => Or(Special(Environment.SpecialFolder.MyMusic), InProfile("Music")));
        public static IKnownFolder Videos { get; } = new KnownFolder("My Video", () => Or(Special(Environment.SpecialFolder.MyVideos), InProfile("Videos")));
        public static IKnownFolder Public { get; } = new KnownFolder("Public", () => Public_);
        public static IKnownFolder PublicDesktop { get; } = new KnownFolder("Common Desktop", () => Or(Special(Environment.SpecialFolder.CommonDesktopDirectory), InPublic("Desktop")));
        public static IKnownFolder PublicDocuments { get; } = new KnownFolder("Common Documents", () => Or(Special(Environment.SpecialFolder.CommonDocuments), InPublic("Documents")));
        public static IKnownFolder PublicDownloads { get; } = new KnownFolder("CommonDownloads", () => InPublic("Downloads"));
        public static IKnownFolder PublicPictures { get; } = new KnownFolder("CommonPictures", () => Or(Special(Environment.SpecialFolder.CommonPictures), InPublic("Pictures")));
        public static IKnownFolder PublicMusic { get; } = new KnownFolder("CommonMusic", () => Or(Special(Environment.SpecialFolder.CommonMusic), InPublic("Music")));
        public static IKnownFolder PublicVideos { get; } = new KnownFolder("CommonVideo", () => Or(Special(Environment.SpecialFolder.CommonVideos), InPublic("Videos")));
        public static IKnownFolder SampleMusic { get; } = new KnownFolder("SampleMusic", () => System.IO.Path.Combine(PublicMusic.Path, "Sample Music"));
        public static IKnownFolder SamplePictures { get; } = new KnownFolder("SamplePictures", () => System.IO.Path.Combine(PublicPictures.Path, "Sample Pictures"));
        public static IKnownFolder SampleVideos { get; } = new KnownFolder("SampleVideos", () => System.IO.Path.Combine(PublicVideos.Path, "Sample Videos"));
    }
}
