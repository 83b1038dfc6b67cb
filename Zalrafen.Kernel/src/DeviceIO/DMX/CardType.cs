namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// These are the types of cards that can be installed into the display adapter.
	/// </summary>
	public enum CardType
	{
		/// <summary>
		/// No DMX card is installed in the system.
		/// </summary>
		NotPresent=-1,
		/// <summary>
		/// <para>The DMX card is a non professional model.</para>
		/// <para>Normal card's do not support SDI inputs so the functions
		/// <see cref="VDMXCardBase.EnableSDIInput"/> and 
		/// <see cref="VDMXCardBase.DisableSDIInput"/> will have no affect.</para>
		/// </summary>
		Normal=0,
		/// <summary>
		/// <para>The DMX card is a Professional model, if SDI is supported or not
		/// is handled by the function <see cref="VDMXCardBase.EnableSDIInput"/> which
		/// will return <c>false</c> in the event it is not present.</para>
		/// <para>See also the functions <see cref="VDMXCardBase.EnableSDIInput"/> and 
		/// <see cref="VDMXCardBase.DisableSDIInput"/>.  if this is not a Professional 
		/// card, then calls to either these functions will have no affect.</para>
		/// </summary>
		Professional=1
	};
}
