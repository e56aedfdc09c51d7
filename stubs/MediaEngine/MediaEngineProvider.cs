// Stand-in for the media engine (a separate media analysis program that is not installed here):
// it reports itself as not installed.
namespace MediaEngine
{
    public class MediaEngineProvider
    {
        public static MediaEngineProvider Instance { get; } = new MediaEngineProvider();

        public bool MediaEngineInstalled => false;

        private MediaEngineProvider()
        {
        }
    }
}
