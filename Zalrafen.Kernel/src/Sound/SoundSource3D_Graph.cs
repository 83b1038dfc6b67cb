using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Video;
using Zalrafen.Kernel.IO;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrafen.Sound;
using Zalrafen.Kernel;
using SlimDX.DirectSound;

namespace Zalrafen.Sound
{
	partial class SoundSource3D : IGraphControl
	{
		IWaveForm IGraphControl.GetWaveForm()
		{
			if (this.secBuffer == null)
				return null;

			return ((IWaveformProvider)this.secBuffer).GetWaveForm();
		}

		float? IGraphControl.Duration
		{
			get
			{
				if (this.secBuffer == null)
					return null;
				
				return this.secBuffer.Duration;
			}
		}
		string IGraphControl.DisplayName
		{
			get
			{
				if (_File.Value == null)
					return null;
				
				return _File.Value.ToString();
			}
		}

		public GraphType GraphType
		{
			get { return GraphType.Audio; }
		}

		/// <summary>
		/// Scrub only moves the buffer position; withAudio is not used.
		/// </summary>
		public void Scrub(float offset, bool withAudio)
		{
			if (secBuffer != null)
				secBuffer.Scratch(offset, .1f);
		}

		[VBindable(Substitutable = true)]
		[VCategory("Audio Control")]
		[Sort(1, 0)]
		public IGraphController Control
		{
			get
			{
				return _Control.Value;
			}
			set
			{
				if (value != this._Control.Value)
					this._Control.SetValue(value);
			}
		}

		void IGraphControl.Animate(float offset)
		{
			if (secBuffer != null)
				secBuffer.PlayMulti(0, loop ? PlayFlags.Looping : PlayFlags.None, offset);
		}

		void IGraphControl.Pause()
		{
			if (secBuffer != null)
				secBuffer.StopAll();
		}

		IGraphController controller;

		/// <summary>
		/// Called on Control changes and on interface connect or disconnect; reference comparison
		/// keeps repeated calls from re-registering.
		/// </summary>
		public void ValidateControllerProperty()
		{
			IGraphController newController = _Control.Value;

			// Somebody wants us to validate the controller property, new or old, doesn't matter,
			// we have to see if the value has changed and then act accordingly.  Not that it matters,
			// but we can do a little apples-to-apples comparison before firing any events
			if (!object.ReferenceEquals(controller, newController))
			{
				// Whoa, it has indeed changed, lets inform the old one (if any)
				// that we're no longer interested
				if (controller != null)
				{
					// Detach and silence before switching so the old controller can no longer
					// drive this sound.
					controller.ControlledGraph = null;
					Stop(this, System.EventArgs.Empty);
				}
				controller = newController;
				// ...and of course the new one.
				if (controller != null)
				{
					controller.ControlledGraph = this;
				}
			}
		}
	}
}
