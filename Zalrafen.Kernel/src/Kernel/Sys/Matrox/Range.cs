namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// Wraps a native range value.
	/// </summary>
	public sealed class Range
	{
		/// <summary>
		/// A copy of the native struct taken at construction, so later native changes are not seen.
		/// </summary>
		private MvInternal.SMvIORange mvRange;

		/// <summary>
		/// The unit string.
		/// </summary>
		public string Unit
		{
			get { return mvRange.Unit; }
		}

		/// <summary>
		/// The minimum value.
		/// </summary>
		public double Minimum
		{
			get { return mvRange.dMinimum; }
		}

		/// <summary>
		/// The maximum value.
		/// </summary>
		public double Maximum
		{
			get { return mvRange.dMaximum; }
		}

		/// <summary>
		/// The suggested granularity.
		/// </summary>
		public double SuggestedGranularity
		{
			get { return mvRange.dSuggestedGranularity; }
		}

		/// <summary>
		/// The hardware granularity.
		/// </summary>
		public double HardwareGranularity
		{
			get { return mvRange.dHardwareGranularity; }
		}

		/// <summary>
		/// The default factory value.
		/// </summary>
		public double DefaultFactory
		{
			get { return mvRange.dDefaultFactory; }
		}
		
        /// <summary>
        /// Internal because only the driver wrapper builds ranges from native results.
        /// </summary>
        internal Range(MvInternal.SMvIORange mvRange)
		{
			// SMvIORange is a struct, so this stores a snapshot.
			this.mvRange = mvRange;
		}

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        public override string ToString()
	    {
		    // Format index 0 is the unit, appended after each number. Minimum 0, maximum 100 and
		    // default 50 in "%" with granularity 1 give "0% - 100% (default=50%, granularity=1%)".
		    return string.Format("{1}{0} - {2}{0} (default={3}{0}, granularity={4}{0})", Unit, Minimum, Maximum, DefaultFactory, SuggestedGranularity);
	    }
	}
}
