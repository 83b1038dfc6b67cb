/*
 * Wraps the Matrox compositor COM interfaces so that managed surfaces and effect settings can be
 * blended onto an output surface. Compositor obtains the native compositor from an Engine, uses
 * the same object as its effect-settings pool, and lists the engine's effect capabilities when it
 * is created. Each compose call checks its arguments, unwraps the SurfaceBase and EffectSettings
 * objects into parallel native arrays and makes one native call. The wrapper members rethrow
 * COMExceptions from the native layer as MvException.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using static Zalrafen.Kernel.Sys.Matrox.MvInternal;

namespace Zalrafen.Kernel.Sys.Matrox
{
	/// <summary>
	/// Used to draw an array of input surfaces and composite them onto an output surface.  Internally
	/// uses the hardware blending capabilities of the Matrox card itself.
	/// </summary>
	
	public class Compositor
	{
		private Engine					engine;
		private MvInternal.IMvCompositor	compositor;
		private EffectCapsCollection effectCaps;
		/// <summary>
		/// The compositor object cast to its settings-pool interface; a COM object without that
		/// interface makes the cast throw InvalidCastException.
		/// </summary>
		private IMvEffectSettingsPool			settingsPool;

		public Compositor(Engine engine)
		{
			try
			{
				this.engine = engine;
				this.engine.engine.GetCompositorInterface(out compositor);
				this.effectCaps = new EffectCapsCollection(engine);
				this.settingsPool = (IMvEffectSettingsPool)compositor;
				// The returned settings are discarded; a COMException from the pool here fails
				// construction as an MvException.
				this.GetCompositorSettings();
			}
			catch(COMException  e)
			{
				throw new MvException(e);
			}
		}

		public CompositorSettings GetCompositorSettings()
		{
			try
			{
				IMvEffectSettings		newSettings;
				IMvCompositorSettings	newCompSettings;

				this.settingsPool.GetEffectSettings(out newSettings);
				// If the pooled settings lack the compositor interface, the as cast gives null and
				// the CompositorSettings constructor chain throws ArgumentNullException.
				newCompSettings = newSettings as IMvCompositorSettings;
				return new CompositorSettings(newCompSettings);
			}
			catch(COMException  e)
			{
				throw new MvException(e);
			}
		}

		/// <summary>
		/// Uses the Matrox card to compose multiple inputs onto one output.
		/// </summary>
		/// <param name="output">
		/// Output surface to where all the blend is done.
		/// </param>
		/// <param name="inputs">
		/// An array of input surfaces.
		/// </param>
		/// <param name="effects">
		/// An array of effectsettings that describes each input transformations
		/// </param>
		public void UpstreamCompose(SurfaceBase output, SurfaceBase[] inputs, EffectSettings[] effects)
		{
			if (output == null) throw new ArgumentNullException ("output");
			// An empty array is rejected with ArgumentNullException just like a null one.
			if (inputs == null || inputs.Length == 0) throw new ArgumentNullException ("inputs");
			if (effects == null || effects.Length == 0) throw new ArgumentNullException ("effects");

			int cnt = inputs.Length;
			// Inputs and effects are paired by index, so both arrays must have the same length.
			if (cnt != effects.Length)
				throw new ArgumentException ("number inputs and effects mismatch");

			IMvSurface[]        mvInputs = new IMvSurface[cnt];
			IMvEffectSettings[] mvEffects = new IMvEffectSettings[cnt];

			for(int idx = 0; idx < cnt; idx++)
			{
				// A null element aborts before the native call; the partly filled native arrays
				// are dropped.
				if (inputs[idx] == null) throw new ArgumentNullException ("missing input");
				if (effects[idx] == null) throw new ArgumentNullException ("missing effect");
				mvInputs[idx] = inputs[idx].surface;
				mvEffects[idx] = effects[idx].settings;
			}

			try
			{
				// cnt tells the native call how many entries of each array to use; the last
				// argument is passed as 0.
				compositor.UpstreamCompose(
					output.surface,
					cnt,
					mvInputs,
					mvEffects,
					0
					);
			}
			catch(COMException e)
			{
				throw new MvException(e);
			}
		}

		/// <summary>
		/// Uses the Matrox card to compose multiple inputs onto one output.
		/// </summary>
		/// <param name="output">
		/// Output surface to where all the blend is done.
		/// </param>
		/// <param name="inputs">
		/// An array of input surfaces.
		/// </param>
		/// <param name="effects">
		/// An array of effectsettings that describes each input transformations
		/// </param>
		/// <param name="background">
		/// The background surface with which the other input surfaces will be composed on
		/// </param>
		public void DownstreamCompose(SurfaceBase output, SurfaceBase[] inputs, EffectSettings[] effects, SurfaceBase background)
		{
			// Argument checks match UpstreamCompose; only the background may be null.
			if (output == null) throw new ArgumentNullException ("output");
			if (inputs == null || inputs.Length == 0) throw new ArgumentNullException ("inputs");
			if (effects == null || effects.Length == 0) throw new ArgumentNullException ("effects");

			int cnt = inputs.Length;
			if (cnt != effects.Length)
				throw new ArgumentException ("number inputs and effects mismatch");

			IMvSurface[]        mvInputs = new IMvSurface[cnt];
			IMvEffectSettings[] mvEffects = new IMvEffectSettings[cnt];

			for(int idx = 0; idx < cnt; idx++)
			{
				if (inputs[idx] == null) throw new ArgumentNullException ("missing input");
				if (effects[idx] == null) throw new ArgumentNullException ("missing effect");
				mvInputs[idx] = inputs[idx].surface;
				mvEffects[idx] = effects[idx].settings;
			}

			try
			{
				// A null background is passed on as null; the green color and
				// BackgroundHandling.Color are the same on every call.
				compositor.DownstreamCompose(
					output.surface,
					cnt,
					mvInputs,
					mvEffects,
					(background != null) ? background.surface : null, 
					EMvColor.keMvColorGreen,
					BackgroundHandling.Color,
					0   // Reserved
					);
			}
			catch(COMException e)
			{
				throw new MvException(e);
			}
		}
	}

	public class EffectSettings
	{
		/// <summary>
		/// Native settings object that Compositor hands to the native layer when composing.
		/// </summary>
		internal MvInternal.IMvEffectSettings settings;
		
		public int Version
		{
			get
			{
				try
				{
					return this.settings.GetVersion();
				}
				catch(COMException e)
				{
					throw new MvException(e);
				}
			}
		}

		internal EffectSettings(MvInternal.IMvEffectSettings settings)
		{
			if (settings == null) throw new ArgumentNullException ("settings");

			this.settings = settings;
		}
  
	}

	public class CompositorSettings: EffectSettings
	{
		/// <summary>
		/// Same COM object as the base settings field, kept under its compositor interface for
		/// SetLayerOpacity.
		/// </summary>
		private MvInternal.IMvCompositorSettings compositorSettings;

		/// <summary>
		/// Write-only; the value goes to the native layer unchanged.
		/// </summary>
		public float Opacity
		{
			set
			{
				try
				{
					this.compositorSettings.SetLayerOpacity(value);
				} 
				catch (COMException e)
				{
					throw new MvException(e);
				}
			}
		}
  
		internal CompositorSettings(MvInternal.IMvCompositorSettings compositorSettings) : base(compositorSettings)
		{
			if (compositorSettings == null) throw new ArgumentNullException ("compositorSettings");

			this.compositorSettings = compositorSettings;
		}

  
	}

	public sealed class EffectCapsCollection: System.Collections.ICollection
	{
    
		private ArrayList list;
    
		internal EffectCapsCollection(Engine engine)
		{
			this.list = new ArrayList ();
        
			IMvEffectEnumerator effectEnum= engine.engine as IMvEffectEnumerator;
			// Restarts the native enumeration so each new collection lists capabilities from the
			// first effect.
			effectEnum.Reset();
			while(true)
			{
				int fetched = 0;
				SMvEffectCapabilities effect = new SMvEffectCapabilities();
				// A fresh struct is used for each fetch and its size field is filled in before the
				// call.
				effect.size = Engine.SizeOf(effect);
				// A nonzero return ends the loop, as does a fetch count other than one, so the
				// list holds every capability fetched before that.
				if (effectEnum.Next(1, ref effect, out fetched) != 0) break;
				if (fetched != 1) return;
				EffectCaps effectCaps = new EffectCaps (effect);
				this.list.Add(effectCaps);
			}
		}

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
		{
			get { return this.list.Count; }
		}

		public void CopyTo(Array array, int index)
		{
			this.list.CopyTo(array, index); 
		}

		public object SyncRoot
		{
			// SyncRoot is the collection itself and IsSynchronized is false, so code sharing it
			// across threads has to lock on it.
			get { return this; }
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return this.list.GetEnumerator();
		}
	}

	public sealed class EffectCaps
	{
		/// <summary>
		/// Copy of the native struct taken during enumeration; the properties below read its fields
		/// without querying the hardware again.
		/// </summary>
		private SMvEffectCapabilities effectCaps;

		public Guid EffectGUID
		{ 
			get { return this.effectCaps.EffectGUID; }
		}

		public string Name
		{
			get { return this.effectCaps.wszInternalName; }
		}

		public bool IsFilterSupported
		{ 
			get { return this.effectCaps.bIsFilterSupported; }
		}

		public bool IsPixelBasedFilter
		{ 
			get { return this.effectCaps.bIsPixelBasedFilter; }
		}

		public bool IsDownstreamFilterOptimized
		{ 
			get { return this.effectCaps.bIsDownstreamFilterOptimized; }
		}

		public bool IsTransitionSupported
		{ 
			get { return this.effectCaps.bIsTransitionSupported; }
		}

		public bool IsDownstreamTransitionOptimized
		{
			get { return this.effectCaps.bIsDownstreamTransitionOptimized; }
		}

		public bool HasEffectKey
		{ 
			get { return this.effectCaps.bHasEffectKey; }
		}

		public bool IsHostAccelerated
		{ 
			get { return this.effectCaps.bIsHostAccelerated; }
		}

		public bool IsGraphicEngineAccelerated
		{ 
			get { return this.effectCaps.bIsGraphicEngineAccelerated; }
		}

		public bool IsShapedInputsSupported
		{ 
			get { return this.effectCaps.bIsShapedInputsSupported; }
		}

		public bool IsUnshapedInputsSupported
		{ 
			get { return this.effectCaps.bIsUnshapedInputsSupported; }
		}

		public bool IsShapedOutputSupported
		{ 
			get { return this.effectCaps.bIsShapedOutputSupported; }
		}

		public bool IsUnshapedOutputSupported
		{ 
			get { return this.effectCaps.bIsUnshapedOutputSupported; }
		}

		public bool IsMipmapNeededOnInput
		{ 
			get { return this.effectCaps.bIsMipmapNeededOnInput; }
		}

		public bool IsGraphicOutMemoryNeededOnOutput
		{ 
			get { return this.effectCaps.bIsGraphicOutMemoryNeededOnOutput; }
		}

		internal EffectCaps(SMvEffectCapabilities effectCaps)
		{
			this.effectCaps = effectCaps;
		}

		/// <summary>
		/// Returns the internal name, so list controls show effects by name.
		/// </summary>
		public override string ToString()
		{
			return this.Name;
		}
	}
}
