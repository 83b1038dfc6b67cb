namespace Zalrafen.DeviceIO.DMX
{
	/// <summary>
	/// These are the supported Mixer timing modes.
	/// </summary>
	/// <remarks>
	/// The value returned by <see cref="VDMXCardBase.GetTiming()"/>
	/// indciates the current timing for the card.</remarks>
	public enum CardTiming
	{
		/// <summary>
		/// <para>This is the normal mode that is used for standard timings, such as:</para>
		/// <list type="number">
		///		<item>1024 * 768 @ 60Hz</item>
		///		<item>1264 * 768 @ 60Hz</item>
		///		<item>1280 * 1024@ 60Hz</item>
		///		<item>1600 * 1200@ 60Hz</item>
		/// </list>
		/// <para>There <b>might</b> be other resolutions/refresh combinatorions.  If the
		/// mode is outside these specified formats(as an example 1024 * 768 @ 120Hz),
		/// then the <see cref="CardTiming.Relaxed"/> might be required.</para>
		/// <para>The output card ID is modified to disable the relaxed mode circuitry.</para>
		/// </summary>
		Standard=0,
		/// <summary>
		/// <para>This is a relaxed mode that allows the DMX card to be
		/// clocked at slower rates, allowing for frequencies outside the
		/// standard set.</para>
		/// <para>The output card ID is modified to use relaxed mode.</para>
		/// </summary>
		Relaxed=1
	};
}
