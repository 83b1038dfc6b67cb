/*
 * Wraps an audio player as a managed resource that reports its category, validity and CPU memory
 * from the held player. The constructor and disposal both go through SetPlayer, so a previously
 * held player is deleted through the machine manager whenever it is replaced or cleared.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Video
{
    internal class VResAudioPlayer : VResource
    {
        private IAudioPlayer audioPlayer;
        private string name;
        public IAudioPlayer Player => audioPlayer;
        public override object Value => audioPlayer;
        public override bool IsValid => IsAlive;
        public override bool IsAlive => audioPlayer != null;
        public override ResourceInfo ResourceInformation => new ResourceInfo(ResourceCategories.VideoAudio, name);

        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                if (audioPlayer != null)
                {
                    // Refreshes the player's state before its CPU memory is read; the second
                    // memory figure is reported as zero.
                    audioPlayer.UpdateState();
                    MemoryUsage cpuMem = new MemoryUsage(audioPlayer.CPUMemory, true);
                    return new ResourceMemoryLoad(cpuMem, (MemoryUsage)0u);
                }
                return ResourceMemoryLoad.None;
            }
        }

        public VResAudioPlayer(VResourceManager manager, IAudioPlayer audioPlayer, string name)
            : base(manager, null)
        {
            SetPlayer(audioPlayer, name);
        }

        public void SetPlayer(IAudioPlayer audioPlayer, string name)
        {
            // Passing the player already held only updates the name, so that player is not
            // deleted.
            if (this.audioPlayer != audioPlayer)
            {
                if (this.audioPlayer != null)
                    MachineManager.LocalInternal.DeleteAudioPlayer(this.audioPlayer);

                this.audioPlayer = audioPlayer;
            }
            this.name = name;
        }

        protected override void DisposeResourceInternal()
        {
            // Clearing deletes the held player and makes IsAlive and IsValid false.
            SetPlayer(null, null);
        }
    }
}
