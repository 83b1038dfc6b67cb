// Stand-in for Desaware.Dls (Desaware.Dls.Interfaces11): the system-identifier types that
// Zalrafen.License's dongle licences implement and register. Nothing here validates anything.
using System;
using System.Collections.Generic;

namespace Desaware.Dls
{
    /// <summary>One named identifier value, as stored in a licence file or read from the system.</summary>
    public class SystemIdentifierInfo
    {
        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>An extra identifier that a licence binds to, with one or more values.</summary>
    public interface ISystemIdentifier
    {
        string Name { get; }
        string[] Values { get; }
    }

    /// <summary>Decides whether the identifiers of this system match those a licence was issued for.</summary>
    public interface ISystemMatch
    {
        bool CheckDemoMatch(SystemIdentifierInfo[] Identifiers, SystemIdentifierInfo[] ExistingEntries);
        bool CheckInstallationMatch(SystemIdentifierInfo[] Identifiers, SystemIdentifierInfo[] ExistingEntries);
    }

    /// <summary>Registry of the match processes, one per application name.</summary>
    public static class SystemMatch
    {
        static readonly Dictionary<string, ISystemMatch> processes = new Dictionary<string, ISystemMatch>();

        public static void RegisterMatchProcess(string applicationName, ISystemMatch matchProcess)
        {
            if (applicationName == null)
                throw new ArgumentNullException("applicationName");
            lock (processes)
                processes[applicationName] = matchProcess;
        }
    }
}
