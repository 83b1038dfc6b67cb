/*
 * Defines a fixed table of license kinds (none, free, soft machine-bound file, PLE and
 * dongle-bound hard), each built from a numbered slot that selects its application name, password
 * and RSA public key out of packed constant strings. VerifyLicenses runs every table entry once
 * without a dongle and once per dongle and returns the licenses that verified, while
 * GetLicenseForCode picks the first entry that accepts an installation code. Soft and hard kinds
 * point the library's ClientLicense at candidate file paths and, for project runtimes, read an RSA
 * key from the license file's server data. LicenseHard keeps the dongle in a field between calls
 * so its path and system identifier describe that dongle. The static constructor ends the process
 * unless the assembly's public key matches a stored byte table.
 */
using System;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using Desaware.MachineLicense;
using Desaware.Dls;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.Specialized;

namespace Zalrafen.License.Internal
{
	/// <summary>
	/// Base for every license kind; each instance is one slot of the static licenses table, and its
	/// constructor derives the slot's library settings and display string. Subclasses decide which
	/// dongle argument they accept, where their license files live and how installation codes are
	/// checked.
	/// </summary>
	[Obfuscate]
	internal abstract class LicenseBase
	{
		/// <summary>
		/// Cast of 0xff into InstallErrorResults, a value apart from the 0 and 99 results returned
		/// in this file.
		/// </summary>
		internal const InstallErrorResults CANCEL = (InstallErrorResults)0xff;
		/// <summary>
		/// Eight characters cut from Password at offset licNumber * 8; with publicKey and
		/// applicationName it configures clientLicense.
		/// </summary>
		private string passWord;
		private string publicKey;
		protected int licVersion;
		protected LicEdition licEdition;
		protected LicApplication licApplication;
		protected string dlscName;
		protected string applicationName;
		/// <summary>
		/// Stays null when the slot's application name is blank, as for slot 0; LicenseNone and
		/// LicenseFree never read it.
		/// </summary>
		protected ClientLicense clientLicense;
		private string productString;

		/// <summary>
		/// Every entry in the licenses table uses V2008, so V2006 only changes the identifier name
		/// and byte width in LicenseHard.
		/// </summary>
		protected const int V2006 = 6;
		protected const int V2008 = 8;

        // Must never change anything in this string ar the license hashes must be adjusted!
		private const string Password = "PASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORDPASSWORD";


        // Must never change anything in this string ar the license hashes must be adjusted!
        private const string PublicKey = "e4iVfjpeCR95ItHX8lKI9Lc127b0cKO6gcd/ZB6rmyLI7Sg41XHu9WWOPSiFl4qqh0xnr7Yt9jSjwYTFm2feNHoe4iVfjpeCR95I0eqPwOAJbPKRxbVa05BYeRt1xQ6t18adHCFiM5wl6ZHm+Gn8/+iVcU37rvjALbkce8oMBJC=x5tPZn9MACZLI2eNgzmYJsF1YiM1gsm3LxwUNjzUH1pCbOaUTsqVb7tbT0720KUiZ1xW6BtBNLkFTRZBbuqMgZ0ZJi6vhLjNJUYfGk+RhLmmertIJYh+EqsDfLoTdz4lACcZSaRNZvWVydzMxmy6ficMBJCWYOpHunMS1tWvbXM=zR8l5SSxDCkzhVy1EoloxaiSg9QMI0ppmMgITWb0EQra/QaQ+gfSXLrrvlcCgI9EWtW4dUd7UpJJ3AI6WCLTVayG2n0na8nmyQrYNEZu5IS7t3TPjjI/A0U/UgEhI84WVnMfRZPzTQHS6SXtBnI9jBeytfWcSVcQguSI1vhq9+U=4wjqXkE2fYM51No6/DWP5TaVD05G0XMH6r+ZYAP8S5CErkJjlX3SGJjTO0gqCuoPqL0zgvZ7rZQSqYbrvsnAqBS/LKjPS5AU81uzg4XoBsaxYeRt1xQ6t18adHCFiM5wl6ZHm+GnLQfjqjo+B8W/fajNWvf+b0kVjGYZ+6YAvuc=wNwHqYcEIKQ03U/xYW+VM1FxtHnLLt3MN3E1dUHfHHGKdoKEIUenyyywfZQLiAcr9vCJKefTaeBYJL0+WVQ2r2eyJ/FnnmRoynTSxm26rbZPw1GFGqLD/672ZGlk74e1hCI2If+AVAGMmvH+qKvJfoC/jhzfXaZNttkOh/0/Mm8=sAVPv5UUqKJPCbnoAi9tYvMayOx45gi1/e0bZ8qJSKbqYU4Y2DULJaBajp2H6jqyfwGuntQwas4/K1vxab1X/ZWZXIdOOEZ2tzX6xe/9O3lu+HJW+27RahVNbmIrLw7K3v9z742gh0xT7pjvjzPJA2EOx20t+57nce8owbnqq0E=1JBe/ScU1HX16ypT6Pnse1sNtkze/yHlUkBwJRSL/f4YqgqaVC8lz+GM1GUJIkVC+GIdg5AZWSJIw+sHrJd1UKpmU42jmJwFpzwUAKMr21Q6IxKmLW4zty9mcuL3yVVicZjM94F/VkYBjKGnn8/+iVcU37rvjALbkUUPe8QpKkU=6AiPWat5cKO6gcd/ZB6rmyLI7Sg41XHu9WWOPSiFl4qqh0xnr7Yt9jSjwYTFm2feNHoe4iVfjpeCR95I0eqPwOAJbPKRxbVa05BnBPIUSxMSR2+R/N5hztZgvvdJdzroa5y4ex6Bbx5ZKBURNIv8Xz8nfJKXCFgf26Lq+Uuvb+U=rk47gEfJz45+bFz+VdVv66zPQXP3xXovnEq+mL330k6ph7F5sMXcneqtFV1cUbIyc0mHJC2GWFwd3N/mSSRmDOeJaCi4eg7anCwJRsQHpNJsvQvKW/6MjsanLVgKZDnPLyP7OWoWE32vIvhKhGj7saCWbahV8kcQxqvPCCcqJ/c=2bXnpVwciVMmhTTxoI/IahNQAQmiofl/bsyqWaNMKEX5LIF6SDefbPI96azZcikALDba33tQelV6+0stYsAGsZ4VXap1RL1/QUDPG1/p5l3a1aGZ5QdxqoEWm7GwywEzehS4fyoZ9uW2gRHV/Jpzg7JgCigbvZn0K+hDgYKyWL8=xFPdqeIE+GIMPyOyimKUfa40JmKmshC7xyi/Q13SEqZHqkK9lAx9admdkyBt7KK3GbFxEWJn4AfvV+mCYj5eCX6hZkbv93YobO+sRTC8X96Oqv442MqTU5WeztsINSxoKMv+2jyg9zHsTvNUNZicJuzFFnXjXo2yYpFwsW68Hec=q51pgYBFJHlIbid3xeZUv5Xs/yz5yYtHX8lKI9Lc127b0XcGD4Om9ZBlwpVXGE/xvLRgCkyPzM0TQOvBWKGg9q2sHTJkgT/wMUeQP1KgF/JCMTDzmwuFwIIgp791SDFowYsVOFqjiSAnlWlqljzkqGfB9fRjpdCTLqKFkB4hdq0=XP3xXovnEv5Xs/xDCkzhVy1EoloLRgCkyPzM0TQOvBWKGg9q2sHTJkgT/wM51No6/DWP5TaVD05G0XMmKUfa40JmKmshC7xyi/Q13SEqZHqkK9lAx9adm/yz5yYtHX8lKI9Lc127b0XcGD4Om9ZBlwpVzkqGfB9fRjpdCTLqKpA=";

		/// <summary>
		/// Packed in fixed 20-character slots, one per licNumber; blank slots trim to an empty
		/// name.
		/// </summary>
		private const string ApplicationName =
   			"                    2_BC_DES            2_BC_DES_TMP        2_BC_RT             2_BC_RT_SYS         2_BC_RT_PRJ         2_PRO_DES           2_PRO_DES_TMP       2_PRO_PRE           2_PRO_PRE_SYS       2_PRO_PRE_OEM       2_PRO_DES_TRIAL                         ";

		/// <summary>
		/// Compared with the assembly's public key in the static constructor; a different signing
		/// key fails the comparison and ends the process.
		/// </summary>
		private static readonly byte[] LICARR = { 198, 227, 200, 201, 206, 75, 204, 205, 90, 207, 208, 209, 212, 209, 212, 213, 214, 243, 216, 217, 136, 136, 157, 236, 222, 219, 224, 225, 227, 227, 229, 229, 183, 63, 161, 247, 255, 10, 146, 252, 45, 196, 137, 200, 56, 163, 13, 180, 95, 152, 211, 38, 163, 250, 108, 225, 11, 230, 128, 145, 252, 44, 13, 30, 255, 48, 89, 72, 146, 159, 179, 211, 198, 198, 255, 101, 15, 122, 132, 196, 129, 60, 141, 66, 112, 19, 167, 21, 156, 1, 240, 177, 127, 112, 208, 11, 249, 189, 17, 89, 53, 190, 252, 95, 206, 66, 158, 85, 228, 186, 255, 184, 139, 209, 115, 149, 230, 212, 194, 204, 57, 106, 128, 126, 139, 65, 130, 73, 109, 245, 54, 234, 155, 123, 114, 31, 27, 150, 28, 225, 49, 71, 175, 0, 171, 46, 33, 146, 219, 32, 106, 26, 43, 232, 254, 17, 42, 29, 121, 211 };

		/// <summary>
		/// licNumber indexes all three packed constants at once, so a table entry's number ties its
		/// name, password and key together.
		/// </summary>
		internal LicenseBase(int licVersion, LicEdition licEdition, LicApplication licApplication, string dlscName, int licNumber)
		{
			this.licVersion = licVersion;
			this.licEdition = licEdition;
			this.licApplication = licApplication;
			this.dlscName = dlscName;
			// licNumber 1 takes characters 20 to 39 and Trim strips the padding, so the all-space
			// slot 0 yields an empty string; licNumber must keep every slice inside its string or
			// Substring throws.
			this.applicationName = LicenseBase.ApplicationName.Substring(licNumber * 20, 20).Trim();
			this.passWord = LicenseBase.Password.Substring(licNumber * 8, 8);
			// Each key slot is 172 characters and becomes the modulus of an RSA key XML with a
			// fixed exponent.
			this.publicKey = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
				LicenseBase.PublicKey.Substring(licNumber * 172, 172));

			// A ClientLicense is created only for a named slot.
			if ((this.applicationName != null) && (this.applicationName != ""))
			{
				this.clientLicense = new ClientLicense(this.applicationName, this.passWord, this.publicKey);
				this.clientLicense.LicenseServers = new string[] { "http://license.example/LicenseServer/activator.asmx" };
			}

			// ProductStringAppend is a virtual call made before the derived constructor body runs,
			// so overrides must not depend on derived fields; for LicensePLE the result gets "
			// PLE" appended.
			this.productString = LicInfo.GetProductString(this.licVersion, this.licEdition, this.licApplication);
			string append = this.ProductStringAppend;
			if (append != null)
				this.productString = this.productString + " " + append;
		}

		/// <summary>
		/// Runs after all static field initializers, including construction of the licenses table.
		/// The process is ended when the public key is null, is not 160 bytes long, or differs from
		/// LICARR at any position.
		/// </summary>
		static LicenseBase()
		{
			byte[] key = typeof(LicenseBase).Assembly.GetName().GetPublicKey();
			if (key != null)
			{
				if (key.Length != 160)
				{
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    Application.Exit();
					return;
				}

				for (int i = 0; i < key.Length; i++)
				{
					// + binds tighter than &, which binds tighter than ^, so each byte is key[i]
					// XOR ((198 + i) AND 255); at i = 60 the mask is 258 & 255 = 2.
					if (LicenseBase.LICARR[i] != (key[i] ^ 198 + i & 255))
					{
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                        Application.Exit();
						return;
					}
				}
				return;
			}
			else
			{
                System.Diagnostics.Process.GetCurrentProcess().Kill();
                Application.Exit();
			}
		}

		/// <summary>
		/// Returns the first table entry whose application name equals appName, or null.
		/// </summary>
		private static LicenseBase Find(string appName)
		{
			foreach (LicenseBase l in LicenseBase.licenses)
				if (l.applicationName == appName)
					return l;
			return null;
		}

		/// <summary>
		/// Returns a VerifiedLicense when this kind accepts the given dongle (null meaning none)
		/// and finds a valid license file, else null.
		/// </summary>
		internal abstract VerifiedLicense Verify(Dongle d);
		/// <summary>
		/// Callers try indexes from 0 upward until null is returned.
		/// </summary>
		internal abstract string GetDlscPath(int pathIndex);
		internal abstract bool ValidateCode(string code);
		internal abstract InstallErrorResults InstallLicense(string code, Dongle d, StringDictionary customData, out string storedDlscAt);

		internal virtual bool NeedDongle
		{
			get { return false; }
		}

		internal virtual bool IsPLE
		{
			get
			{
				return false;
			}
		}

		protected virtual string ProductStringAppend
		{
			get
			{
				return null;
			}
		}

		public override string ToString()
		{
			return this.productString;
		}

		/// <summary>
		/// Every table entry is tried without a dongle and then with each dongle, so one kind may
		/// yield several results, one per dongle that carries its file.
		/// </summary>
		public static VerifiedLicense[] VerifyLicenses(Dongle[] dongles)
		{
			ArrayList validLicenses = new ArrayList();
			foreach (LicenseBase lic in LicenseBase.licenses)
			{
				VerifiedLicense l = lic.Verify(null);
				if (l != null)
					validLicenses.Add(l);
				foreach (Dongle d in dongles)
				{
					l = lic.Verify(d);
					if (l != null)
						validLicenses.Add(l);
				}
			}

			// With two or more results the array is sorted by VerifiedLicense's own ordering and
			// then reversed, putting the greatest first.
			VerifiedLicense[] r = (VerifiedLicense[])validLicenses.ToArray(typeof(VerifiedLicense));
			if (r.Length > 1)
			{
				Array.Sort(r);
				Array.Reverse(r);
			}

			return r;
		}

		/// <summary>
		/// Table order decides which kind wins when several accept the code; LicenseNone and
		/// LicenseFree always reject, so null means no soft, PLE or hard kind took it.
		/// </summary>
		public static LicenseBase GetLicenseForCode(string code)
		{
			foreach (LicenseBase l in LicenseBase.licenses)
			{
				if (l.ValidateCode(code))
					return l;
			}

			return null;
		}

		/// <summary>
		/// Array position and licNumber agree for every entry, 0 through 12, so each entry reads
		/// its own slot of the packed constants.
		/// </summary>
		private static readonly LicenseBase[] licenses = new LicenseBase[]
		{
			new LicenseNone(LicenseBase.V2008, LicEdition.None, LicApplication.None, 0),
			new LicenseHard(LicenseBase.V2008, LicEdition.Broadcast, LicApplication.Designer, "BCDES2.lic", 1),
			new LicenseTemp(LicenseBase.V2008, LicEdition.Broadcast, LicApplication.Designer, "BCDES2TMP.lic", 2),
			new LicenseHard(LicenseBase.V2008, LicEdition.Broadcast, LicApplication.Runtime, "BCRT2.lic", 3),
			new LicenseSoft(LicenseBase.V2008, LicEdition.Broadcast, LicApplication.Runtime, "BCRT2SYS.lic", 4),
			new LicenseHard(LicenseBase.V2008, LicEdition.Broadcast, LicApplication.RuntimeProject, "BCRT2PRJ.lic", 5),
			new LicenseHard(LicenseBase.V2008, LicEdition.Professional, LicApplication.Designer, "PRODES2.lic", 6),
			new LicenseTemp(LicenseBase.V2008, LicEdition.Professional, LicApplication.Designer, "PRODES2TMP.lic", 7),
			new LicenseHard(LicenseBase.V2008, LicEdition.Professional, LicApplication.Runtime, "PROPRE2.lic", 8),
			new LicenseSoft(LicenseBase.V2008, LicEdition.Professional, LicApplication.Runtime, "PROPRE2SYS.lic", 9),
			new LicenseSoft(LicenseBase.V2008, LicEdition.Professional, LicApplication.RuntimeProject, "PROPRE2OEM.lic", 10),
			new LicensePLE(LicenseBase.V2008, LicEdition._Professional_PLE, LicApplication.Designer, "PRODES2TR.lic", 11),
			new LicenseFree(LicenseBase.V2008, LicEdition.Express, LicApplication.Designer, 12)
		};
	}

	/// <summary>
	/// Placeholder kind for slot 0: it never verifies, never accepts a code, and installing returns
	/// 99.
	/// </summary>
	internal class LicenseNone : LicenseBase
	{
		internal LicenseNone(int licVersion, LicEdition licEdition, LicApplication licApplication, int licNumber) :
			base(licVersion, licEdition, licApplication, null, licNumber)
		{
		}

		internal override InstallErrorResults InstallLicense(string code, Dongle d, System.Collections.Specialized.StringDictionary customData, out string storedDlscAt)
		{
			storedDlscAt = null;
			return (InstallErrorResults)99;
		}

		internal override VerifiedLicense Verify(Dongle d)
		{
			return null;
		}

		internal override string GetDlscPath(int pathIndex)
		{
			// Index 0 gives an empty path, so a caller looping until null sees exactly one entry.
			return (pathIndex == 0) ? "" : null;
		}

		internal override bool ValidateCode(string code)
		{
			return false;
		}

		internal override bool NeedDongle
		{
			get
			{
				return false;
			}
		}

		internal override bool IsPLE
		{
			get
			{
				return false;
			}
		}

		protected override string ProductStringAppend
		{
			get
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Free kind: verifies only when called without a dongle, in full mode with no path, custom
	/// data or key, and needs no code.
	/// </summary>
	internal class LicenseFree : LicenseBase
	{
		internal LicenseFree(int licVersion, LicEdition licEdition, LicApplication licApplication, int licNumber) :
			base(licVersion, licEdition, licApplication, null, licNumber)
		{
		}

		internal override VerifiedLicense Verify(Dongle d)
		{
			return (d != null) ? null :
				new VerifiedLicense(this, this.licVersion, this.licEdition, this.licApplication, LicMode.Full, TimeSpan.Zero, null, null, null, null);
		}

		internal override string GetDlscPath(int pathIndex)
		{
			return null;
		}

		internal override bool ValidateCode(string code)
		{
			return false;
		}

		internal override InstallErrorResults InstallLicense(string code, Dongle d, System.Collections.Specialized.StringDictionary customData, out string storedDlscAt)
		{
			storedDlscAt = null;
			return (InstallErrorResults)0;
		}
	}

	/// <summary>
	/// Machine-bound license file looked up in up to three folders; the project flag is set for
	/// RuntimeProject entries.
	/// </summary>
	internal class LicenseSoft : LicenseBase
	{
		private bool project;

		internal LicenseSoft(int licVersion, LicEdition licEdition, LicApplication licApplication, string dlscname, int licNumber) :
			base(licVersion, licEdition, licApplication, dlscname, licNumber)
		{
			this.project = (this.licApplication == LicApplication.RuntimeProject);
		}

		internal override VerifiedLicense Verify(Dongle d)
		{
			if (d != null)
				return null;

			// Stops at the first path whose status is Valid; a project license whose file then
			// fails the project-key checks returns null at once instead of trying later paths.
			for (int i = 0; true; i++)
			{
				string path = this.GetDlscPath(i);
				if (path == null)
					break;

				// The shared ClientLicense is re-pointed at each candidate path before
				// VerifyLicense reads it.
				this.clientLicense.LicenseFilePath = path;
				ValidationStatus validStatus = this.clientLicense.VerifyLicense(false);
				if (validStatus == ValidationStatus.Valid)
				{
					if (this.project)
					{
						DLSCFile df = new DLSCFile(this.clientLicense.LicenseFilePath);
						if (!df.SuccessfulRead || (df.ServerData == ""))
							return null;

						try
						{
							// ServerData is Base64 of UTF-16 text that must begin with the
							// 8-character prefix "Project:"; the rest is Base64 of a UTF-8 RSA key
							// XML. Any decode or parse failure lands in the catch and returns
							// null.
							String key = Encoding.Unicode.GetString(Convert.FromBase64String(df.ServerData));
							if (!key.StartsWith("Project:")) return null;
							key = key.Substring(8);
							String xmlKey = Encoding.UTF8.GetString(Convert.FromBase64String(key));
							System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
							rsa.FromXmlString(xmlKey);
							return new VerifiedLicense(this, this.licVersion, this.licEdition, this.licApplication, this.SoftLicMode, TimeSpan.Zero, null, path, this.clientLicense.CustomData, rsa);
						}
						catch (Exception)
						{
							return null;
						}
					}
					else
						return new VerifiedLicense(this, this.licVersion, this.licEdition, this.licApplication, this.SoftLicMode, TimeSpan.Zero, null, path, this.clientLicense.CustomData, null);
				}
			}

			return null;
		}

		/// <summary>
		/// Mode reported for verified soft licenses; LicensePLE overrides it.
		/// </summary>
		internal virtual LicMode SoftLicMode
		{
			get
			{
				return LicMode.Full;
			}
		}

		/// <summary>
		/// Index 0 is a subfolder of the common application data folder, 1 that folder itself, 2
		/// the application's startup folder; 3 and above return null, which ends the Verify loop.
		/// </summary>
		internal override string GetDlscPath(int pathIndex)
		{
			switch (pathIndex)
			{
				case 0:
					return Path.Combine(
						Path.Combine(
							Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
							@"Zalrafen"),
						this.dlscName);
				case 1:
					return Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
						this.dlscName);
				case 2:
					return Path.Combine(
						Application.StartupPath,
						this.dlscName);
			}
			return null;
		}

		internal override bool ValidateCode(string code)
		{
			return this.clientLicense.VerifyInstallationCode(code);
		}

		internal override InstallErrorResults InstallLicense(string code, Dongle d, System.Collections.Specialized.StringDictionary customData, out string storedDlscAt)
		{
			// Installs always go to the first path, the Zalrafen folder under
			// CommonApplicationData, whichever path a licence was found at.
			this.clientLicense.LicenseFilePath = this.GetDlscPath(0);
			this.clientLicense.CustomData = customData;
			// storedDlscAt is set before the install call, so callers get the path even when
			// installation fails.
			storedDlscAt = this.clientLicense.LicenseFilePath;
			return this.clientLicense.InstallLicense(code, InstallationModes.None);
		}
	}

	/// <summary>
	/// Soft license that reports PLE mode, adds "PLE" to its product string and answers true to
	/// IsPLE.
	/// </summary>
	internal class LicensePLE : LicenseSoft
	{
		internal LicensePLE(int licVersion, LicEdition licEdition, LicApplication licApplication, string dlscname, int licNumber) :
			base(licVersion, licEdition, licApplication, dlscname, licNumber)
		{ }

		protected override string ProductStringAppend
		{
			get
			{
				return "PLE";
			}
		}

		internal override bool IsPLE
		{
			get
			{
				return true;
			}
		}

		internal override LicMode SoftLicMode
		{
			get
			{
				return LicMode.PLE;
			}
		}
	}

	/// <summary>
	/// Dongle-bound license: its file lives at the root of the dongle's drive, it supplies the
	/// dongle serial to the licensing library as an extra system identifier, and it judges
	/// identifier matches itself.
	/// </summary>
	internal class LicenseHard : LicenseBase, ISystemMatch, ISystemIdentifier
	{
		private bool project;
		/// <summary>
		/// Set by Verify and InstallLicense and kept afterwards; GetDlscPath and
		/// ISystemIdentifier.Values read it, so they describe whichever dongle was used last.
		/// </summary>
		private Dongle currentDongle;

		internal LicenseHard(int licVersion, LicEdition licEdition, LicApplication licApplication, string dlscname, int licNumber) :
			base(licVersion, licEdition, licApplication, dlscname, licNumber)
		{
			// Registers this object as the match process for its application name and as the only
			// additional identifier source.
			SystemMatch.RegisterMatchProcess(this.applicationName, this);
			this.clientLicense.AdditionalSystemIdentifiers = new ISystemIdentifier[] { this };
			this.project = (this.licApplication == LicApplication.RuntimeProject);
		}

		internal override VerifiedLicense Verify(Dongle d)
		{
			if (d == null)
				return null;

			// Stored before VerifyLicense so the path and the identifier values the library reads
			// come from this dongle.
			this.currentDongle = d;
			for (int i = 0; true; i++)
			{
				string dlscPath = this.GetDlscPath(i);
				if (dlscPath == null)
					break;

				this.clientLicense.LicenseFilePath = dlscPath;
				// Success is read from Licensed rather than from the returned status.
				this.clientLicense.VerifyLicense(false);
				if (this.clientLicense.Licensed)
				{
					if (this.project)
					{
						DLSCFile df = new DLSCFile(this.clientLicense.LicenseFilePath);
						if (!df.SuccessfulRead || (df.ServerData == ""))
							return null;

						try
						{
							String key = Encoding.Unicode.GetString(Convert.FromBase64String(df.ServerData));
							if (!key.StartsWith("Project:")) return null;
							key = key.Substring(8);
							String xmlKey = Encoding.UTF8.GetString(Convert.FromBase64String(key));
							System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
							rsa.FromXmlString(xmlKey);
							return new VerifiedLicense(this, this.licVersion, this.licEdition, this.licApplication, LicMode.Full, TimeSpan.Zero, this.currentDongle, dlscPath, this.clientLicense.CustomData, rsa);
						}
						catch (Exception)
						{
							return null;
						}
					}
					else
						return new VerifiedLicense(this, this.licVersion, this.licEdition, this.licApplication, LicMode.Full, TimeSpan.Zero, this.currentDongle, dlscPath, this.clientLicense.CustomData, null);
				}
			}

			return null;
		}

		internal override string GetDlscPath(int pathIndex)
		{
			// Only one path exists, and only while a dongle is set: if Drive is "E", the slot 1
			// entry gives E:\BCDES2.lic on Windows.
			if ((this.currentDongle == null) || pathIndex != 0)
				return null;

			return string.Format("{0}{1}{2}{3}",
				this.currentDongle.Drive, Path.VolumeSeparatorChar, Path.DirectorySeparatorChar, this.dlscName);
		}

		internal override bool ValidateCode(string code)
		{
			return this.clientLicense.VerifyInstallationCode(code);
		}

		internal override bool NeedDongle
		{
			get
			{
				return true;
			}
		}

		internal override InstallErrorResults InstallLicense(string code, Dongle d, System.Collections.Specialized.StringDictionary customData, out string storedDlscAt)
		{
			this.currentDongle = d;
			storedDlscAt = null;
			// A null code or dongle returns 99 without touching the library, with storedDlscAt
			// left null.
			if ((code == null) || (this.currentDongle == null))
				return (InstallErrorResults)99;

			this.clientLicense.LicenseFilePath = this.GetDlscPath(0);
			this.clientLicense.CustomData = customData;
			// As in LicenseSoft, the path is reported before installing, whatever the result.
			storedDlscAt = this.clientLicense.LicenseFilePath;

			InstallErrorResults r = this.clientLicense.InstallLicense(code, InstallationModes.None);

			// After a new installation, succeeded or cancelled, the volume is relabeled and the
			// file made read-only; failures there are only written to the console and do not
			// change the returned result.
			if (r == InstallErrorResults.NewInstallationCancelled || r == InstallErrorResults.NewInstallationSucceeded)
			{
				try
				{
					var drive = new DriveInfo(Path.GetPathRoot(this.clientLicense.LicenseFilePath));
					drive.VolumeLabel = "ZALRAFEN";

					File.SetAttributes(this.clientLicense.LicenseFilePath, FileAttributes.ReadOnly | FileAttributes.Archive);
				}
				catch (Exception)
				{
					Console.WriteLine("Volume rename / file attribute set failed");
				}
			}
			return r;
		}

		#region ISystemMatch Members

		bool ISystemMatch.CheckDemoMatch(SystemIdentifierInfo[] Identifiers, SystemIdentifierInfo[] ExistingEntries)
		{
			return false;
		}

		/// <summary>
		/// Walks Identifiers in order; for the first one named USB007 or DID whose name also
		/// appears in ExistingEntries, the answer is whether the two values are equal. Null arrays,
		/// or no shared name, give false.
		/// </summary>
		bool ISystemMatch.CheckInstallationMatch(SystemIdentifierInfo[] Identifiers, SystemIdentifierInfo[] ExistingEntries)
		{
			for (int i = 0; (Identifiers != null) && (i < Identifiers.Length); i++)
			{
				if (Identifiers[i].Name == "USB007")
				{
					for (int j = 0; (ExistingEntries != null) && (j < ExistingEntries.Length); j++)
					{
						if (ExistingEntries[j].Name == "USB007")
						{
							return (Identifiers[i].Value == ExistingEntries[j].Value);
						}
					}
				}
				else
				{
					if (Identifiers[i].Name == "DID")
					{
						for (int j = 0; (ExistingEntries != null) && (j < ExistingEntries.Length); j++)
						{
							if (ExistingEntries[j].Name == "DID")
							{
								return (Identifiers[i].Value == ExistingEntries[j].Value);
							}
						}
					}
				}
			}
			return false;
		}

		#endregion

		#region ISystemIdentifier Members

		/// <summary>
		/// The name returned here must be one that CheckInstallationMatch looks for, or
		/// installations never match.
		/// </summary>
		string ISystemIdentifier.Name
		{
			get 
			{ 
				return (this.licVersion == LicenseBase.V2006) ? "USB007" : "DID"; 
			}
		}

		string[] ISystemIdentifier.Values
		{
			get
			{
				// Without a dongle the serial is 0. On little-endian machines a serial of 5 yields
				// BQAAAA== (4 bytes) for V2006 and BQAAAAAAAAA= (8 bytes) otherwise.
				long serial = (this.currentDongle != null) ? this.currentDongle.Serial : 0;
				if (this.licVersion == LicenseBase.V2006)
				{
					// V2006 uses four bytes unless the serial exceeds uint.MaxValue, then eight
					// like later versions.
					if (serial > uint.MaxValue)
					{
						var tmp = Convert.ToBase64String(BitConverter.GetBytes(serial));
						return new string[] { tmp };
					}
					else
					{
						var tmp = Convert.ToBase64String(BitConverter.GetBytes((uint)serial));
						return new string[] { tmp };
					}
				}
				else
				{
					var tmp = Convert.ToBase64String(BitConverter.GetBytes(serial));
					return new string[] { tmp };
				}
			}
		}
		#endregion
    }
}
