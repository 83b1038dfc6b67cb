/*
 * Tests hardware profiles: a profile collection saved to a memory stream and loaded back, the
 * reordering rule that keeps the default profile first, the audio input's local capture list
 * against DirectSound's capture devices, and the per-project profile choice saved in the app data
 * folder. The last test restores or removes the real settings file it writes.
 */
using System;
using System.IO;
using IxsaZa;
using Xunit;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
    /// <summary>
    /// Hardware profiles (IxsaZa): the profile file's save/load round trip and the per-project profile choice.
    /// </summary>
    public class IxsaZaTests
    {
        [Fact]
        public void ProfilesSurviveSaveAndLoad()
        {
            var profiles = new VProfileCollection();
            VProfile studio = profiles.Add("Studio A");
            studio.TRACKING.Add(new Tracking_EntryCamera(CameraTrackingProtocol.TrackMen));

            var stream = new MemoryStream();
            VProfileCollection.Save(stream, profiles);
            // Load reads from the current position, so the stream is rewound after Save left it at
            // the end.
            stream.Position = 0;
            VProfileCollection loaded = VProfileCollection.Load(stream);

            // The count of two includes the default profile a new collection holds at index 0,
            // besides Studio A.
            Assert.Equal(2, loaded.Count);
            Assert.True(loaded[0].IsDefault);
            Assert.Equal("Studio A", loaded[1].Name);
            Assert.Equal(studio.ID, loaded[1].ID);
            // The kernel reaches the entry through IProfile, as ActiveProfile hands it on.
            var entry = ((IProfile)loaded[1])[HardwareSetType.Tracking][0] as Tracking_EntryCamera;
            Assert.NotNull(entry);
            Assert.Equal("TrackMen Studio 1", entry.ToString());
        }

        [Fact]
        public void MovingAProfileToTheTopKeepsTheDefaultFirst()
        {
            var profiles = new VProfileCollection();
            VProfile a = profiles.Add("A");
            VProfile b = profiles.Add("B");
            // Moving B to index 0 still leaves the default at 0; B lands at 1 and A shifts to 2.
            profiles.Move(b, 0);
            Assert.True(profiles[0].IsDefault);
            Assert.Same(b, profiles[1]);
            Assert.Same(a, profiles[2]);
        }

        [Fact]
        public void AudioInputLocalHardwareOffersCaptureDevices()
        {
            // The "Local Hardware" menu of an audio input lists what TestHardware enumerates.
            var offered = new System.Collections.Generic.List<string>();
            string name;
            Guid driver;
            // The loop stops at the first index TestHardware rejects; the names must match
            // DirectSound's capture devices in count and order.
            for (int i = 0; AudioIn_EntryLocalHardware.TestHardware(i, out name, out driver); i++)
                offered.Add(name);
            var capture = new System.Collections.Generic.List<string>();
            foreach (var d in SlimDX.DirectSound.DirectSoundCapture.GetDevices())
                capture.Add(d.Description);
            Assert.Equal(capture, offered);
        }

        [Fact]
        public void ProjectProfileChoiceSurvivesSaveAndLoad()
        {
            // The Presenter reads the choice for its .vpr through ProfileSettings.Load at start.
            string file = Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "ProfileSettings.xml");
            Directory.CreateDirectory(IOConstants.ZALRAFEN_APP_DATA_PATH);
            // Holds the bytes of any existing settings file; null means the finally block deletes
            // the file this test writes.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                Guid id = Guid.NewGuid();
                var settings = new ProfileSettings();
                settings.SetID(@"C:\Shows\News.vpr", id);
                settings.Save();
                // The lookup path differs from the stored one only in letter case, so the ID must
                // still be found.
                Assert.Equal(id, ProfileSettings.Load().GetID(@"c:\shows\news.VPR"));
            }
            finally
            {
                if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
            }
        }
    }
}
