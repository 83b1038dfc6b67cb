using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Size in pixels of the render target created by a VResRenderTarget
	/// </summary>
	public enum VRenderTargetSize
	{
		/// <summary>
		/// Same as Screen Resolution
		/// </summary>
		[DisplayName("Same as Screen Resolution")]
		Screen = -3,
		/// <summary>
		/// Next higher than Screen Resolution
		/// </summary>
		[DisplayName("Next higher than Screen Resolution")]
		Higher = -2,
		/// <summary>
		/// Next lower than Screen Resolution
		/// </summary>
		[DisplayName("Next lower than Screen Resolution")]
		Lower = -1,
		/// <summary>
		/// 1
		/// </summary>
		[DisplayName("1")]
		P1 = 1,
		/// <summary>
		/// 2
		/// </summary>
		[DisplayName("2")]
		P2 = 2,
		/// <summary>
		/// 4
		/// </summary>
		[DisplayName("4")]
		P4 = 4,
		/// <summary>
		/// 8
		/// </summary>
		[DisplayName("8")]
		P8 = 8,
		/// <summary>
		/// 16
		/// </summary>
		[DisplayName("16")]
		P16 = 16,
		/// <summary>
		/// 32
		/// </summary>
		[DisplayName("32")]
		P32 = 32,
		/// <summary>
		/// 64
		/// </summary>
		[DisplayName("64")]
		P64 = 64,
		/// <summary>
		/// 128
		/// </summary>
		[DisplayName("128")]
		P128 = 128,
		/// <summary>
		/// 256
		/// </summary>
		[DisplayName("256")]
		P256 = 256,
		/// <summary>
		/// 512
		/// </summary>
		[DisplayName("512")]
		P512 = 512,
		/// <summary>
		/// 1024
		/// </summary>
		[DisplayName("1024")]
		P1024 = 1024,
		/// <summary>
		/// 2048
		/// </summary>
		[DisplayName("2048")]
		P2048 = 2048,
		/// <summary>
		/// 4096
		/// </summary>
		[DisplayName("4096")]
		P4096 = 4096,
		/// <summary>
		/// 8192
		/// </summary>
		[DisplayName("8192")]
		P8192 = 8192
	}
}
