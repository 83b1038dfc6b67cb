/*
 * Queries a QuickTime media handler component instance, held by the base class as component, for
 * characteristics and public information. QuickTime errors become neutral values: false for a
 * characteristic and 0 for the encoded frame rate.
 */
using System;

namespace Zalrafen.Video.QuickTime
{
    public class QTMediaHandler : QTComponentInstance
    {
        static int kCharacteristicIsAnMpegTrack = QT.EncodeFourCC("mpeg");
        static int kMHInfoEncodedFrameRate = QT.EncodeFourCC("orat");


        public bool HasCharacteristic(int characteristicFourCC)
        {
            int hasIt;
            var res = QT.MediaHasCharacteristic(component, characteristicFourCC, out hasIt);
            // Any result other than None is treated as the characteristic being absent.
            if (res != QT.OSErr.None) return false;
            return (hasIt != 0);
        }

        public bool IsMPEG
        {
            get
            {
                return HasCharacteristic(kCharacteristicIsAnMpegTrack);
            }
        }

        public double EncodedFrameRate
        {
            get
            {
                int rate = 0;

                // A 4-byte int receives a 16.16 fixed-point rate, which Fix2X converts to a
                // double; for example, 0x001E0000 gives 30.0.
                var res = QT.MediaGetPublicInfo(component, kMHInfoEncodedFrameRate, ref rate, 4);
                if (res != QT.OSErr.None) return 0;

                return QT.Fix2X(rate);
            }
        }

        public QTMediaHandler(IntPtr handler) : base(handler)
        {
        }
    }
}
