/*
 * Wraps the Matrox genlock COM interfaces of an Engine: the internal constructor optionally pushes
 * the engine resolution, obtains the genlock control and its long-valued companion interface, and
 * caches the supported sources. Properties read and write the genlock source and the horizontal
 * and vertical delays through those interfaces, turning every COMException into an MvException.
 */
using System;
using C = System;
using static Zalrafen.Kernel.Sys.Matrox.MvInternal;

namespace Zalrafen.Kernel.Sys.Matrox
{
	public class Genlock
	{
		internal Engine engine = null;
		internal IMvGenlockControl genlockControl = null;
		internal IMvGenlockControl_Long genlockControl_Long = null;
		GenlockSource supportedGenlockSources = GenlockSource.None;


		public GenlockSource SupportedGenlockSources
		{
			get
			{
				return this.supportedGenlockSources;
			}
		}

		public GenlockSource GenlockSource
		{
			get
			{
				try
				{
					// get current genlock source
					int param1 = 0;
					int param2 = 0;
					genlockControl.ControlGenlockSource(EMvIOCommand.keIOCommandGetCurrent, ref param1, ref param2);
					// The reading comes back split across two params and the sum maps it back; the
					// internal WordClockTTL value with param2 of 1 gives that value plus one.
					return (GenlockSource)(param1 + param2);
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
			set
			{
				try
				{
					int param1 = 0;
					int param2 = 0;
					switch (value)
					{
						case GenlockSource.AnalogBlackBurst: param1 = (int)EMvGenlockSourceInternal.keGenlockAnalogBlackBurst; param2 = 0; break;
						case GenlockSource.AnalogHighBandTriLevel: param1 = (int)EMvGenlockSourceInternal.keGenlockAnalogHighBandTriLevel; param2 = 0; break;
						case GenlockSource.HDSync: param1 = (int)EMvGenlockSourceInternal.keGenlockHDSync; param2 = 0; break;
						// Only this case sets param2, which the getter adds back onto param1.
						case GenlockSource.WordClockTTLplus1: param1 = (int)EMvGenlockSourceInternal.keGenlockWordClockTTL; param2 = 1; break;
						// Any other value, None included, is rejected before the device is called.
						default:
							throw new C.ArgumentException("invalid genlock source");
					}
					genlockControl.ControlGenlockSource(EMvIOCommand.keIOCommandSetCurrent, ref param1, ref param2);
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
		}

		public int HorizontalDelay
		{
			get
			{
				try
				{
					int horDelay = 0;
					// Both delays use the same int-by-ref call on the long interface, differing
					// only in the EMvGenlockParameter selector.
					genlockControl_Long.ControlGenlock(EMvIOCommand.keIOCommandGetCurrent, EMvGenlockParameter.keGenlockHorizontalDelay, ref horDelay, 4);
					return horDelay;
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
			set
			{
				try
				{
					int horDelay = value;
					genlockControl_Long.ControlGenlock(EMvIOCommand.keIOCommandSetCurrent, EMvGenlockParameter.keGenlockHorizontalDelay, ref horDelay, 4);
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
		}

		public int VerticalDelay
		{
			get
			{
				try
				{
					int verDelay = 0;
					genlockControl_Long.ControlGenlock(EMvIOCommand.keIOCommandGetCurrent, EMvGenlockParameter.keGenlockVerticalDelay, ref verDelay, 4);
					return verDelay;
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
			set
			{
				try
				{
					int verDelay = value;
					genlockControl_Long.ControlGenlock(EMvIOCommand.keIOCommandSetCurrent, EMvGenlockParameter.keGenlockVerticalDelay, ref verDelay, 4);
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw new MvException(e);
				}
			}
		}

		internal Genlock(Engine engine)
		{
			try
			{
				this.engine = engine;

				//fix for needs to set resolution for some systems
				if (engine.resolution.eFrameRate != EMvFrameRate.keFrameRateNull)
					engine.ioIndependent.ControlGenlockResolution(EMvIOCommand.keIOCommandSetCurrent, ref engine.resolution);

				// Runs after the optional resolution set above; the cast to IMvGenlockControl_Long
				// queries the same COM object, and an InvalidCastException from it is not wrapped.
				engine.ioIndependent.GetGenlockInterface(out genlockControl);
				this.genlockControl_Long = (MvInternal.IMvGenlockControl_Long)(this.genlockControl);
				EMvGenlockSource tmpSupported;
				genlockControl.GetSupportedGenlockSources(out tmpSupported);
				// The supported sources are cached once here, so SupportedGenlockSources never
				// queries the device.
				this.supportedGenlockSources = (GenlockSource)tmpSupported;
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				throw new MvException(e);
			}
		}

	}
}
