namespace LORVIDEX.Core.Oculus
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>Whether a C3P file is safe to read now.</summary>
	public enum KeratographSettleVerdict
	{
		/// <summary>Read it.</summary>
		Ready,

		/// <summary>Not yet.</summary>
		Wait,

		/// <summary>Waited too long - import it as it stands.</summary>
		GaveUp,
	}

	/// <summary>What was found inside a C3P container - pure byte reading, testable without a device.</summary>
	public sealed class KeratographExamFileResult
	{
		public KeratographExamFileKind Kind { get; }

		/// <summary>The part count the header states; 0 when the header could not be read.</summary>
		public int PartCount { get; }

		/// <summary>Every decodable photograph found, in file order.</summary>
		public IReadOnlyList<KeratographPicture> Pictures { get; }

		/// <summary>
		///   The pictures to send: a picture is dropped when another one of exactly twice its width and height is there.
		/// </summary>
		public IReadOnlyList<KeratographPicture> ToSend { get; }

		/// <summary>A short description of what was found, for reports and the import log.</summary>
		public string Detail { get; }

		internal KeratographExamFileResult(
		   KeratographExamFileKind kind, int partCount, IReadOnlyList<KeratographPicture> pictures, string detail)
		{
			Kind = kind;
			PartCount = partCount;
			Pictures = pictures ?? new KeratographPicture[0];
			Detail = detail ?? string.Empty;
			ToSend = KeratographExamFile.PicturesToSend(Pictures);
		}
	}

	public enum KeratographExamFileKind
	{
		/// <summary>Every part parsed and the exam carries photographs.</summary>
		PicturesPresent,

		/// <summary>No part carried a picture, or the file is a bare CPR exam.</summary>
		NoPicture,

		/// <summary>A part carried a picture that is not a whole PNG.</summary>
		Damaged,

		/// <summary>The bytes ran out before the header said they would.</summary>
		Incomplete,

		/// <summary>Not a C3P file at all - an unknown leading signature, or a part count out of range.</summary>
		NotRecognized,
	}

	/// <summary>One photograph found in a part, as the PNG stream the Keratograph wrote.</summary>
	public sealed class KeratographPicture
	{
		/// <summary>The 1-based part this photograph belongs to.</summary>
		public int Part { get; }

		/// <summary>The first two bytes of the part, little-endian.</summary>
		public int Tag { get; }

		public int Width { get; }
		public int Height { get; }
		public int ColorType { get; }
		public byte[] Bytes { get; }

		internal KeratographPicture(int part, int tag, int width, int height, int colorType, byte[] bytes)
		{
			Part = part;
			Tag = tag;
			Width = width;
			Height = height;
			ColorType = colorType;
			Bytes = bytes;
		}
	}

	/// <summary>Reads the C3P container an exam lives in, and says what is in it.</summary>
	public static class KeratographExamFile
	{
		/// <summary>The largest part count taken as genuine.</summary>
		public const int MaxParts = 64;

		/// <summary>How far into a part the reader looks for a PNG signature.</summary>
		public const int SignatureSearchBytes = 256;

		/// <summary>Reads the file part by part, following every part's own length instead of assuming offsets.</summary>
		public static KeratographExamFileResult Read(byte[] bytes)
		{
			if (bytes == null || bytes.Length < 4)
				return new KeratographExamFileResult(KeratographExamFileKind.Incomplete, 0, null, "shorter than a header");
			if (Starts(bytes, 0, 'C', 'P', 'R', '\0'))
				return new KeratographExamFileResult(KeratographExamFileKind.NoPicture, 0, null, "bare CPR exam (no pictures inside)");
			if (!Starts(bytes, 0, 'C', '3', 'P', '\0'))
				return new KeratographExamFileResult(KeratographExamFileKind.NotRecognized, 0, null, "not an Oculus exam file");
			if (bytes.Length < 8)
				return new KeratographExamFileResult(KeratographExamFileKind.Incomplete, 0, null, "header cut short");
			var parts = ReadUInt32(bytes, 4);
			if (parts == 0 || parts > MaxParts)
				return new KeratographExamFileResult(KeratographExamFileKind.NotRecognized, 0, null, "part count " + parts);
			var count = (int)parts;
			var pictures = new List<KeratographPicture>();
			long at = 8;
			for (var part = 1; part <= count; part++)
			{
				if (at + 4 > bytes.Length)
					return new KeratographExamFileResult(KeratographExamFileKind.Incomplete, count, pictures,
					   "ends before part " + part + " of " + count);
				// The stored value is the block's length minus one.
				var stored = ReadUInt32(bytes, (int)at);
				var blockLength = stored + 1L;
				var blockStart = at + 4;
				var blockEnd = blockStart + blockLength;
				if (blockEnd > bytes.Length)
					return new KeratographExamFileResult(KeratographExamFileKind.Incomplete, count, pictures,
					   "part " + part + " of " + count + " cut short");
				if (!Starts(bytes, (int)blockStart, 'C', 'P', 'R', '\0'))
				{
					var picture = FindPicture(bytes, part, (int)blockStart, (int)blockEnd, out var damage);
					if (damage != null)
						return new KeratographExamFileResult(KeratographExamFileKind.Damaged, count, pictures,
						   "part " + part + ": " + damage);
					if (picture != null)
						pictures.Add(picture);
				}
				at = blockEnd;
			}
			var kind = pictures.Count > 0 ? KeratographExamFileKind.PicturesPresent : KeratographExamFileKind.NoPicture;
			return new KeratographExamFileResult(kind, count, pictures,
			   pictures.Count == 0 ? "no picture in " + count + " parts" : pictures.Count + " pictures in " + count + " parts");
		}

		/// <summary>The pictures worth sending out of a set.</summary>
		public static IReadOnlyList<KeratographPicture> PicturesToSend(IReadOnlyList<KeratographPicture> pictures)
		{
			if (pictures == null || pictures.Count == 0)
				return new KeratographPicture[0];
			// A picture with a sibling of exactly double width and height is dropped in favour of the larger one.
			return pictures.Where(small => !pictures.Any(big =>
					 !ReferenceEquals(big, small) && big.Width == small.Width * 2 && big.Height == small.Height * 2))
			   .ToList();
		}

		/// <summary>Whether a file's bytes are a whole PNG - no trailing junk, nothing cut short.</summary>
		public static bool IsWholePng(byte[] bytes)
		{
			if (bytes == null || bytes.Length < PngSignature.Length || !Matches(bytes, 0))
				return false;
			int end, width, height, colorType;
			return WalkPng(bytes, 0, bytes.Length, out end, out width, out height, out colorType) == null && end == bytes.Length;
		}

		static KeratographPicture FindPicture(byte[] bytes, int part, int start, int end, out string damage)
		{
			damage = null;
			var searchTo = Math.Min(end - PngSignature.Length, start + SignatureSearchBytes);
			for (var i = start; i <= searchTo; i++)
			{
				if (!Matches(bytes, i))
					continue;
				int pictureEnd, width, height, colorType;
				damage = WalkPng(bytes, i, end, out pictureEnd, out width, out height, out colorType);
				if (damage != null)
					return null;
				var tag = end - start >= 2 ? bytes[start] | (bytes[start + 1] << 8) : 0;
				var copy = new byte[pictureEnd - i];
				Buffer.BlockCopy(bytes, i, copy, 0, copy.Length);
				return new KeratographPicture(part, tag, width, height, colorType, copy);
			}
			return null;
		}

		/// <returns>Why the stream at this signature is not a whole PNG, or null - in which case the picture ends at `end`.</returns>
		static string WalkPng(byte[] bytes, int at, int limit, out int end, out int width, out int height, out int colorType)
		{
			end = at;
			width = 0;
			height = 0;
			colorType = -1;
			long o = at + PngSignature.Length;
			var first = true;
			bool done;
			do
			{
				if (o + 12 > limit)
					return "picture does not reach its end";
				var length = ReadUInt32BigEndian(bytes, (int)o);
				if (length > int.MaxValue || o + 12 + length > limit)
					return "picture chunk runs past its part";
				var isHeader = Starts(bytes, (int)o + 4, 'I', 'H', 'D', 'R');
				if (first)
				{
					if (!isHeader || length != 13)
						return "picture has no header";
					width = (int)ReadUInt32BigEndian(bytes, (int)o + 8);
					height = (int)ReadUInt32BigEndian(bytes, (int)o + 12);
					colorType = bytes[(int)o + 17];
					if (width <= 0 || height <= 0)
						return "picture has no size";
					first = false;
				}
				done = Starts(bytes, (int)o + 4, 'I', 'E', 'N', 'D');
				o += 12 + length;
			} while (!done);
			end = (int)o;
			return null;
		}

		static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

		static bool Matches(byte[] bytes, int at)
		{
			if (at < 0 || at + PngSignature.Length > bytes.Length)
				return false;
			for (var i = 0; i < PngSignature.Length; i++)
				if (bytes[at + i] != PngSignature[i])
					return false;
			return true;
		}

		static bool Starts(byte[] bytes, int at, char a, char b, char c, char d)
		{
			return at >= 0 && at + 4 <= bytes.Length
			   && bytes[at] == a && bytes[at + 1] == b && bytes[at + 2] == c && bytes[at + 3] == d;
		}

		/// <summary>The container's own fields are little-endian.</summary>
		static uint ReadUInt32(byte[] bytes, int at)
		{
			return (uint)(bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24));
		}

		/// <summary>PNG chunk lengths are big-endian; chunk CRCs are not checked.</summary>
		static uint ReadUInt32BigEndian(byte[] bytes, int at)
		{
			return (uint)((bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3]);
		}
	}
}
