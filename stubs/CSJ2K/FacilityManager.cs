// Stand-in for CSJ2K's CSJ2K.j2k.util.FacilityManager and IMsgLogger: where the codec sends its messages.
// The stand-in writes no messages (its decoder is Sdcb.SimdCodecs.Jpeg2000, its encoder Magick.NET), so the logger is only kept.
namespace CSJ2K.j2k.util
{
    public interface IMsgLogger
    {
        void printmsg(int sev, string msg);

        void println(string str, int flind, int ind);

        void flush();
    }

    public static class FacilityManager
    {
        public static IMsgLogger DefaultMsgLogger { get; set; }
    }
}
