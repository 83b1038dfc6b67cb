/*
 * Relays progress messages and completions from ProgressItem roots to handlers of one shared
 * Progress event; the three-argument ProgressItem constructor uses this instance.
 */
using System;

namespace Zalrafen.Kernel
{
    public sealed class GlobalProgress : IProgressVisualisation
    {
        public static GlobalProgress SINGLETON = new GlobalProgress();
        public event GlobalProgressEventHandler Progress;

        #region IProgressVisualisation Members

        void IProgressVisualisation.Progress(ProgressItem progress, string message)
        {
            if (Progress != null)
                Progress.Invoke(progress, message);
        }

        /// <summary>
        /// Completion carries a null message, whereas ProgressItem replaces null progress messages
        /// with empty strings.
        /// </summary>
        void IProgressVisualisation.Done(ProgressItem progress)
        {
            if (Progress != null)
                Progress.Invoke(progress, null);
        }

        bool IProgressVisualisation.Cancelled { get { return false; } }

        #endregion

        IProgressVisualisation IProgressVisualisation.CreateSubVisualisation()
        {
            return null;
        }
    }
}
