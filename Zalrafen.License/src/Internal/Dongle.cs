/*
 * Represents one detected hardware key by serial number, drive letter and type, and gives it value
 * equality and a readable form. Discovery is delegated to a shared DongleV2V3 instance, which is
 * created on the first call and reused after that.
 */
namespace Zalrafen.License.Internal
{
    class Dongle
    {
        private long serial;
        public long Serial
        {
            get { return serial; }
        }
        public char Drive
        {
            get { return drive; }
        }

        private DongleType dongleType;
        public DongleType DongleType
        {
            get { return dongleType; }
        }

        /// <summary>
        /// Holds '?' until the constructor assigns the drive letter it was given.
        /// </summary>
        private char drive = '?';

        public Dongle(long serial, char drive, DongleType dongleType)
        {
            this.serial = serial;
            this.drive = drive;
            this.dongleType = dongleType;
        }

        public override int GetHashCode()
        {
            // Keeps the low 31 bits so the hash is never negative; for example, serial 0x100000005
            // hashes to 5. Instances that are equal always share a serial, so this agrees with
            // Equals.
            return (int)((serial) & 0x7FFFFFFF);
        }

        public override bool Equals(object obj)
        {
            Dongle dobj = obj as Dongle;
            return dobj != null 
                && dobj.serial == this.serial
                && dobj.drive == this.drive
                && dobj.dongleType == this.dongleType;
        }

        public override string ToString()
        {
            return string.Format("{0}/{1} {2}:", FormatSerial(serial), dongleType, drive);
        }

        static DongleV2V3 masterDongleProvider;
        
        public static Dongle[] GetDongles()
        {
            if (masterDongleProvider == null)
                masterDongleProvider = new DongleV2V3();
            return masterDongleProvider.GetDongles();
        }

        public static string FormatSerial(long serial)
        {
            // Zero-pads to 18 digits, then inserts colons from right to left so earlier offsets
            // stay valid: 1234 becomes 000:000:000:000:001:234.
            string serstr = serial.ToString("d18");
            for (int i = 5; i > 0 ; i--)
                serstr = serstr.Insert(i * 3, ":");
            
            return serstr;
        }
    }
}
