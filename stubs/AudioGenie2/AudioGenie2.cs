// Replaces the AudioGenie2 tag library, which no registry serves: the members MetaInformationReader
// calls, handing the work on to TagLibSharp. It is compiled into the plug-in's assembly, as it
// returns the plug-in's AudioFormatID. It takes no registration key: SetPopupKey refuses every one,
// and tags are read as by an unregistered copy.
using System;
using System.IO;
using TagLib;

namespace hs_client_quad_upnp
{
    public static class AudioGenie2
    {
        private static Tag myTag;
        private static TagLib.Id3v2.Tag myId3v2;

        public static string AUDIOArtist
        {
            get { return (myTag == null) ? "" : (myTag.FirstPerformer ?? ""); }
        }

        public static string AUDIOAlbum
        {
            get { return (myTag == null) ? "" : (myTag.Album ?? ""); }
        }

        public static string AUDIOTitle
        {
            get { return (myTag == null) ? "" : (myTag.Title ?? ""); }
        }

        public static string AUDIOTrack
        {
            get { return (myTag == null || myTag.Track == 0) ? "" : myTag.Track.ToString(); }
        }

        public static void SetPopupKey(string _key)
        {
            throw new UnauthorizedAccessException("AudioGenie2: registration key not accepted");
        }

        /// <summary>
        /// Reads the file's tags for the AUDIO* and ID3V2* members. The format is told from the
        /// file's first bytes, as downloaded files have no extension; UNKNOWN when it cannot be read.
        /// </summary>
        public static AudioFormatID AUDIOAnalyzeFile(string _path)
        {
            myTag = null;
            myId3v2 = null;
            AudioFormatID format = AudioFormatID.UNKNOWN;
            string mime = null;
            try
            {
                byte[] head = new byte[12];
                using (FileStream fs = System.IO.File.OpenRead(_path))
                    fs.Read(head, 0, head.Length);
                string magic = System.Text.Encoding.ASCII.GetString(head);
                if (magic.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0 && (head[1] & 0x06) != 0))
                    { format = AudioFormatID.MPEG; mime = "taglib/mp3"; }
                else if (magic.StartsWith("fLaC"))
                    { format = AudioFormatID.FLAC; mime = "taglib/flac"; }
                else if (magic.StartsWith("OggS"))
                    { format = AudioFormatID.OGGVORBIS; mime = "taglib/ogg"; }
                else if (magic.StartsWith("RIFF") && magic.Substring(8, 4) == "WAVE")
                    { format = AudioFormatID.WAV; mime = "taglib/wav"; }
                else if (magic.Substring(4, 4) == "ftyp")
                    { format = AudioFormatID.MP4M4A; mime = "taglib/m4a"; }
                else if (head[0] == 0x30 && head[1] == 0x26 && head[2] == 0xB2 && head[3] == 0x75)
                    { format = AudioFormatID.WMA; mime = "taglib/wma"; }
                else if (magic.StartsWith("MAC "))
                    { format = AudioFormatID.MONKEY; mime = "taglib/ape"; }
                else if (magic.StartsWith("MPCK") || magic.StartsWith("MP+"))
                    { format = AudioFormatID.MPEGPLUS; mime = "taglib/mpc"; }
                else if (magic.StartsWith("TTA1"))
                    format = AudioFormatID.TTA;
                else if (head[0] == 0xFF && (head[1] & 0xF6) == 0xF0)
                    { format = AudioFormatID.AAC; mime = "taglib/aac"; }

                if (mime != null)
                {
                    using (TagLib.File file = TagLib.File.Create(new TagLib.File.LocalFileAbstraction(_path), mime, ReadStyle.Average))
                    {
                        myTag = file.Tag;
                        myId3v2 = (TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2);
                    }
                }
            }
            catch (Exception)
            {
                return AudioFormatID.UNKNOWN;
            }
            return format;
        }

        public static int ID3V2GetPictureCount()
        {
            return (myId3v2 == null) ? 0 : myId3v2.Pictures.Length;
        }

        /// <summary>
        /// The ID3v2 picture type of the 1-based picture _index; 3 is the front cover.
        /// </summary>
        public static int ID3V2GetPictureType(short _index)
        {
            return (int)myId3v2.Pictures[_index - 1].Type;
        }

        public static void ID3V2GetPictureFile(string _path, short _index)
        {
            System.IO.File.WriteAllBytes(_path, myId3v2.Pictures[_index - 1].Data.Data);
        }
    }
}
