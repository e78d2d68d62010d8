/*
 * Builds a temporary music folder of three tagged tracks and a DeviceHost serving it, once for all
 * test classes in the "device" collection, then sets the process's SSDP endpoint variable to that
 * host. The Server and Renderer properties search on first use and keep what they find, so only
 * the first test that reads each one waits for a blocking search. Dispose stops the host and
 * deletes the folder. Tests run one at a time because they share this device, that environment
 * variable, and static switches of the player code such as ContentDirectoryService.myUsePseudo and
 * CAudioPlayer.audioPlayerInstance.
 */
using System;
using System.IO;
using UPnPDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace hs_client_quad_upnp.Tests
{
    /// <summary>
    /// The stand-in device, started once for all tests on a temporary folder of tagged mp3 files
    /// (silent MPEG frames of one minute, tags and a front cover written by TagLibSharp).
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        public static readonly byte[] Cover = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };

        public string Folder;
        public DeviceHost Host;

        public DeviceFixture()
        {
            // A new folder for each run, named with the GUID's 32 hex digits and no hyphens, so
            // files from an earlier run don't mix in.
            Folder = Path.Combine(Path.GetTempPath(), "upnp_tests_" + Guid.NewGuid().ToString("N"));
            // PlayerTests opens folders by row number, so it depends on this layout: Alpha Band
            // with Morning Song and Evening Song in First Album, and Beta Trio with Night Train in
            // Second Album.
            WriteTrack("Alpha Band/First Album/01.mp3", "Morning Song", "Alpha Band", "First Album", 1);
            WriteTrack("Alpha Band/First Album/02.mp3", "Evening Song", "Alpha Band", "First Album", 2);
            WriteTrack("Beta Trio/Second Album/01.mp3", "Night Train", "Beta Trio", "Second Album", 1);
            Host = new DeviceHost(Folder, 0);
            Host.Start();
            // This is a process-wide setting, made only after the host has started; a test in
            // RuleTests points it at a second host and restores it in finally.
            Environment.SetEnvironmentVariable("UPNP_SSDP_ENDPOINT", "127.0.0.1:" + Host.SsdpPort);
        }

        /// <summary>
        /// MPEG-1 layer III frames of 144 bytes (32 kbit/s, 32 kHz, mono), 36 ms each.
        /// </summary>
        private void WriteTrack(string _path, string _title, string _artist, string _album, uint _track)
        {
            string path = Path.Combine(Folder, _path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // There are 1667 frames, and each holds only a four-byte header followed by zeros:
            // 1667 × 36 ms ≈ 60 s.
            byte[] frames = new byte[144 * 1667];
            for (int i = 0; i < frames.Length; i += 144)
            {
                frames[i] = 0xFF; frames[i + 1] = 0xFB; frames[i + 2] = 0x18; frames[i + 3] = 0xC0;
            }
            File.WriteAllBytes(path, frames);
            // TagLibSharp writes the tags and the cover into the file it was given, and Save runs
            // before the using block closes the file.
            using (TagLib.File file = TagLib.File.Create(path))
            {
                file.Tag.Title = _title;
                file.Tag.Performers = new[] { _artist };
                file.Tag.Album = _album;
                file.Tag.Track = _track;
                TagLib.Picture cover = new TagLib.Picture(new TagLib.ByteVector(Cover));
                cover.Type = TagLib.PictureType.FrontCover;
                cover.MimeType = "image/png";
                file.Tag.Pictures = new TagLib.IPicture[] { cover };
                file.Save();
            }
        }

        /// <summary>
        /// The stand-in's server and renderer, found once by the blocking searches.
        /// </summary>
        public UPnPMediaServer Server
        {
            get
            {
                // The result is kept after the first lookup. A null result isn't kept, so the next
                // read searches again.
                if (myServer == null)
                {
                    UPnPControlPoint cp = new UPnPControlPoint();
                    cp.FindServer();
                    myServer = cp.GetServerByUDN(Host.ServerUDN);
                }
                return myServer;
            }
        }

        public UPnPMediaRenderer Renderer
        {
            get
            {
                if (myRenderer == null)
                {
                    UPnPControlPoint cp = new UPnPControlPoint();
                    cp.FindRenderer();
                    // List.Find gives null if the fixture's renderer didn't answer, and then the
                    // next read runs the search again.
                    myRenderer = cp.myRendererList.Find(r => r.UDN == Host.RendererUDN);
                }
                return myRenderer;
            }
        }

        private UPnPMediaServer myServer;
        private UPnPMediaRenderer myRenderer;

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Binds every class marked [Collection("device")] to one DeviceFixture, which xUnit creates
    /// before the first of those classes and disposes after the last.
    /// </summary>
    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
