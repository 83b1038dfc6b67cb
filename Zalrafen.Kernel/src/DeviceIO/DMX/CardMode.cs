namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// <para>The card can be in either slave or master mode.</para>
	/// <para>The mode affects all functions.</para>
	/// <para>The default mode is <see cref="CardMode.Slave"/>.</para>
	/// </summary>
	public enum CardMode
	{ 
		/// <summary>
		/// In the slave mode, the DMX card will never generate
		/// any timing to the mixers connected to it.
		/// </summary>
		Slave=0, 
		/// <summary>
		/// In Master mode (only available for the DMX card) the card
		/// generates all necessary timing and the card is fully
		/// synchronous in operation.  This is not normally needed but
		/// is available for 1 "round" mixer chain's.
		/// </summary>
		Master=1									
	};
}
