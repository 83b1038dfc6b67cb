/*
 * Reads the name and version details of a given type's assembly when constructed. It then uses
 * them either to open a version-check page in the default browser or to post a feedback message
 * over HTTP. Both paths send the same version values and setup ID, as URL query values or as
 * request headers.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel
{
	public class ZalrafenSetup
	{
		private Guid setupID;
		private Assembly callingAssembly;
		private string versionStr;
		private Version version;
		private string appName;
		public Guid SetupID
		{
			get
			{
				return setupID;
			}
		}
		public string VersionString
		{
			get
			{
				return versionStr;
			}
		}
		public Version Version
		{
			get
			{
				return version;
			}
		}
		public string ApplicationName
		{
			get
			{
				return appName;
			}
		}
		public ZalrafenSetup(Type callingType)
		{
			callingAssembly = callingType.Assembly;
			versionStr = Zalrafen.Kernel.CModel.AssemblyVersionCodeAttribute.GetVersionString(callingType, false);
			version = callingAssembly.GetName().Version;
			appName = callingAssembly.GetName().Name;

			// Fixes SetupID for this object's lifetime; as written it is always Guid.Empty.
			ProcessSetupID();
		}
		public void CheckVersionOnline()
		{			
			// Process.Start on a URL string hands it to the shell, which opens the default
			// browser.
			System.Diagnostics.Process.Start(MakeUrl(CHECKVERSION_URL));
		}
		/// <summary>
		/// Returns true only when the reply text contains "SUCCESS". Any exception, such as a
		/// network failure, is swallowed and gives false.
		/// </summary>
		public bool QualityFeedback(string message)
		{
			try
			{
				WebClient wc = new WebClient();
				wc.Headers["ver"] = version.ToString(4);
				wc.Headers["verstr"] = versionStr;
				wc.Headers["id"] = setupID.ToString("N");

				MemoryStream ms = new MemoryStream();
				StreamWriter sw = new StreamWriter(ms);
				

				sw.WriteLine(message);				
				// Without this flush the writer's buffered text would not reach the stream, and
				// ToArray would return an empty array.
				sw.Flush();
				ms.Flush();

				byte[] buffer = ms.ToArray();

				byte[] resultBuffer = wc.UploadData(FATALERROR_URL, "POST", buffer);
				string result = new StreamReader(new MemoryStream(resultBuffer)).ReadToEnd();

				return result.IndexOf("SUCCESS") >= 0;
			}
			catch(Exception)
			{ }

			return false;
		}
		private void ProcessSetupID()
		{
			setupID = Guid.Empty;
		}
		private string MakeUrl(string pattern)
		{
			return string.Format(pattern,
				HttpUtility.UrlEncode(version.ToString(4)),
				HttpUtility.UrlEncode(versionStr),
				HttpUtility.UrlEncode(setupID.ToString("N")),
				HttpUtility.UrlEncode(appName));
		}
		private static string CHECKVERSION_URL = "http://www.vendor-site.example/support/checkversion.aspx?ver={0}";
		private static string FATALERROR_URL = "http://www.vendor-site.example/support/qualityfeedback.aspx";
	}

	public class SystemIdentifiers
	{
		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}
		public string Value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}
		private string m_Name;
		private string m_Value;
	}
}
