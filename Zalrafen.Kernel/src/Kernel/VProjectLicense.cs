/*
 * Loads an RSA key and two encrypted values, a project name and a licensee, from an XML stream,
 * signs a fixed text with that key, and checks such signatures against the project key held by
 * License.LicInfo. Load reads the stream, the private constructor decrypts the values, and
 * InitProps caches the key parameters and XML forms.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;

namespace Zalrafen.Kernel
{
    public class VProjectLicense
    {
        static string DATA = "Example Media Works - all rights reserved - Presentation Event Broadcast";

        string projectName, licensee;
        RSACryptoServiceProvider rsa;

        RSAParameters privateParams, publicParams;
        string privateXML, publicXML;

        public string ProjectName { get { return projectName; } }
        public string Licensee { get { return licensee; } }
        public RSACryptoServiceProvider RSA { get { return rsa; } }
        
        public static VProjectLicense Load(Stream stream)
        {
            XmlTextReader xtr = new XmlTextReader(new StreamReader(stream));
            xtr.DtdProcessing = DtdProcessing.Prohibit;
            xtr.XmlResolver = null;
            // At most 1024 decoded bytes are taken from each base64 block; the counts ReadBase64
            // returns trim the arrays below.
            byte[] _P = new byte[1024], _L = new byte[1024];

            xtr.Read();
            xtr.Read();

            int i1 = xtr.ReadBase64(_P, 0, _P.Length);
            int i2 = xtr.ReadBase64(_L, 0, _L.Length);

            string privXML = xtr.ReadInnerXml();

            byte[] P = new byte[i1]; Array.Copy(_P, 0, P, 0, i1);
            byte[] L = new byte[i2]; Array.Copy(_L, 0, L, 0, i2);

            return new VProjectLicense(P, L, privXML);
        }

        private VProjectLicense(byte[] _P, byte[] _L, string privateXML)
        {
            rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(privateXML);
            // Both values are decrypted with PKCS#1 v1.5 padding (fOAEP false) and read as UTF-16
            // text.
            projectName = Encoding.Unicode.GetString(rsa.Decrypt(_P, false));
            licensee = Encoding.Unicode.GetString(rsa.Decrypt(_L, false));
            InitProps(true);
        }

        private void InitProps(bool withPrivate)
        {
            privateParams = withPrivate ? rsa.ExportParameters(true) : default(RSAParameters);
            publicParams = rsa.ExportParameters(false);
            privateXML = withPrivate ? rsa.ToXmlString(true) : null;
            publicXML = rsa.ToXmlString(false);
        }

        public byte[] GetSignature()
        {
            // The signed bytes are the ASCII form of DATA, the same bytes VerifySignature checks,
            // so changing DATA invalidates existing signatures.
            return rsa.SignData(Encoding.ASCII.GetBytes(DATA), "SHA1");
        }

        public static bool VerifySignature(byte[] sig)
        {
            // With no project key, a null or empty signature passes and any other fails; with a
            // key, a missing or empty signature fails and any other is verified.
            if (License.LicInfo.ProjectRSA == null && sig == null) return true;
            if (License.LicInfo.ProjectRSA == null && sig != null && sig.Length == 0) return true;
            if (License.LicInfo.ProjectRSA == null && sig != null) return false;
            if (License.LicInfo.ProjectRSA != null && (sig == null || sig.Length == 0)) return false;
            return License.LicInfo.ProjectRSA.VerifyData(Encoding.ASCII.GetBytes(DATA), "SHA1", sig);
        }
    }
}
