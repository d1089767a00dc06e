// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: pixel data frames (PS3.5 §8), native and encapsulated, and the image pixel module values.
using System;
using System.Collections.Generic;
using System.Linq;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging
{
    public enum PlanarConfiguration { Interleaved = 0, Planar = 1 }

    public sealed class PhotometricInterpretation
    {
        private PhotometricInterpretation(string value) { Value = value; }

        public string Value { get; }
        public override string ToString() => Value;

        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");
        public static readonly PhotometricInterpretation PaletteColor = new PhotometricInterpretation("PALETTE COLOR");
        public static readonly PhotometricInterpretation Rgb = new PhotometricInterpretation("RGB");
        public static readonly PhotometricInterpretation YbrFull = new PhotometricInterpretation("YBR_FULL");
        public static readonly PhotometricInterpretation YbrFull422 = new PhotometricInterpretation("YBR_FULL_422");

        public static PhotometricInterpretation Parse(string value)
        {
            string v = (value ?? string.Empty).Trim();
            foreach (var p in new[] { Monochrome1, Monochrome2, PaletteColor, Rgb, YbrFull, YbrFull422 })
                if (p.Value == v) return p;
            return new PhotometricInterpretation(v);
        }
    }

    // Frames appended one after another; the bytes are joined only when read.
    internal sealed class FrameBuffer : IByteBuffer
    {
        private readonly List<byte[]> parts = new List<byte[]>();
        private byte[] joined;

        internal FrameBuffer(byte[] initial, int initialFrames)
        {
            if (initial != null && initial.Length > 0) parts.Add(initial);
            Frames = initialFrames;
        }

        internal int Frames { get; private set; }

        internal void Append(byte[] frame) { parts.Add(frame); joined = null; Frames++; }

        public byte[] Data
        {
            get
            {
                if (joined == null) joined = parts.Count == 1 ? parts[0] : parts.SelectMany(p => p).ToArray();
                return joined;
            }
        }

        public long Size => parts.Sum(p => (long)p.Length);
    }

    public abstract class DicomPixelData
    {
        protected DicomPixelData(DicomDataset dataset) { Dataset = dataset; }

        public DicomDataset Dataset { get; }

        public ushort Width { get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Columns, 0); set => Dataset.AddOrUpdate(DicomTag.Columns, value); }
        public ushort Height { get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Rows, 0); set => Dataset.AddOrUpdate(DicomTag.Rows, value); }
        public ushort BitsAllocated => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.BitsAllocated, 8);
        public ushort BitsStored { get => Dataset.GetSingleValueOrDefault(DicomTag.BitsStored, BitsAllocated); set => Dataset.AddOrUpdate(DicomTag.BitsStored, value); }
        public ushort HighBit { get => Dataset.GetSingleValueOrDefault(DicomTag.HighBit, (ushort)(BitsStored - 1)); set => Dataset.AddOrUpdate(DicomTag.HighBit, value); }
        public ushort SamplesPerPixel { get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.SamplesPerPixel, 1); set => Dataset.AddOrUpdate(DicomTag.SamplesPerPixel, value); }
        public ushort PixelRepresentation => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.PixelRepresentation, 0);

        public PlanarConfiguration PlanarConfiguration
        {
            get => (PlanarConfiguration)Dataset.GetSingleValueOrDefault<ushort>(DicomTag.PlanarConfiguration, 0);
            set => Dataset.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)value);
        }

        public PhotometricInterpretation PhotometricInterpretation
        {
            get
            {
                string v = Dataset.GetSingleValueOrDefault<string>(DicomTag.PhotometricInterpretation, null);
                return v == null ? null : PhotometricInterpretation.Parse(v);
            }
            set => Dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, value.Value);
        }

        // Bytes of one uncompressed frame (PS3.5 §8.1.1).
        public int UncompressedFrameSize => (int)(((long)Width * Height * SamplesPerPixel * BitsAllocated + 7) / 8);

        public abstract int NumberOfFrames { get; }
        public abstract IByteBuffer GetFrame(int frame);
        public abstract void AddFrame(IByteBuffer data);

        // The pixel data of the data set; with newPixelData an empty Pixel Data element replaces any present.
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            if (newPixelData)
            {
                if (dataset.InternalTransferSyntax.IsEncapsulated)
                    dataset.AddOrUpdate(new DicomFragmentSequence(DicomTag.PixelData, DicomVR.OB));
                else
                {
                    DicomVR vr = dataset.GetSingleValueOrDefault<ushort>(DicomTag.BitsAllocated, 8) > 8 ? DicomVR.OW : DicomVR.OB;
                    dataset.AddOrUpdate(new DicomBinaryItem(DicomTag.PixelData, vr, new FrameBuffer(null, 0)));
                }
                dataset.AddOrUpdate(DicomTag.NumberOfFrames, 0);
            }
            DicomItem item = dataset.GetDicomItem<DicomItem>(DicomTag.PixelData) ?? throw new DicomDataException("The data set holds no Pixel Data");
            if (item is DicomFragmentSequence fragments) return new EncapsulatedPixelData(dataset, fragments);
            return new NativePixelData(dataset, (DicomBinaryElement)item);
        }

        protected void SetFrameCount(int n) => Dataset.AddOrUpdate(DicomTag.NumberOfFrames, n);
    }

    internal sealed class NativePixelData : DicomPixelData
    {
        private DicomBinaryElement element;

        internal NativePixelData(DicomDataset dataset, DicomBinaryElement element) : base(dataset) { this.element = element; }

        public override int NumberOfFrames
        {
            get
            {
                int size = UncompressedFrameSize;
                int declared = Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
                return size == 0 ? declared : Math.Min(declared, (int)(element.Data.Size / size));
            }
        }

        public override IByteBuffer GetFrame(int frame)
        {
            int size = UncompressedFrameSize;
            long offset = (long)frame * size;
            if (frame < 0 || offset + size > element.Data.Size) throw new DicomDataException($"No frame {frame} in Pixel Data");
            var b = new byte[size];
            Array.Copy(element.Data.Data, offset, b, 0, size);
            return new MemoryByteBuffer(b);
        }

        public override void AddFrame(IByteBuffer data)
        {
            if (!(element.Data is FrameBuffer fb))
            {
                fb = new FrameBuffer(element.Data.Data, element.Data.Size == 0 ? 0 : NumberOfFrames);
                element = new DicomBinaryItem(DicomTag.PixelData, element.ValueRepresentation, fb);
                Dataset.AddOrUpdate(element);
            }
            fb.Append(data.Data);
            SetFrameCount(fb.Frames);
        }
    }

    internal sealed class EncapsulatedPixelData : DicomPixelData
    {
        private readonly DicomFragmentSequence fragments;

        internal EncapsulatedPixelData(DicomDataset dataset, DicomFragmentSequence fragments) : base(dataset) { this.fragments = fragments; }

        public override int NumberOfFrames => Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);

        // A frame is one fragment, or the fragments the basic offset table assigns to it (PS3.5 §A.4).
        public override IByteBuffer GetFrame(int frame)
        {
            IList<IByteBuffer> f = fragments.Fragments;
            int frames = NumberOfFrames;
            if (frame < 0 || frame >= Math.Max(frames, 1)) throw new DicomDataException($"No frame {frame} in Pixel Data");
            if (f.Count == frames) return f[frame];
            if (frames == 1) return new MemoryByteBuffer(f.SelectMany(x => x.Data).ToArray());
            if (fragments.OffsetTable.Count == frames)
            {
                long start = fragments.OffsetTable[frame];
                long end = frame + 1 < frames ? fragments.OffsetTable[frame + 1] : long.MaxValue;
                var parts = new List<byte>();
                long at = 0;
                foreach (IByteBuffer x in f)
                {
                    if (at >= start && at < end) parts.AddRange(x.Data);
                    at += 8 + x.Size;
                }
                return new MemoryByteBuffer(parts.ToArray());
            }
            throw new DicomDataException($"Cannot tell which of {f.Count} fragments make frame {frame}");
        }

        public override void AddFrame(IByteBuffer data)
        {
            uint offset = (uint)fragments.Fragments.Sum(x => 8 + x.Size + (x.Size & 1));
            fragments.OffsetTable.Add(offset);
            fragments.Fragments.Add(data);
            SetFrameCount(fragments.Fragments.Count);
        }
    }
}
