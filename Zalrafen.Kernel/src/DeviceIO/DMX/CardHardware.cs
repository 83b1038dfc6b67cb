namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// These are the types of hardware available for the DMX production card.
	/// </summary>
	/// <remarks>
	/// These are returned from a call to the method <see cref="VDMXCardBase.GetHardware()"/>.
	/// </remarks>	
	public enum CardHardware
	{
		/// <remarks>
		/// <para>This is returned if the ID read from the card does not match any
		/// known card ID.  This reads FF from the card id poins.</para>
		/// </remarks>
		Unknown= -1	
		,
		/// <summary>
		/// There is no card connected at the moment, but the DMX card interface
		/// is present and functioning correctly.
		/// </summary>
		NoHardware		= 0,
		/// <remarks>
		/// <para>The current card is the version 4 DMX card.</para>
		/// </remarks>
		DMXCard			= 4
	};
}
