namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Component order for DMX textures
	/// </summary>
	public enum DMXTextureColors
	{
		/// <summary>
		/// Red Greeen Blue Alpha
		/// </summary>
		RGBA = 0,
		/// <summary>
		/// Alpha Red Greeen Blue
		/// </summary>
		ARGB,
		/// <summary>
		/// Blue Greeen Red Alpha
		/// </summary>
		BGRA,
		/// <summary>
		/// Alpha Blue Greeen Red
		/// </summary>
		ABGR
	}
}
