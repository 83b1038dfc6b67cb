/*
 * Enumerates a stream choice by zero-based index from 0 to 9, plus Default at -1, each with
 * display-name text.
 */
using Zalrafen.Kernel;

namespace Zalrafen.Video
{
    public enum StreamIndex
    {
        /// <summary>
        /// Default is -1, outside the index range, so it cannot collide with a real stream number.
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("Default")]
        Default = -1,
        /// <summary>
        /// Each StreamN has the value N, and its display name is that same digit.
        /// </summary>
        [Zalrafen.Kernel.CModel.DisplayName("0")]
        Stream0 = 0,
        [Zalrafen.Kernel.CModel.DisplayName("1")]
        Stream1 = 1,
        [Zalrafen.Kernel.CModel.DisplayName("2")]
        Stream2 = 2,
        [Zalrafen.Kernel.CModel.DisplayName("3")]
        Stream3 = 3,
        [Zalrafen.Kernel.CModel.DisplayName("4")]
        Stream4 = 4,
        [Zalrafen.Kernel.CModel.DisplayName("5")]
        Stream5 = 5,
        [Zalrafen.Kernel.CModel.DisplayName("6")]
        Stream6 = 6,
        [Zalrafen.Kernel.CModel.DisplayName("7")]
        Stream7 = 7,
        [Zalrafen.Kernel.CModel.DisplayName("8")]
        Stream8 = 8,
        [Zalrafen.Kernel.CModel.DisplayName("9")]
        Stream9 = 9,
    }
}
