// Stands in for the scan for the USB licence dongles (versions 2 and 3). The dongle hardware and
// its driver can't be had, so the scan finds no dongle.
namespace Zalrafen.License.Internal
{
    /// <summary>Kind of licence dongle.</summary>
    enum DongleType
    {
        V2,
        V3
    }

    /// <summary>Lists the licence dongles plugged into this machine.</summary>
    class DongleV2V3
    {
        public Dongle[] GetDongles()
        {
            return new Dongle[0];
        }
    }
}
