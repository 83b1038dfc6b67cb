/*
 * Turns each progress report into a packed status code on the scene handle: the low byte holds the
 * progress, and bit 8 is set for validation.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Remoting2;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Reports progress as the status of a scene handle, separately for loading and validation
	/// </summary>
	internal class SceneProgress : IProgressVisualisation
	{
		SceneHandle sceneHandle = null;
        bool isValidation = false;
		
		public SceneProgress(SceneHandle sceneHandle, bool isValidation)
		{
			this.sceneHandle = sceneHandle;
            this.isValidation = isValidation;
		}

		public void Progress(ProgressItem progress, string message) 
		{			
			// Scaled to 0..255 with truncation and then clamped, so Percent 0.5 gives 127.
			int v = (int) (progress.Percent * 255);
			if (v < 0) v = 0;
			else if (v > 255) v = 255;

            SceneStatus status;

            // For validation at Percent 0.5, the status is 256 | 127 = 383.
            if (!isValidation)
                status = (SceneStatus)((uint)v);
            else
                status = (SceneStatus)((uint)((1 << 8) | v));

            sceneHandle.SceneStatus = status;
		}


		public void Done(ProgressItem progress) 
		{
		}

		#region IProgressVisualisation Members

		public bool Cancelled
		{
			// This reporter never signals cancellation.
			get { return false; }
		}

		public IProgressVisualisation CreateSubVisualisation()
		{
			return null;
		}

		#endregion
	}
}
