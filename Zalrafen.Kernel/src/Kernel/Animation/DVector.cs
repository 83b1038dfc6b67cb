/*
 * Holds a pair of doubles, X and Y. It writes them to the kernel serializer X first, then Y, and
 * reads them back the same way. ToString gives the two values separated by a space, formatted with
 * the current culture.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// A 2D double vector
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DVector
    {
        public double X;
        public double Y;

        public DVector (double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public void Serialize(ISerializer serializer)
        {
            serializer.Write(X);
            serializer.Write(Y);
        }

        /// <summary>
        /// Must read in the order Serialize writes, X then Y, each as a double.
        /// </summary>
        public void Deserialize(IDeserializer deserializer)
        {
            X = deserializer.ReadDouble();
            Y = deserializer.ReadDouble();
        }

        [Localizable(false)]
        public override string ToString()
        {
            return string.Format("{0} {1}", X, Y);
        }

        /// <summary>
        /// Empty DVector 
        /// </summary>
        static public readonly DVector Empty = new DVector(0.0, 0.0);
    }
}
