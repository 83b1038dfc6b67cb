namespace Zalrafen.DeviceIO
{
	/// <summary>
	/// Alpha channel handling for DMX textures
	/// </summary>
	public enum DMXTextureAlpha
	{
		/// <summary>
		/// Always render as black
		/// </summary>
		Zero = 0,
		/// <summary>
		/// Alpha is always 1 
		/// </summary>
		One,
		/// <summary>
		/// Use Alpha of the incoming signal
		/// </summary>
		Alpha,
		/// <summary>
		/// Invert the alpha of the incoming signal
		/// </summary>
		InverseAlpha,
		/// <summary>
		/// No alpha channel in stream - nothing to do
		/// </summary>
		None
	}
}
