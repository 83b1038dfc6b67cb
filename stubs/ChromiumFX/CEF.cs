// Stand-in for the Chromium runtime host (Zalrafen.CEF) that starts ChromiumFX for the kernel and
// reports the browser's audio streams. There is no browser runtime: starting it fails, so the
// kernel's web views stay without a browser and no audio state ever changes.
using System;

namespace Zalrafen.CEF
{
    public static class CEF
    {
        public enum InitResult { Failed, Initialized, InitializedAndOwned }

        /// <summary>Raised when the browser starts or stops playing audio.</summary>
        public static event Action<bool> OnAudioOutputStateChange;

        /// <summary>Raised when the browser starts or stops capturing audio.</summary>
        public static event Action<bool> OnAudioInputStateChange;

        /// <summary>Starts the Chromium runtime in this process; there is none to start.</summary>
        public static InitResult InitForRuntime() => InitResult.Failed;

        public static void Shutdown() { }
    }
}
