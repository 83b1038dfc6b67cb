/*
 * Records the outcome of a successful license check: which license object matched, the edition,
 * application and mode, any dongle, the file path, custom data and remaining temporary time. A
 * packed rank drives hashing and sorting, so collections of results can be ordered by it and
 * searched with equality.
 */
namespace Zalrafen.License.Internal
{
    using System;
    using System.Collections.Specialized;
    using System.Security.Cryptography;

    class VerifiedLicense : IComparable<VerifiedLicense>
    {
        internal LicenseBase license;        
        internal int licVersion;
        internal string dlscPath;
        internal int rank;
        internal Dongle dongle;
        internal LicEdition licEdition;
        internal LicApplication licApplication;
        internal LicMode licMode;
        internal TimeSpan tempTimeLeft;
        internal StringDictionary customData;
        internal RSACryptoServiceProvider rsa;

        internal VerifiedLicense( LicenseBase license, int licVersion, LicEdition licEdition, LicApplication licApplication, LicMode licMode, TimeSpan tempTimeLeft, Dongle dongle, string dlscPath, StringDictionary customData, RSACryptoServiceProvider rsa)
        {
            this.license = license;
            this.licVersion = licVersion;
            this.licEdition = licEdition;
            this.licApplication = licApplication;
            this.licMode = licMode;
            this.tempTimeLeft = tempTimeLeft;
            this.dongle = dongle;
            this.dlscPath = dlscPath;
            // Packs edition above bit 8, application into bits 4 to 7 and mode into bits 0 to 3.
            // For example, edition 2, application 1 and mode 3 give 0x213, which is 531. When
            // application and mode are below 16, edition decides the order first.
            this.rank = ((int)licEdition << 8) | ((int)licApplication << 4) | (int)licMode;
            // Copies the entries into a fresh dictionary that is never null, so later changes to
            // the caller's dictionary do not reach this record.
            this.customData = new StringDictionary();
            if (customData != null)
                foreach (string key in customData.Keys)
                    this.customData.Add(key, customData[key]);

            this.rsa = rsa;
        }

        public override int GetHashCode()
        {
            // Equal instances always have equal ranks, so using the rank as the hash agrees with
            // Equals.
            return rank;
        }


        public override bool Equals(object obj)
        {
            VerifiedLicense vl = obj as VerifiedLicense;
            return vl != null
                && vl.rank == this.rank
                && (object)vl.license == (object)this.license
                && vl.licVersion == this.licVersion
                && vl.licEdition == this.licEdition
                && vl.licMode == this.licMode
                && vl.tempTimeLeft == this.tempTimeLeft
                ;
        }

        public static string GetModeString(LicMode licMode)
        {
            switch (licMode)
            {
                case LicMode.PLE: return "PLE";
                case LicMode.Temp: return "Temp";
            }
            // Any mode other than PLE and Temp gives an empty string.
            return "";
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}",
                license,
                GetModeString(licMode),                
                dongle,
                dlscPath);
        }


        #region IComparable<VerifiedLicense> Members

        int IComparable<VerifiedLicense>.CompareTo(VerifiedLicense other)
        {
            // Orders by rank alone, so results differing only in path or dongle compare as equal
            // here.
            return rank.CompareTo(other.rank);
        }

        #endregion
    }    
}
