using System;
using Zalrafen.License.Internal;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using System.Collections.Generic;

namespace Zalrafen.License
{
    /// <summary>
    /// <para>Static class interface to license detection and verification</para>
    /// </summary>
    public static class LicInfo
    {
        [DoNotObfuscate]
        static int EDITION_BIN = 0;

        public static string CurrentProjectName = "";
        public static string CurrentLicensee = "";

        private static int version = 0;
        private static LicEdition edition = LicEdition.None;
        private static LicApplication application= LicApplication.None;
        private static LicMode mode = LicMode.None;
        private static TimeSpan tempTimeLeft = TimeSpan.Zero;
        private static StringDictionary customData = new StringDictionary();
        private static RSACryptoServiceProvider projectRSA;
        private static long dongleSerial = -1;
        private static Thread mainThread;
        private static ISynchronizeInvoke syncInvoke;
        private static OSInfo osInfo = new OSInfo();
        private static EditionBrowsableAttribute editionBrowsable;

        private static IWin32Window applicationForm;

        private static LicEdition reqEdition = LicEdition.None;
        private static LicApplication reqApplication = LicApplication.None;
        private static long reqDongleSerial;
        private static bool initialized;

        /// <summary>
        /// The resolver is hooked here so it is in place before any Desaware type is first needed.
        /// </summary>
        static LicInfo()
        {
            int x = EDITION_BIN;
            EDITION_BIN = x;

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            Reset();
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The match is on the prefix of the lower-cased full name, so any version or culture
            // of these assemblies loads the embedded copy. Returning null leaves the normal load
            // failure in place.
            if (args.Name.ToLower().StartsWith("desaware.machinelicense11"))
                return Assembly.Load(Decode(Zalrafen.License.Properties.Resources.DML));
            if (args.Name.ToLower().StartsWith("desaware.dls.interfaces11"))
                return Assembly.Load(Decode(Zalrafen.License.Properties.Resources.DDI));
            return null;
        }

        /// <summary>
        /// XORs each byte with the low 8 bits of its index. For example, byte 300 is XORed with 44,
        /// since 300 &amp; 0xFF = 44. The array is changed in place and returned. Null returns
        /// null, and applying the method twice restores the input.
        /// </summary>
        static byte[] Decode(byte[] data)
        {
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)(data[i] ^ (byte)(i & 0xFF));
            }
            return data;
        }

        /// <summary>
        /// Clears only the licence-derived state. version, the request fields and initialized are
        /// left as they are.
        /// </summary>
        static void Reset()
        {
            edition = LicEdition.None;
            application = LicApplication.None;
            mode = LicMode.None;
            tempTimeLeft = TimeSpan.Zero;
            projectRSA = null;
            customData = new StringDictionary();
            dongleSerial = -1;
        }

        public static IWin32Window ApplicationForm { get{return applicationForm;} set{ applicationForm = value;}}
        /// <summary>
        /// Thread that the license has been initalized in
        /// </summary>
        public static Thread MainThread { get { return mainThread; } }
        /// <summary>
        /// Invoke target need for cross thread device been changed event notification
        /// </summary>
        public static ISynchronizeInvoke SynchronizeInvoke { get { return syncInvoke; } }
        /// <summary>
        /// OS information
        /// </summary>
        public static OSInfo OS { get { return osInfo; } }
        /// <summary>
        /// Edition info of the feature which hold this attribute
        /// </summary>
        public static EditionBrowsableAttribute EditionBrowsable { get { return editionBrowsable; } }
        /// <summary>
        /// The license's edition
        /// </summary>
        public static LicEdition Edition { get { return edition; } }
        /// <summary>
        /// The license's application
        /// </summary>
        public static LicApplication Application { get { return application; } }

        /// <summary>
        /// Returns true if the license is at least the Express(R or P) editions
        /// </summary>
        public static bool ExpressFeatures
        {
            // These checks rely on the numeric order Express < Professional < Broadcast in
            // LicEdition.
            get { return (int)edition >= (int)LicEdition.Express; }
        }

        /// <summary>
        /// Returns true if the license is at least the Professional(R or P) editions
        /// </summary>
        public static bool ProfessionalFeatures
        {
            get { return (int)edition >= (int)LicEdition.Professional; }
        }

        /// <summary>
        /// Returns true if the license is at least the Broadcast(R or P) editions
        /// </summary>
        public static bool BroadcastFeatures
        {
            get { return (int)edition >= (int)LicEdition.Broadcast; }
        }

        /// <summary>
        /// Returns true if the license supports the Presenter applications (R or P)
        /// </summary>
        public static bool Presenter
        {
            // These checks rely on the numeric order of LicApplication.
            get { return (int)application >= (int)LicApplication.Runtime; }
        }

        /// <summary>
        /// Returns true if the license supports the Runtime applications (R or P)
        /// </summary>
        public static bool Runtime
        {
            get { return (int)application >= (int)LicApplication.Runtime; }
        }

        /// <summary>
        /// Returns true if the license supports the Presenter Project application (P)
        /// </summary>
        public static bool PresenterProject
        {
            get { return (int)application >= (int)LicApplication.RuntimeProject; }
        }

        /// <summary>
        /// Returns true if the license supports the Runtime Project application (P)
        /// </summary>
        public static bool RuntimeProject
        {
            get { return (int)application >= (int)LicApplication.RuntimeProject; }
        }

        /// <summary>
        /// Returns the RSA used to verify SigIL
        /// </summary>
        public static RSACryptoServiceProvider ProjectRSA
        {
            get { return projectRSA; }
        }

        /// <summary>
        /// Returns true if the license supports the Designer application (R or P)
        /// </summary>
        public static bool Designer
        {
            get { return (int)application >= (int)LicApplication.Designer; }
        }

        /// <summary>
        /// The current license's mode
        /// </summary>
        public static LicMode Mode
        {
            get { return mode; }
        }

        /// <summary>
        /// Returns true if the license is a Pro License in 1 Screen Mode (P)
        /// </summary>
        public static bool PLE
        {
            get { return mode == LicMode.PLE; }
        }

        /// <summary>
        /// Returns true if the license is a Temporary Licene (R or P)
        /// </summary>
        public static bool TempMode
        {
            get { return mode == LicMode.Temp; }
        }

        /// <summary>
        /// Returns true if the license is a Full Mode Licene (R or P)
        /// </summary>
        public static bool FullMode
        {
            get { return mode == LicMode.Full; }
        }

        /// <summary>
        /// Returns true if the license expires
        /// </summary>
        public static bool DoesExpire
        {
            get { return mode == LicMode.Temp; }
        }

        /// <summary>
        /// If the license expires, this TimeSpan contains the
        /// remaining time
        /// </summary>
        public static TimeSpan TempTimeLeft
        {
            get { return tempTimeLeft; }
        }

        /// <summary>
        /// Some optinal extra data the license may contain
        /// </summary>
        public static String LicencedCompany
        {
            get { return customData["company"]; }
        }

        /// <summary>
        /// Some optinal extra data the license may contain
        /// </summary>
        public static String LicencedName
        {
            get { return customData["name"]; }
        }

        /// <summary>
        /// Some optinal extra data the license may contain
        /// </summary>
        public static String LicencedEMail
        {
            get { return customData["email"]; }
        }

        /// <summary>
        /// True for an educational licence (the EduPro edition, which no licence of this version
        /// grants).
        /// </summary>
        public static bool IsEDU
        {
            get { return (edition & LicEdition.EduPro) != 0; }
        }

        /// <summary>
        /// True for a not-for-resale licence. No licence of this version carries that mark.
        /// </summary>
        public static bool IsNFR
        {
            get { return false; }
        }

        /// <summary>
        /// True for an OEM licence: the project runtime (Presenter OEM).
        /// </summary>
        public static bool IsOEM
        {
            get { return application == LicApplication.RuntimeProject; }
        }

        /// <summary>
        /// The holder of the licence: the company, else the name the licence carries.
        /// </summary>
        public static string Licensee
        {
            get { return LicencedCompany ?? LicencedName; }
        }

        /// <summary>
        /// The serial of the dongle that holds the licence, or null when no dongle licence holds.
        /// </summary>
        public static object LockObject
        {
            get { return dongleSerial >= 0 ? (object)dongleSerial : null; }
        }

        /// <summary>
        /// Matching ignores case. The last recognised switch wins, and unknown or null entries are
        /// ignored. -ple and -trial both request _Professional_PLE.
        /// </summary>
        static LicEdition GetCommandLineEdition(String[] args)
        {
            LicEdition edition = LicEdition.None;
            if (args != null)
            {
                foreach (string entry in args)
                {
                    if (entry != null)
                    {
                        switch (entry.ToLowerInvariant())
                        {
                            case "-express":
                                edition = LicEdition.Express;
                                break;
                            case "-ple":
                            case "-trial":
                                edition = LicEdition._Professional_PLE;
                                break;
                            case "-professional":
                                edition = LicEdition.Professional;
                                break;
                            case "-broadcast":
                                edition = LicEdition.Broadcast;
                                break;
                        }
                    }
                }
            }
            return edition;
        }

        /// <summary>
        /// Only initalizes the dongle, must be called before any
        /// neccessary feature is used.
        /// Default license requested, but at least Express
        /// </summary>
        public static LicEdition InitializeConfiguration() { return InitializeConfiguration(LicEdition.None); }
        /// <summary>
        /// Only initalizes the dongle, must be called before any
        /// neccessary feature is used.
        /// Uses the command line parameters of the current application to
        /// request a specific license with at least Express
        /// </summary>
        public static LicEdition InitializeConfiguration(String[] args) { return InitializeConfiguration(GetCommandLineEdition(args)); }
        /// <summary>
        /// Only initalizes the dongle, must be called before any
        /// neccessary feature is used.
        /// </summary>
        public static LicEdition InitializeConfiguration(LicEdition edition) { return Initialize(edition, LicApplication.None); }
        /// <summary>
        /// Opens up the License Manager
        /// </summary>
        public static LicEdition InitializeLicenseManager()
        {
            // Both calls must come before the first window is created, and Initialize may show
            // forms. SetCompatibleTextRenderingDefault throws if any window already exists.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            return Initialize(LicEdition.Unavailable, LicApplication.None);
        }
        /// <summary>
        /// Initalizes the Designer, must be called before any
        /// neccessary feature is used.
        /// Uses the command line parameters of the current application to
        /// request a specific license
        /// </summary>
        public static LicEdition InitializeDesigner(String[] args) { return InitializeDesigner(GetCommandLineEdition(args)); }
        /// <summary>
        /// Initalizes the Designer, must be called before any
        /// neccessary feature is used.
        /// Default license requested, but at least Professional
        /// </summary>
        public static LicEdition InitializeDesigner() { return InitializeDesigner(LicEdition.None); }
        /// <summary>
        /// Initalizes the Designer, must be called before any
        /// neccessary feature is used.
        /// </summary>
        public static LicEdition InitializeDesigner(LicEdition edition) { return Initialize(edition, LicApplication.Designer); }
        /// <summary>
        /// Initalizes the Presenter, must be called before any
        /// neccessary feature is used.
        /// Uses the command line parameters of the current application to
        /// request a specific license
        /// </summary>
        public static LicEdition InitializePresenter(String[] args) { return InitializePresenter(GetCommandLineEdition(args)); }
        /// <summary>
        /// Initalizes the Presenter, must be called before any
        /// neccessary feature is used.
        /// Default license requested, but at least Express
        /// </summary>
        public static LicEdition InitializePresenter() { return InitializePresenter(LicEdition.None); }
        /// <summary>
        /// Initalizes the Presenter, must be called before any
        /// neccessary feature is used.
        /// </summary>
        public static LicEdition InitializePresenter(LicEdition edition) { return Initialize(edition, LicApplication.Runtime); }
        
        /// <summary>
        /// Copy the last .lic and .vpl files to new the CommonAppData folder as the the format of the license file was changed in 5.16
        /// </summary>
        static void Copy_Pre_5_16_Files_to_CommonAppData()
        {
            // Existing destination files are never overwritten. A failed copy is reported on
            // stderr and the next file is tried. The outer catch covers failure to list the
            // startup folder.
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                foreach (String filterString in new String[] { "*.lic", "*.vpl" })
                {
                    foreach (var srcPath in Directory.GetFiles(System.Windows.Forms.Application.StartupPath, filterString))
                    {
                        var dstPath = Path.Combine(appDataPath, Path.GetFileName(srcPath));
                        try
                        {
                            if (!File.Exists(dstPath))
                            {
                                File.Copy(srcPath, dstPath);
                                Console.Error.WriteLine("File {0} successfully copied to {1}", srcPath, dstPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Error copying file {0} to {1}: {2}", srcPath, dstPath, ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error in Import_5_15_Files(): {0}", ex.Message);
            }
        }

        static LicEdition Initialize(LicEdition reqEdition, LicApplication reqApplication)
        {
            // Only the first call does any work. Later calls return the current Edition whatever
            // they request. The flag is set before verification, so a re-entrant call made from a
            // dialog returns at once.
            if (!initialized)
            {
                initialized = true;

                Copy_Pre_5_16_Files_to_CommonAppData();

                // The MessageFilter window belongs to this thread, so this thread must pump
                // messages for device changes to be seen.
                mainThread = System.Threading.Thread.CurrentThread;
                MessageFilter s = new MessageFilter();
                s.OnDeviceChanged += new EventHandler(Singleton_OnDeviceChanged);
                syncInvoke = s;
                
                LicInfo.reqEdition = reqEdition;
                LicInfo.reqApplication = reqApplication;
                // -1 means no dongle is required yet. AcceptRequested stores the accepted dongle,
                // and from then on device changes trigger re-verification.
                reqDongleSerial = -1;
                VerifyLicenses();
            }
            return Edition;
        }

        public static String[] GetGranted()
        {
            VerifiedLicense[] all = LicenseBase.VerifyLicenses(Dongle.GetDongles());
            var rv = new String[all.Length];
            for (var i = 0; i < all.Length; i++)
                rv[i] = all[i].ToString();
            return rv;
        }

        public static Int64[] GetSerials()
        {
            Dongle[] g = Dongle.GetDongles();
            var rv = new Int64[g.Length];
            for (var i = 0; i < rv.Length; i++)
                rv[i] = g[i].Serial;
            return rv;
        }

        /// <summary>
        /// The serials of the dongles present (with <paramref name="all"/>) or only that of the
        /// dongle the licence was verified with; <paramref name="serial"/> and
        /// <paramref name="drive"/> name that dongle, null while no dongle licence holds or the
        /// dongle is not present.
        /// </summary>
        public static Int64[] GetSerials(bool all, out long? serial, out char? drive)
        {
            serial = null;
            drive = null;
            var rv = new List<Int64>();
            foreach (Dongle d in Dongle.GetDongles())
            {
                if (dongleSerial >= 0 && d.Serial == dongleSerial)
                {
                    serial = d.Serial;
                    drive = d.Drive;
                }
                if (all || d.Serial == dongleSerial)
                    rv.Add(d.Serial);
            }
            return rv.ToArray();
        }

        /// <summary>
        /// Stack of event listeners to Device Change on the current thread
        /// </summary>
        private static Stack<EventHandler> deviceChangedStack = new Stack<EventHandler>();

        /// <summary>
        /// Only the most recently added subscriber is called. With none, licences are re-verified
        /// only once a dongle has been accepted, that is when the serial is above 0.
        /// </summary>
        private static void Singleton_OnDeviceChanged(object sender, EventArgs e)
        {
            EventHandler dc = null;
            lock (deviceChangedStack)
                if (deviceChangedStack.Count > 0)
                    dc = deviceChangedStack.Peek();
            if (dc != null)
                dc(typeof(LicInfo), EventArgs.Empty);
            else if (reqDongleSerial > 0)
                VerifyLicenses();
        }
        /// <summary>
        /// remove pops the top entry whatever handler is given, so subscribers must unsubscribe in
        /// the reverse order they subscribed.
        /// </summary>
        public static event EventHandler DeviceChanged
        {
            add
            {
                lock (deviceChangedStack)
                    if (value != null)
                        deviceChangedStack.Push(value);
            }
            remove
            {
                lock (deviceChangedStack)
                    if (value != null)
                        deviceChangedStack.Pop();
            }
        }

        /// <summary>
        /// The request is saved on entry because the loops below rewrite the LicInfo.req* fields.
        /// Each LicForm retry restarts from the original request.
        /// </summary>
        internal static void VerifyLicenses()
        {
            LicEdition reqEdition = LicInfo.reqEdition;
            LicApplication reqApplication = LicInfo.reqApplication;
            long reqDongleSerial = LicInfo.reqDongleSerial;
            do
            {
                LicInfo.reqEdition = reqEdition;
                LicInfo.reqApplication = reqApplication;
                LicInfo.reqDongleSerial = reqDongleSerial;

                while (true)
                {
                    ArrayList verifiedLicenses = new ArrayList(LicenseBase.VerifyLicenses(Dongle.GetDongles()));
                    // When an edition is requested explicitly, candidates are tried from the
                    // opposite end of the list that LicenseBase.VerifyLicenses returns.
                    if (LicInfo.reqEdition != LicEdition.None)
                        verifiedLicenses.Reverse();

                    // Special handling to print out a warning, if the user
                    // requested a designer license, but nothing could be found.
                    // The warning is displayed, and after that the express edition gets used
                    if (reqApplication == LicApplication.Designer)
                    {
                        // allowNonDesignerFallback becomes true when a non-Express Designer
                        // licence exists. The note is shown only when there is none but another
                        // application has a non-Express licence. Cancel ends the process.
                        bool allowNonDesignerFallback = false;
                        bool hasNonDesignerLicense = false;

                        foreach (VerifiedLicense vl in verifiedLicenses)
                        {
                            if (vl.licApplication == LicApplication.Designer && vl.licEdition != LicEdition.Express)
                                allowNonDesignerFallback = true;

                            if (vl.licApplication != LicApplication.Designer && vl.licEdition != LicEdition.Express)
                                hasNonDesignerLicense = true;
                        }

                        if (!allowNonDesignerFallback && hasNonDesignerLicense)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("You requested to launch Zalrafen Designer, but the only found licenses are:\n\n");
                            foreach (VerifiedLicense vl in verifiedLicenses)
                            {
                                if (vl.licApplication != LicApplication.Designer && vl.licEdition != LicEdition.Express)
                                    sb.AppendFormat("\t{0}\n", vl.license);
                            }

                            sb.Append("\nTherefore Zalrafen Designer will launch in Express Edition!");
                            DialogResult r = MessageBox.Show(sb.ToString(), "License Note", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                            if (r == DialogResult.Cancel)
                            {
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                                return;
                            }
                        }
                    }

                    // The designer accepts a lower license than requested ...
                    // RemoveAll does not yet exist
                    if (reqApplication == LicApplication.Designer)
                        for (int i = verifiedLicenses.Count - 1; i >= 0; i--)
                            if (((VerifiedLicense)verifiedLicenses[i]).licApplication < reqApplication)
                                verifiedLicenses.RemoveAt(i);

                    while (true)
                    {
                        // An empty list applies null, which resets the state to None.
                        Apply(verifiedLicenses.Count > 0 ? (VerifiedLicense)verifiedLicenses[0] : null);
                        // An unset edition request takes the candidate's edition, so the edition
                        // test passes for the first candidate.
                        if (LicInfo.reqEdition == LicEdition.None)
                            LicInfo.reqEdition = edition;
                        // A RuntimeProject licence satisfies a Runtime request and raises the
                        // request, so AcceptRequested sets application to RuntimeProject.
                        if (application == LicApplication.RuntimeProject && LicInfo.reqApplication == LicApplication.Runtime)
                            LicInfo.reqApplication = application;
                        
                        // A candidate is accepted when it is at least the requested level in both
                        // edition and application. Otherwise the head is dropped and the next one
                        // tried. The loop ends after null has been applied to an empty list.
                        if (LicInfo.reqEdition <= edition && LicInfo.reqApplication <= application)
                        {
                            AcceptRequested();
                            return;
                        }
                        else if (verifiedLicenses.Count > 0)
                            verifiedLicenses.RemoveAt(0);
                        else
                            break;
                    }

                    // With no dongle required, or the required dongle already applied, control
                    // passes to the licence dialog. Otherwise the user is asked for the dongle,
                    // and OK rescans.
                    if (LicInfo.reqDongleSerial < 0 || LicInfo.reqDongleSerial == dongleSerial)
                        break;
                    else
                    {
                        if (DongleForm.ShowDongleForm() != DialogResult.OK)
                        {
                            Reject();
                            return;
                        }
                    }
                }
            } while (LicForm.DisplayDialog());
            Reject();
        }

        static void AcceptRequested()
        {
            // The accepted dongle is stored so later device changes re-verify. The edition becomes
            // the requested one rather than the licence's own. For example, a Broadcast licence
            // started with -express runs as Express.
            LicInfo.reqDongleSerial = dongleSerial;
            if (LicInfo.reqEdition == LicEdition._Professional_PLE)
                LicInfo.reqEdition = LicEdition.Professional;
            edition = LicInfo.reqEdition;
            ApplyEdition(edition);
            application = LicInfo.reqApplication;
        }

        static void Reject()
        {
            edition = LicEdition.None;
            application = LicApplication.None;
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            System.Windows.Forms.Application.Exit();
        }

        internal static void Apply(VerifiedLicense verifiedLicense)
        {
            Reset();
            if (verifiedLicense != null)
            {
                version = verifiedLicense.licVersion;
                edition = verifiedLicense.licEdition;
                application = verifiedLicense.licApplication;
                mode = verifiedLicense.licMode;
                tempTimeLeft = verifiedLicense.tempTimeLeft;
                projectRSA = verifiedLicense.rsa;
                if (verifiedLicense.customData != null)
                    customData = verifiedLicense.customData;
                if (verifiedLicense.dongle != null)
                    dongleSerial = verifiedLicense.dongle.Serial;
            }
        }

        /// <summary>
        /// EDITION_BIN does not tell Professional from Broadcast. A PLE edition is treated as
        /// Professional.
        /// </summary>
        internal static void ApplyEdition(LicEdition featureEdition)
        {
            if (featureEdition == LicEdition._Professional_PLE)
                featureEdition = LicEdition.Professional;

            // Lower editions are included, so features marked for a lower edition stay loadable.
            editionBrowsable = new EditionBrowsableAttribute(featureEdition, true);
            switch (featureEdition)
            {
                case LicEdition.Express:
                    EDITION_BIN = 10;
                    break;
                case LicEdition.Professional:
                    EDITION_BIN = 20;
                    break;
                case LicEdition.Broadcast:
                    EDITION_BIN = 20;
                    break;
                default:
                    EDITION_BIN = 0;
                    break;
            }
        }

        /// <summary>
        /// Verifies that the given signature has actually been signed by the publisher.
        /// Only checked if the current license is a Runtime Project license.
        /// </summary>
        /// <param name="sig">Signature</param>
        /// <returns>True if caller may work</returns>
        public static bool VerifySignature(byte[] sig)
        {
            // Any application other than RuntimeProject always passes. RuntimeProject needs the
            // licence's RSA key and a SHA1 signature over the ASCII bytes of DATA.
            if (application != LicApplication.RuntimeProject)
                return true;

            if (projectRSA == null)
                return false;

            return projectRSA.VerifyData(Encoding.ASCII.GetBytes(DATA), "SHA1", sig);
        }

        /// <summary>
        /// Every signature checked by VerifySignature covers this exact text, so changing a single
        /// character makes them all fail.
        /// </summary>
        static string DATA = "Zalrafen Technology Group - all rights reserved - Presentation Event Broadcast";

        /// <summary>
        /// Returns the assemblies version
        /// (AssemblyVersionAttribute is used to retrieve it)
        /// </summary>
        public static Version GetVersion(object type)
        {
            // A Type maps to its assembly, an Assembly is used as it is, and any other object maps
            // to the assembly of its runtime type. Null returns null.
            Assembly ass = null;
            if (type == null) return null;

            if (type is Type)
                ass = ((Type)type).Assembly;
            else if (type is Assembly)
                ass = (Assembly)type;
            else if (type != null)
                ass = type.GetType().Assembly;

            return ass.GetName().Version;
        }

        /// <summary>
        /// Returns a product display string for the current license
        /// followed by the version of the given type, assembly or version
        /// </summary>
        public static string GetProductString(object type)
        {
            return GetProductString(type, false);
        }
        /// <summary>
        /// Returns a product display string for the current license
        /// followed by the version of the given type, assembly or version
        /// (revisionOnly=false), or only the version part (revisionOnly=true)
        /// </summary>
        public static string GetProductString(object type, bool revisionOnly)
        {
            // A Version argument is used directly, so no AssemblyVersionCodeAttribute is read.
            Version v = null;
            Assembly ass = null;
            if (type == null) return null;

            if (type is Type)
                ass = ((Type)type).Assembly;
            else if (type is Assembly)
                ass = (Assembly)type;
            else if (type is Version)
                v = (Version) type;
            else if (type != null)
                ass = type.GetType().Assembly;

            if (v == null)
                v = ass.GetName().Version;

            object[] assCodes = ass == null ? null : ass.GetCustomAttributes(typeof(AssemblyVersionCodeAttribute), false);
            AssemblyVersionCodeAttribute asvc = assCodes != null && assCodes.Length > 0 ? (AssemblyVersionCodeAttribute)assCodes[0] : null;
            String sepea = revisionOnly ? "_" : " ";
            String dot = asvc != null && asvc.Code != "" ? sepea + asvc.Code : v.Revision == 0 ? "" : ".";

            // A fixed licence version of 8 is passed, not the version field.
            String product = GetProductString(8, edition, application);
            String FORMAT;
            // When minor and build are both 0, only the code or dot and the revision follow the
            // product name.
            if (revisionOnly)
                FORMAT = v.Minor == 0 && v.Build == 0 ? "{3}{4}" : "R{1}.{2:00}{3}{4}";
            else
                FORMAT = v.Minor == 0 && v.Build == 0 ? "{0}{3}{4}" : "{0}{5}R{1}.{2:00}{3}{4}";

            String verStr = String.Format(FORMAT,
                product, //0
                v.Minor, //1
                v.Build, //2
                dot,//3
                v.Revision == 0 ? "" : v.Revision.ToString(), //4
                sepea); //5
            
            // A 64-bit process always gets this suffix.
            if (OS.ProcessIs64)
                verStr += " x64 beta";

            return verStr;
        }

        /// <summary>
        /// A licVersion of 0 yields an empty string, and otherwise 2000 is added to it. Express and
        /// Professional name the Runtime applications as Presenter, and Broadcast names them as
        /// Runtime. Other applications use their enum name.
        /// </summary>
        public static string GetProductString(int licVersion, LicEdition licEdition, LicApplication licApplication)
        {
            if (licVersion == 0) return "";
            string strLicAppDesc = licApplication.ToString();
            if (licEdition == LicEdition._Professional_PLE)
                licEdition = LicEdition.Professional;
            switch (licEdition)
            {
                case LicEdition.Express:
                case LicEdition.Professional:
                    switch (licApplication)
                    {
                        case LicApplication.RuntimeProject:
                            strLicAppDesc = "Presenter OEM";
                            break;
                        case LicApplication.Runtime:
                            strLicAppDesc = "Presenter";
                            break;
                    }
                    break;
                case LicEdition.Broadcast:
                    switch (licApplication)
                    {
                        case LicApplication.RuntimeProject:
                            strLicAppDesc = "Runtime Project";
                            break;
                        case LicApplication.Runtime:
                            strLicAppDesc = "Runtime";
                            break;
                    }
                    break;
            }
            return String.Format("Zalrafen {0} {1} {2}", licVersion + 2000, licEdition, strLicAppDesc);
        }

        /// <summary>
        /// Hidden control whose window receives WM_DEVICECHANGE for USB device interfaces and
        /// raises OnDeviceChanged once per burst.
        /// </summary>
        private sealed class MessageFilter : System.Windows.Forms.Control
        {
            System.Timers.Timer timer;
            EventHandler OnDeviceChangedEvent;
            int handle = 0;
            internal event EventHandler OnDeviceChanged
            {
                [MethodImpl(MethodImplOptions.Synchronized)]
                add { OnDeviceChangedEvent += value; }
                [MethodImpl(MethodImplOptions.Synchronized)]
                remove { OnDeviceChangedEvent -= value; }
            }

            internal MessageFilter()
            {
                timer = new System.Timers.Timer();
                timer.Interval = 750;
                timer.AutoReset = false;
                // With no synchronizing object, Elapsed and therefore re-verification run on a
                // thread-pool thread, not on the main thread.
                timer.SynchronizingObject = null;
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

                // The window handle must exist before registration. It is bound to the calling
                // thread.
                CreateHandle();
                // initializso us so we get messages
                DEV_BROADCAST_DEVICEINTERFACE d = new DEV_BROADCAST_DEVICEINTERFACE();
                d.dbcc_size = Marshal.SizeOf(d);
                // 5 is DBT_DEVTYP_DEVICEINTERFACE, which filters by the interface class GUID
                // below.
                d.dbcc_devicetype = 5;
                d.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;

                // register for the messages
                handle = RegisterDeviceNotification(Handle, ref d, 0);
            }
            void timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                if (OnDeviceChangedEvent != null)
                    OnDeviceChangedEvent(this, EventArgs.Empty);
            }

            [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
            static extern Int32 RegisterDeviceNotification(IntPtr hWnd, ref DEV_BROADCAST_DEVICEINTERFACE filter, Int32 flags);
            [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
            static extern Int32 UnregisterDeviceNotification(Int32 handle);

            private struct DEV_BROADCAST_DEVICEINTERFACE
            {
                public int dbcc_size;
                public int dbcc_devicetype;
                public int dbcc_reserved;
                public Guid dbcc_classguid;
                public int dbcc_name;
            }

            static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("{A5DCBF10-6530-11D2-901F-00C04FB951ED}");

            protected override void WndProc(ref Message m)
            {
                const int WM_DEVICECHANGE = 0x0219;

                if (m.Msg == WM_DEVICECHANGE && timer != null)
                {
                    // Start has no effect while the timer is running, so messages within 750 ms of
                    // the first one raise a single event. AutoReset false keeps it from repeating.
                    timer.Start();
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Control that writes the window messages it receives to the console.
        /// </summary>
        private class EventControl : System.Windows.Forms.Control
        {
            public EventControl() : base() { }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                Console.WriteLine("EC = {0}", m);
                base.WndProc(ref m);
            }
        }
    }

    /// <summary>
    /// Mark a feature instance property that it requires a specific license edition
    /// in order to be loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    [Serializable]
    public class EditionBrowsableAttribute : Attribute
    {
        private LicEdition editions;
        public LicEdition Editions { get { return editions; } }

        /// <summary>
        /// Requires ApplyEdition to have run first. The check passes when any required edition flag
        /// overlaps the current one.
        /// </summary>
        public static void Check(LicEdition editions, Type forType)
        {
            if ((editions & LicInfo.EditionBrowsable.editions) == 0)
                throw new Exception(String.Format("\n{0} Edition needed to load that file!", editions));
        }

        public static EditionBrowsableAttribute Default = new EditionBrowsableAttribute(LicEdition.Express | LicEdition.Professional | LicEdition.Broadcast, false);
        public EditionBrowsableAttribute(LicEdition editions) { this.editions = editions; }
        /// <summary>
        /// Edition values are combined as flags. CompareTo compares numeric values, so Broadcast
        /// also gains the Express and Professional flags.
        /// </summary>
        internal EditionBrowsableAttribute(LicEdition editions, bool includeAllLowerEditions)
        {
            this.editions = editions;
            if (includeAllLowerEditions)
            {
                if ((int)editions.CompareTo(LicEdition.Express) >= 0)
                    this.editions |= LicEdition.Express;
                if ((int)editions.CompareTo(LicEdition.Professional) >= 0)
                    this.editions |= LicEdition.Professional;
                if ((int)editions.CompareTo(LicEdition.Broadcast) >= 0)
                    this.editions |= LicEdition.Broadcast;
            }
        }
        /// <summary>
        /// Two attributes count as equal when any edition flag overlaps, not only when they are
        /// identical.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            EditionBrowsableAttribute other = obj as EditionBrowsableAttribute;
            return (other != null) && ((other.editions & editions) != 0);
        }
        public override int GetHashCode() { return editions.GetHashCode(); }
        /// <summary>
        /// Default holds all three editions, so any attribute sharing one of them counts as
        /// default.
        /// </summary>
        public override bool IsDefaultAttribute() { return Equals(Default); }
    }

    /// <summary>
    /// Mark the assembly with version code
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    [Serializable]
    public class AssemblyVersionCodeAttribute : Attribute
    {
        public static readonly AssemblyVersionCodeAttribute Default = new AssemblyVersionCodeAttribute(".");
        private string code;
        public string Code { get { return code; } }

        public AssemblyVersionCodeAttribute(string code) { this.code = code; }
        public override bool Equals(Object obj)
        {
            if (obj == this) return true;
            AssemblyVersionCodeAttribute other = obj as AssemblyVersionCodeAttribute;
            if (other == null) return false;
            return other.code == code;
        }
        /// <summary>
        /// A null code hashes to 0.
        /// </summary>
        public override int GetHashCode() { return code == null ? 0 : code.GetHashCode(); }
        public override bool IsDefaultAttribute() { return Equals(Default); }
    }
}
