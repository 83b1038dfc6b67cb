/*
 * Holds an assembly's short name, full name and version, and formats them as name, version, then
 * the full name in brackets.
 */
using System;

namespace Zalrafen.Kernel
{
    public struct GacAssembly
    {
        public string Name;
        public string FullName;
        public Version Version;

        public GacAssembly(string name, string fullName, Version version)
        {
            Name = name;
            FullName = fullName;
            Version = version;
        }

        public override string ToString()
        {
            return string.Format("{0}, {1} [{2}]", Name, Version, FullName);
        }
    }
}
