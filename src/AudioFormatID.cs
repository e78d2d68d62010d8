/*
 * Numbers audio codec and container kinds as short values, with 0 meaning unknown.
 */
namespace hs_client_quad_upnp
{
    public enum AudioFormatID : short
    {
        UNKNOWN = 0,
        MPEG = 1,
        WMA = 2,
        MONKEY = 3,
        FLAC = 4,
        WAV = 5,
        OGGVORBIS = 6,
        MPEGPLUS = 7,
        AAC = 8,
        MP4M4A = 9,
        TTA = 10
    }
}
