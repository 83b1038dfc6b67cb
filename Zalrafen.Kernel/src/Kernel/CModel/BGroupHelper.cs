/*
 * Computes a source group from a target group's bits, and returns the bits one group shares with
 * another.
 */
namespace Zalrafen.Kernel.CModel
{
    public static class BGroupHelper
    {
        public static BGroup GetSourceGroup(BGroup targetGroup)
        {
            // Shifts the masked target bits up one byte and keeps only bytes 1 and 3, so bit
            // 0x00000001 becomes 0x00000100 if MaskTarget keeps it; unchecked is needed because
            // 0xff00ff00 exceeds int.MaxValue.
            return (BGroup)(((int)(targetGroup & BGroup.MaskTarget) << 8) & unchecked((int)0xff00ff00));
        }

        public static BGroup IsDependant(BGroup targetGroup, BGroup sourceGroup)
        {
            return (GetSourceGroup(targetGroup) | targetGroup) & sourceGroup;
        }
    }
}
