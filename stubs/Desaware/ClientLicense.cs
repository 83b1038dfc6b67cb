// Stand-in for Desaware.MachineLicense (Desaware.MachineLicense11): the client of the maker's
// licence server. The server can't be had, so this stand-in always refuses: no licence file
// verifies, no installation code is accepted and no installation succeeds.
using System;
using System.Collections.Specialized;
using Desaware.Dls;

namespace Desaware.MachineLicense
{
    public enum ValidationStatus
    {
        Invalid,
        Valid
    }

    public enum InstallationModes
    {
        None,
        Deactivated
    }

    /// <summary>Outcome of an installation. 99 and 255 are used by the callers for their own cases.</summary>
    public enum InstallErrorResults
    {
        Success = 0,
        Unknown,
        UnknownError,
        Cancelled,
        MachineDuplicate,
        UpgradeInvalid,
        DemoExpired,
        MaxUsageExceeded,
        InvalidActivationCode,
        InvalidCodeType,
        InvalidCode,
        Inconclusive,
        Unconnected,
        CannotWriteToFolder,
        InvalidSourceFile,
        AlreadyActivated,
        NewInstallationSucceeded,
        NewInstallationCancelled
    }

    public class ClientLicenseEventArgs : EventArgs
    {
        public InstallErrorResults InstallResults { get; private set; }
    }

    /// <summary>
    /// One licensed application: its name, password and public key, and the licence file it is
    /// checked against.
    /// </summary>
    public class ClientLicense
    {
        public delegate void DeferredInstallCompleteEventHandler(object Sender, ClientLicenseEventArgs e);

        /// <summary>Never raised: no installation is ever deferred, since none is accepted.</summary>
        public event DeferredInstallCompleteEventHandler DeferredInstallComplete;

        public ClientLicense(string applicationName, string password, string publicKey)
        {
            CustomData = new StringDictionary();
        }

        public string[] LicenseServers { get; set; }
        public ISystemIdentifier[] AdditionalSystemIdentifiers { get; set; }
        public string LicenseFilePath { get; set; }
        public StringDictionary CustomData { get; set; }

        /// <summary>Result of the last VerifyLicense.</summary>
        public bool Licensed { get; private set; }

        /// <summary>No installation is known.</summary>
        public DateTime InstallationDate { get { return DateTime.MinValue; } }

        public ValidationStatus VerifyLicense(bool allowDeferred)
        {
            Licensed = false;
            return ValidationStatus.Invalid;
        }

        public bool VerifyInstallationCode(string code)
        {
            return false;
        }

        public InstallErrorResults InstallLicense(string code, InstallationModes mode)
        {
            Licensed = false;
            return InstallErrorResults.InvalidActivationCode;
        }
    }
}
