using System;
using System.IO;
using FellowOakDicom;

namespace LORVIDEX.Dicom.Zenlelio;

/// <summary>
/// Writes encapsulated Pixel Data one fragment at a time, so no finished frame is
/// ever held whole: each codestream is flushed as a fragment while the next
/// frame decodes.
///
/// Wire shape per PS3.5 A.4: the Basic Offset Table item written EMPTY, one
/// fragment item per frame, item lengths padded to an even length, and the
/// element closed by a sequence delimitation item.
/// </summary>
internal sealed class CirrusEncapsulatedWriter
{
    private readonly Stream _output;
    private long _bytes;
    private int _fragments;
    private bool _ended;

    private CirrusEncapsulatedWriter(Stream output)
    {
        _output = output;
    }

    public long BytesWritten => _bytes;
    public int FragmentCount => _fragments;

    /// <summary>
    /// Writes the file meta group, the header dataset and the pixel-data element
    /// header; the caller then streams one fragment per frame and finally calls
    /// <see cref="End"/>.
    /// </summary>
    public static CirrusEncapsulatedWriter Begin(Stream output, DicomDataset dataset)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }
        if (dataset == null)
        {
            throw new ArgumentNullException(nameof(dataset));
        }
        if (dataset.Contains(DicomTag.PixelData))
        {
            throw new InvalidOperationException("Pixel Data is streamed by the writer; the header dataset must not carry it.");
        }
        if (!dataset.InternalTransferSyntax.IsEncapsulated)
        {
            throw new InvalidOperationException("The streaming writer only writes encapsulated transfer syntaxes.");
        }
        var file = new DicomFile(dataset);
        file.FileMetaInfo.ImplementationClassUID = new DicomUID(
            "1.2.826.0.1.3680043.10.1523.30", "LORVIDEX CIRRUS writer", DicomUidType.Unknown);
        file.FileMetaInfo.ImplementationVersionName = "LORVIDEX_CIRRUS_1";
        using var meta = new MemoryStream();
        file.Save(meta);
        byte[] metaBytes = meta.ToArray();
        var writer = new CirrusEncapsulatedWriter(output);
        writer.Raw(metaBytes);
        // Pixel Data tag, VR OB, reserved bytes, undefined length (explicit VR little endian).
        writer.Raw(new byte[] { 0xE0, 0x7F, 0x10, 0x00, 0x4F, 0x42, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF });
        writer.Item(0);   // empty Basic Offset Table
        return writer;
    }

    public void WriteFragment(byte[] codestream)
    {
        if (_ended)
        {
            throw new InvalidOperationException("Pixel data already closed.");
        }
        if (codestream == null || codestream.Length == 0)
        {
            throw new ArgumentException("Empty fragment.", nameof(codestream));
        }
        bool odd = (codestream.Length & 1) != 0;
        Item(codestream.Length + (odd ? 1 : 0));
        Raw(codestream);
        if (odd)
        {
            Raw(new byte[1]);
        }
        _fragments++;
    }

    public void End()
    {
        if (_ended)
        {
            return;
        }
        Raw(new byte[] { 0xFE, 0xFF, 0xDD, 0xE0, 0x00, 0x00, 0x00, 0x00 });
        _output.Flush();
        _ended = true;
    }

    private void Item(int length)
    {
        Raw(new byte[]
        {
            0xFE, 0xFF, 0x00, 0xE0,
            unchecked((byte)length), unchecked((byte)(length >> 8)),
            unchecked((byte)(length >> 16)), unchecked((byte)(length >> 24)),
        });
    }

    private void Raw(byte[] bytes)
    {
        _output.Write(bytes, 0, bytes.Length);
        _bytes += bytes.Length;
    }
}
