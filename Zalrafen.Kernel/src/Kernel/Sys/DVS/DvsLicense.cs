/*
 * Reads and sets a video board's license through a native library. Update queries the whole
 * license (hardware type, version words, serial, licensed operating systems, disk, feature flags
 * and key words) and caches it in fields. It runs in the constructor and after each key is set, so
 * the getters read that cached copy. Only two hardware types are accepted; any other makes Update
 * throw InvalidOperationException. Each native call is passed through DvsException.ApiCall with a
 * message.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections;

using Microsoft.Win32;

namespace Zalrafen.Kernel.Sys.DVS
{
	public class DvsLicense
	{ 
        [DllImport("dvsoem.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern Int32 sv_license(IntPtr sv, Int32 keyNum, [MarshalAs (UnmanagedType.LPStr)] String code);

        [DllImport("dvsoem.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern Int32 sv_getlicence(IntPtr sv, 
            out DvsHardwareType ptype, 
            out Int32 phwver,
            out Int32 pserial, 
            out Int32 pver, 
            [Out]
            out DvsLicensedOperatingSystem opsys, 
            out Int32 pdisk, 
            out DvsLicensed pflags,
            ref Int32 dim,
            [In, Out, MarshalAs (UnmanagedType.LPArray)]
            Int32[] pkeys
        );

        /// <summary>
        /// Native handle given by the creator and used in every native call. This class neither
        /// opens nor releases it.
        /// </summary>
        private IntPtr sv;
        private DvsHardwareType type;
        private Int32 hwver, serial, ver;
        private DvsLicensedOperatingSystem opsys;
        /// <summary>
        /// Text forms of the operating systems and flags, cached by Update for ToString.
        /// </summary>
        private String opsysStr;
        private Int32 disk;
        private DvsLicensed flags;
        private String flagsStr;
        private String [] keys;

		public String Key1 { 
            get { 
                // The key getters throw IndexOutOfRangeException when fewer keys were read than
                // the index.
                return this.keys[0];  
            } 
            set { 
                // Key number 0 sets Key1. Update then rereads the license, so the getters and
                // flags reflect the new key.
                DvsException.ApiCall(DvsLicense.sv_license(this.sv, 0, value), "sv_license failed");
                this.Update();
            } 
        }

        public String Key2 { 
            get { 
                return this.keys[1];
            } 
            set { 
                DvsException.ApiCall(DvsLicense.sv_license(this.sv, 1, value), "sv_license failed");
                this.Update();
            } 
        }

        public String Key3 { 
            get { 
                return this.keys[2];
            } 
            set { 
                DvsException.ApiCall(DvsLicense.sv_license(this.sv, 2, value), "sv_license failed");
                this.Update();
            } 
        }

        public DvsHardwareType HardwareType { 
            get { 
                return this.type;
            } 
        }

        public Version HardwareVersion { 
            get { 
                // Byte 1 is the major part, byte 0 minor, byte 2 build and byte 3 revision: hwver
                // 0x04030201 gives 2.1.3.4. Masking with 0xFF keeps each part in 0 to 255, even
                // when the top bit makes the Int32 negative.
                return new Version((hwver>>8)&0xFF, (hwver>>0)&0xFF, (hwver>>16)&0xFF, (hwver>>24)&0xFF);
            } 
        }

        public Version HardwareRevision { 
            get { 
                // Uses a different byte order: ver 0x04030201 gives 3.1.2.4.
                return new Version((ver>>16)&0xFF, (ver>>0)&0xFF, (ver>>8)&0xFF, (ver>>24)&0xFF);
            } 
        }

        public Int32 Serial { 
            get { 
                return this.serial;
            } 
        }

        public Int32 Disk {  
            get { 
                return this.disk;
            } 
        }

        public bool this [DvsLicensed hw] {
            get {
                // True only when every bit of hw is set: with flags 0b0110, asking for 0b0010 is
                // true and 0b0011 is false. Passing 0 is always true.
                return (this.flags & hw) == hw;
            }
        }

        public bool this [DvsLicensedOperatingSystem opsys] {
            get {
                return (this.opsys & opsys) == opsys;
            }
        }

        public bool this [DvsLicensed hw, DvsLicensedOperatingSystem opsys] {
            get {
                // True only when both the feature bits and the operating-system bits are set.
                return this[hw] ? this[opsys] : false;
            }
        }

        internal DvsLicense(IntPtr sv) { 
            this.sv = sv;
            this.Update ();
        }
 
        void Update() {            
            // Room for 60 words, which is 20 keys of three words each.
            Int32[] pkeys = new Int32[60];
            int dim = pkeys.Length;
            DvsException.ApiCall(DvsLicense.sv_getlicence(this.sv, out this.type, out this.hwver, out this.serial, out this.ver, out this.opsys, out this.disk, out this.flags, ref dim, pkeys), "sv_getlicense failed");

            if(this.type != DvsHardwareType.Centaurus && this.type != DvsHardwareType.SDStation)
                throw new System.InvalidOperationException(String.Format("unsupported DVS hardware {0}",(int) this.type));

            ArrayList keys = new ArrayList();
            // Reads keys three words at a time and stops at the first triple whose first word is
            // 0. Each word is written as eight hex digits, in two's complement for negatives:
            // words 1, 2, -1 give "0000000100000002ffffffff".
            for(int i=0; i<pkeys.Length && pkeys[i]!=0; i += 3) {
                String key = String.Format("{0:x8}{1:x8}{2:x8}", pkeys[i], pkeys[i+1], pkeys[i+2]);
                keys.Add(key);
            }

            this.keys = (String[]) keys.ToArray(typeof(String));

            // The type converters give the enum names in invariant form, kept for ToString.
            this.opsysStr = TypeDescriptor.GetConverter(typeof(DvsLicensedOperatingSystem)).ConvertToInvariantString(this.opsys);
            this.flagsStr = TypeDescriptor.GetConverter(typeof(DvsLicensed)).ConvertToInvariantString(this.flags);            
        }
        
        /// <summary>
        /// Returns a string representation of the license information.
        /// </summary>
        public override string ToString() {
            return String.Format("{0} Serial:{1} Rev:{2} V{3} License: {4}, {5}", this.HardwareType, this.Serial, this.HardwareRevision, this.HardwareVersion, this.opsysStr, this.flagsStr);
        }
    }
}
