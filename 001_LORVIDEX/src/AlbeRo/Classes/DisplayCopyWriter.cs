using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
	/// <summary>
	/// Encodes interpreted-pixel display copies as JPEG or PNG.
	/// </summary>
	internal static class DisplayCopyWriter
	{
		//Images known to come from losslessly derived slides.
		private static readonly ConcurrentDictionary<Guid, byte> sLosslessImages =
			new ConcurrentDictionary<Guid, byte>();

		internal static long JpegNoFullColorCount => System.Threading.Interlocked.Read(ref sJpegNoFullColor);

		internal static void RememberLossless(Guid imgId)
		{
			if(imgId != Guid.Empty)
			{
				sLosslessImages[imgId] = 0;
			}
		}

		internal static bool IsRememberedLossless(Guid imgId)
		{
			return imgId != Guid.Empty && sLosslessImages.ContainsKey(imgId);
		}
		//Lifetime counters for the diagnostics panel - how many pixel copies were written as
		//JPEG versus PNG, and how many JPEG attempts fell back to PNG.
		private static long sJpegWritten;
		private static long sPngWritten;
		private static long sJpegFailed;
		private static long sJpegNoFullColor; //display copies written without 4:4:4 chroma

		internal static long JpegWrittenCount => System.Threading.Interlocked.Read(ref sJpegWritten);
		internal static long PngWrittenCount => System.Threading.Interlocked.Read(ref sPngWritten);
		internal static long JpegFailedCount => System.Threading.Interlocked.Read(ref sJpegFailed);

		internal static void CountPng()
		{
			System.Threading.Interlocked.Increment(ref sPngWritten);
		}

		internal static void CountJpegFailed(Exception ex, string nameForLog)
		{
			System.Threading.Interlocked.Increment(ref sJpegFailed);
			Utils.WriteErrorLogAsync(
				Utils.ErrorCategory.Render.ToString(),
				ex?.Message,
				"DisplayCopyWriter: JPEG display copy failed, writing PNG for " + (nameForLog ?? "(unnamed)"));
		}

		/// <summary>
		/// Writes BGRA8 pixels to the destination file as a true-colour JPEG (quality 85, with a
		/// lossless PNG fallback), or directly as a PNG for losslessly derived data.
		/// </summary>
		internal static async Task<bool> WriteBgraAsync(StorageFile destFile, byte[] bgra, uint width, uint height, double dpiX, double dpiY, bool lossless, string nameForLog)
		{
			//A losslessly-encoded series is written straight as a lossless PNG below, with
			//no JPEG intermediate and no re-quantisation.
			if(!lossless)
			{
				try
				{
					//Try a true 4:4:4 (unsubsampled) JPEG first - it keeps chroma detail that the
					//default 4:2:0 encode smears. If the requested setting is rejected, fall back
					//to the default JPEG; if that fails too, the PNG catch below takes over.
					try
					{
						await WriteJpegAsync(destFile, bgra, width, height, dpiX, dpiY, fullColor: true);
					}
					catch(Exception)
					{
						await WriteJpegAsync(destFile, bgra, width, height, dpiX, dpiY, fullColor: false);
						System.Threading.Interlocked.Increment(ref sJpegNoFullColor);
					}
					System.Threading.Interlocked.Increment(ref sJpegWritten);
					return true;
				}
				catch(Exception encodeEx)
				{
					System.Threading.Interlocked.Increment(ref sJpegFailed);
					Utils.WriteErrorLogAsync(
						Utils.ErrorCategory.Render.ToString(),
						encodeEx.Message,
						"DisplayCopyWriter: JPEG display copy failed, writing PNG for " + (nameForLog ?? "(unnamed)"));
				}
			}

			IRandomAccessStream fileStream = await destFile.OpenAsync(FileAccessMode.ReadWrite);
			try
			{
				fileStream.Size = 0;
				BitmapEncoder pngEncoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, fileStream);
				pngEncoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
					width, height, Dpi(dpiX), Dpi(dpiY), bgra);
				await pngEncoder.FlushAsync();
				await fileStream.FlushAsync();
			}
			finally
			{
				fileStream.Dispose();
			}
			System.Threading.Interlocked.Increment(ref sPngWritten);
			return false;
		}

		private static double Dpi(double dpi)
		{
			return (dpi > 0 && !double.IsNaN(dpi) && !double.IsInfinity(dpi)) ? dpi : 96.0;
		}

		private static async Task WriteJpegAsync(StorageFile destFile, byte[] bgra, uint width, uint height, double dpiX, double dpiY, bool fullColor)
		{
			IRandomAccessStream fileStream = await destFile.OpenAsync(FileAccessMode.ReadWrite);
			try
			{
				fileStream.Size = 0;
				BitmapPropertySet propSet = new BitmapPropertySet
				{
					{ "ImageQuality", new BitmapTypedValue(0.85f, Windows.Foundation.PropertyType.Single) }
				};
				//YCrCbSubsampling == 3 requests full 4:4:4 chroma (no chroma down-sample); the
				//caller falls back to the default encode if it is rejected.
				if(fullColor)
				{
					propSet.Add("JpegYCrCbSubsampling", new BitmapTypedValue((byte)3, Windows.Foundation.PropertyType.UInt8));
				}
				BitmapEncoder jpegEncoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, fileStream, propSet);
				jpegEncoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
					width, height, Dpi(dpiX), Dpi(dpiY), bgra);
				await jpegEncoder.FlushAsync();
				await fileStream.FlushAsync();
			}
			finally
			{
				fileStream.Dispose();
			}
		}
	}
}
