// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: byte buffers holding element values.
namespace FellowOakDicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
        long Size { get; }
    }

    public sealed class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data) { Data = data ?? new byte[0]; }

        public byte[] Data { get; }
        public long Size => Data.Length;
    }
}
