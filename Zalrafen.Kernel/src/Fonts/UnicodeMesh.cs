/*
 * Holds small records that tie a Unicode code point to a place where its data lives, plus a range
 * type for part of a Unicode block. UnicodeMeshLocation pairs a code point with a subset and a
 * mesh index. UnicodeTexLocationF pairs a code point with a rectangle and a texture index. Both
 * records are read-only after construction. UnicodeSubBlock keeps an inclusive start and end
 * inside a parent UnicodeBlock and checks them against the parent's bounds when it is built and
 * when either end is set.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.DirectWrite;
using SlimDX.Direct2D;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using D2D1 = SlimDX.Direct2D;
using Matrix = SlimDX.Matrix;
using FontStyle = SlimDX.DirectWrite.FontStyle;


namespace Zalrafen.Fonts
{
    #region UnicodeMeshLocation struct
    public struct UnicodeMeshLocation
    {
        uint unicode;
        int subset;
        int meshIndex;

        RectangleF boundingXY;
        public UnicodeMeshLocation(uint unicode, int subset, int meshIndex)
        {
            this.unicode = unicode;
            this.subset = subset;
            this.meshIndex = meshIndex;
            this.boundingXY = RectangleF.Empty;
        }
        public uint Unicode { get { return unicode; } }
        public int Subset { get { return subset; } }
        public int MeshIndex { get { return meshIndex; } }

    }
    #endregion UnicodeMeshLocation struct

    #region UnicodeTexLocation struct
    public struct UnicodeTexLocationF
    {
        uint unicode;
        RectangleF location;
        int texIndex;
        public UnicodeTexLocationF(uint unicode, RectangleF location, int texIndex)
        {
            this.unicode = unicode;
            this.location = location;
            this.texIndex = texIndex;
        }
        public RectangleF Location { get { return location; } }
        public int TexIndex { get { return texIndex; } }
        public uint Unicode { get { return unicode; } }
    }
    #endregion UnicodeTexLocation struct

    #region UnicodeSubBlock class
    [System.ComponentModel.Localizable(false)]
    public class UnicodeSubBlock
    {
        private UnicodeBlock uBlock;
        private int subBlockStart;
        private int subBlockEnd;

        /// <summary>
        /// Creates a new UnicodeSubBlock Object, storing the Block start and Block end range.
        /// Parameters must be valid to eachother.
        /// </summary>
        public UnicodeSubBlock(UnicodeBlock uBlock, int subBlockStart, int subBlockEnd)
        {
            // The start and the end must each lie within the parent's BlockStart to BlockEnd
            // range, and failing either check throws before any field is assigned.
            if (uBlock == null)
                throw new ArgumentNullException("uBlock", "UnicodeBlock is null!");
            if (subBlockStart < uBlock.BlockStart || subBlockStart > uBlock.BlockEnd)
                throw new ArgumentException("Invalid parameters for UnicodeSubBlock!", "subBlockStart");
            if (subBlockEnd < uBlock.BlockStart || subBlockEnd > uBlock.BlockEnd)
                throw new ArgumentException("Invalid parameters for UnicodeSubBlock!", "subBlockEnd");
            this.uBlock = uBlock;
            this.subBlockStart = subBlockStart;
            this.subBlockEnd = subBlockEnd;
        }
        /// <summary>
        /// Gets the parent UnicodeBlock;
        /// </summary>
        public UnicodeBlock UnicodeBlock { get { return this.uBlock; } }
        /// <summary>
        /// Sets the parent UnicodeBlock to the specified value.
        /// </summary>
        internal void SetUnicodeBlock(UnicodeBlock parent)
        {
            // Replaces the parent without checking the current start and end against the new
            // parent's range.
            this.uBlock = parent;
        }

        /// <summary>
        /// SubBlockStart must not be smaller than the BlockStart of its parent.
        /// </summary>
        internal int SubBlockStart
        {
            get { return subBlockStart; }
            set
            {
                // This setter compares only with the parent's start, whereas the constructor
                // compares each end with both of the parent's bounds.
                if (value < uBlock.BlockStart)
                    throw (new ArgumentException("Subblock start must not be smaller than parent unicode block start!"));
                else
                    subBlockStart = value;
            }
        }
        /// <summary>
        /// SubBlockEnd must not be greater than the BlockEnd of its parent.
        /// </summary>
        internal int SubBlockEnd
        {
            get { return subBlockEnd; }
            set
            {
                // This setter compares only with the parent's end.
                if (value > uBlock.BlockEnd)
                    throw (new ArgumentException("Subblock end must not be greater than parent unicode block end!"));
                else
                    subBlockEnd = value;
            }
        }
        /// <summary>
        /// Gets the Length of the SubBlock.
        /// </summary>
        public int Length
        {
            // Both ends are inclusive, so a range from 65 to 90 gives 90 - 65 + 1 = 26.
            get { return subBlockEnd - subBlockStart + 1; }
        }
    }
    #endregion UnicodeSubBlock class
}
