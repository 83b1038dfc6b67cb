/*
 * Value type holding a text position, a run index and a run end position, with equality that
 * compares all three fields and a hash that sums their hashes.
 */
namespace Zalrafen.Fonts
{
    struct ClusterPosition
    {
        public int textPosition;
        public int runIndex;
        public int runEndPosition;

        public override bool Equals(object obj)
        {
            if (obj is ClusterPosition)
            {
                ClusterPosition pos = (ClusterPosition)obj;
                return (pos.runEndPosition == runEndPosition)
                       && (pos.runIndex == runIndex)
                       && (pos.textPosition == textPosition);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Summing means (1,2,3) and (3,2,1) share a hash; Equals still tells them apart.
            return this.textPosition.GetHashCode() + this.runIndex.GetHashCode() + this.runEndPosition.GetHashCode();
        }
    }
}
