/*
 * Checks and installs time-limited licenses that do not depend on a hardware key, using the
 * clientLicense object inherited from LicenseBase. Verify walks the candidate file paths from
 * GetDlscPath in order and accepts the first one the client reports as licensed. It then requires
 * the clock to be no more than a day behind the last run recorded in a hidden file, and it allows
 * 30 days from the installation date. Save and Load keep that run time as a single UTC tick count.
 */
namespace Zalrafen.License.Internal
{
    using System;
    using System.Diagnostics;
    using Desaware.MachineLicense;
    using System.IO;
    using System.Windows.Forms;

    internal class LicenseTemp : LicenseBase
    {
        /// <summary>
        /// Tick zero in UTC, returned by Load when no stored time can be read.
        /// </summary>
        static readonly DateTime NOTIME = new DateTime(0, DateTimeKind.Utc);

        internal LicenseTemp(int licVersion, LicEdition licEdition, LicApplication licApplication, string dlscname, int licNumber)
            :
            base(licVersion, licEdition, licApplication, dlscname, licNumber)
        {
            clientLicense.DeferredInstallComplete += new ClientLicense.DeferredInstallCompleteEventHandler(clientLicense_DeferredInstallComplete);
        }

        void clientLicense_DeferredInstallComplete(object Sender, ClientLicenseEventArgs e)
        {
            Debug.WriteLine("Temp license - Deferred Install Complete : ", e.InstallResults.ToString());
           
        }



        internal override VerifiedLicense Verify(Dongle d)
        {
            // A temporary license applies only when no dongle is involved, so any supplied dongle
            // makes this fail immediately.
            if (d != null) return null;

            // Ends when GetDlscPath returns null, which happens after index 2.
            for (int i = 0; ; i++)
            {
                string path = GetDlscPath(i);
                if (path == null)
                    break;

                clientLicense.LicenseFilePath = path;
                clientLicense.VerifyLicense(true);

                if (clientLicense.Licensed)
                {
                    DateTime savedTime = Load();
                    DateTime utcTime = DateTime.UtcNow;
                    // On a first run, or when the file cannot be read, the current time is used so
                    // that the check below passes.
                    if (savedTime == NOTIME)
                        savedTime = utcTime;

                    // Fails when the recorded run is more than a day later than now, so a clock
                    // set back by over a day is rejected.
                    if ((savedTime - utcTime).TotalDays > 1) // more than a day difference
                        return null;

                    // The last-run time is updated only after the clock check passes, and a failed
                    // save is ignored.
                    Save(utcTime);

                    // Example: a license installed on day 0 and checked on day 10 has 20 days
                    // left, and by day 31 it is negative and refused.
                    DateTime licenseExpiresTime = clientLicense.InstallationDate + TimeSpan.FromDays(30);
                    TimeSpan timeLeft = licenseExpiresTime - utcTime;

                    if (timeLeft.TotalSeconds < 0)
                        return null;

                    return new VerifiedLicense(this, licVersion, licEdition, licApplication, LicMode.Temp, timeLeft, null, path, clientLicense.CustomData, null);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Search order is Zalrafen under the common data folder, then the common data folder
        /// itself, then the startup folder; any other index ends the search.
        /// </summary>
        internal override string GetDlscPath(int pathIndex)
        {
            switch (pathIndex)
            {
                case 0:
                    return Path.Combine(
                            Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrafen"
                            ), dlscName
                    );

                case 1:
                    return Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        , dlscName
                    );

                case 2:
                    return Path.Combine(Application.StartupPath, dlscName);
            }
            return null;
        }


        internal override bool ValidateCode(string code)
        {
            return clientLicense.VerifyInstallationCode(code);
        }
        
        private string Filename()
        {
            return Path.Combine(
                 Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                 , "desktop.dat");
        }

        private bool Save(DateTime time)
        {
            try
            {
                // The existing file's hidden and system flags are cleared first, because
                // File.Create fails on a hidden file.
                if (File.Exists(Filename()))
                    File.SetAttributes(Filename(), FileAttributes.Normal);
                using (BinaryWriter bw = new BinaryWriter(File.Create(Filename())))
                {
                    // Writes the tick count as one 8-byte integer, which Load reads back as UTC.
                    bw.Write(time.Ticks);
                }
                File.SetAttributes(Filename(), FileAttributes.System | FileAttributes.Hidden);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private DateTime Load()
        {
            try
            {
                using (BinaryReader br = new BinaryReader(File.OpenRead(Filename())))
                {
                    return new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                }
            }
            catch
            {
                return NOTIME;
            }
        }
        
        protected override string ProductStringAppend
        {
            get { return "TEMP"; }
        }

        internal override InstallErrorResults InstallLicense(string code, Dongle d, System.Collections.Specialized.StringDictionary customData, out string storedDlscAt)
        {
            // Assigned before any early return, so the out value is null when no code is given.
            storedDlscAt = null;
            if (code == null)
                return InstallErrorResults.InvalidSourceFile;

            // New installs always go to the first search location, under the Zalrafen folder in
            // common application data.
            clientLicense.LicenseFilePath = GetDlscPath(0);
            clientLicense.CustomData = customData;
            // The target path is reported even when the install below fails.
            storedDlscAt = clientLicense.LicenseFilePath;

            InstallErrorResults res = clientLicense.InstallLicense(code, InstallationModes.Deactivated);
            // A license that is already active counts as a successful install.
            if (res == InstallErrorResults.AlreadyActivated)
            {
                res = InstallErrorResults.Success;
            }

            return res;
        }
    }
}
