/*
 * Checks whether a folder the user picked has the layout of a HEYEX 1 install or a HEYEX 2
 * ImagePool, and returns a sentence for the user describing the problem, or null when the folder
 * passes. TryVerifyHeyexLayoutAsync races DescribeHeyexLayoutProblemAsync against a timeout. The
 * describe method tests the HEYEX 1 shape first. It hands folders that look like an ImagePool to
 * the scan method, which walks down through pool and ID folders and reads one image file's header.
 * Only a passing ImagePool scan appends a sentence to the caller's StringBuilder; a passing HEYEX
 * 1 folder appends nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
	public static partial class ConfigService
	{
		// A failed check is said aloud in a dialog, not whispered in a log. A slow
		// share must not be read as an unreachable one, yet a wrong choice must never
		// strand the user, so the check gives up after HeyexLayoutCheckTimeout.
		public static async Task<string> TryVerifyHeyexLayoutAsync(StorageFolder picked, StringBuilder verified)
		{
			Task<string> check = DescribeHeyexLayoutProblemAsync(picked, verified);
			// WhenAny returns whichever task ends first. If the delay wins, the check keeps
			// running unawaited and its result is thrown away.
			if (await Task.WhenAny(check, Task.Delay(HeyexLayoutCheckTimeout)) != check)
			{
				// Never let the orphaned check's eventual failure go unseen.
				check.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
				// The cast truncates, so a timeout of 7.9 seconds would read as 7.
				return "That folder took more than " + ((int)HeyexLayoutCheckTimeout.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds to check (nothing saved). Is the HEYEX server slow or its share stalled? Try again, or Choose HEYEX folder.";
			}
			return await check;
		}

		public static async Task<string> DescribeHeyexLayoutProblemAsync(StorageFolder picked, StringBuilder verified)
		{
			try
			{
				// A missing item gives null, and so does an item of the wrong kind, through the as
				// cast. A HEYEX 1 folder passes only when data\hr.mdb and patients are both
				// present.
				StorageFolder dataFolder = await picked.TryGetItemAsync("data") as StorageFolder;
				StorageFile databaseFile = dataFolder == null ? null : await dataFolder.TryGetItemAsync("hr.mdb") as StorageFile;
				StorageFolder patientsFolder = await picked.TryGetItemAsync("patients") as StorageFolder;

				if (databaseFile != null && patientsFolder != null)
					return null;

				// This is checked before listing children, so picking the patients folder gets its
				// own hint.
				if (string.Equals(picked.Name, "patients", StringComparison.OrdinalIgnoreCase))
					return "That is the 'patients' folder. Choose the HEYEX folder one level up: the one that contains both 'data' and 'patients'.";

				// Only the names of subfolders are collected; files in the picked folder play no
				// part in the ImagePool test.
				IReadOnlyList<StorageFolder> children = await picked.GetFoldersAsync();
				var names = new List<string>(children.Count);
				foreach (StorageFolder child in children)
					names.Add(child.Name);

				if (HeyexImagePoolLayout.LooksLikeImagePool(names))
					return await DescribeImagePoolScanProblemAsync(picked, children, names, verified);

				if (HeyexImagePoolLayout.IsPoolName(picked.Name))
					return "That is one pool (" + picked.Name + ") inside HEYEX 2's ImagePool. Choose the ImagePool folder one level up: the one with MC1, MC2 … inside.";

				return "That folder is not a HEYEX folder. HEYEX 1: choose the folder that contains both 'data' (with hr.mdb) and 'patients' (usually C:\\HEYEX). HEYEX 2: choose the ImagePool folder, the one with MC1, MC2 … inside (usually the ImagePool share, or Q:\\ImagePool on the HEYEX server).";
			}
			catch (UnauthorizedAccessException)
			{
				// This handler comes before the general one, so a refused sign-in gets its own
				// message; any other failure reports only its exception type name.
				return "That folder refused this PC's sign-in while being checked (nothing saved). Sign in to the share with the HEYEX share account and choose it again.";
			}
			catch (Exception ex)
			{
				return "That folder could not be checked (" + ex.GetType().Name + "; nothing saved). Is the HEYEX server on and the share reachable? Choose it again.";
			}
		}

		// A HEYEX 2 ImagePool root. Below each pool, three levels of ID folders lead
		// to ONE exam, and the exam is the atom. Only the first few folders of each
		// level, in at most three pools, are checked; the first exam whose image file
		// reads as DICOM proves the folder.
		//
		// Headers are read through the picked FOLDER's chain, never by path: the user
		// picked this folder and this PC can reach it.
		private static async Task<string> DescribeImagePoolScanProblemAsync(StorageFolder picked, IReadOnlyList<StorageFolder> children, List<string> names, StringBuilder verified)
		{
			// ids caps both the number of pools scanned and the folders fetched at each level, so
			// at most 3 × 3 × 3 × 3 = 81 exam folders are tried.
			int ids = 3;
			List<string> pools = HeyexImagePoolLayout.PoolsNewestFirst(names);
			var checkedPools = new List<string>();
			string firstNotDicom = null;
			foreach (string poolName in pools)
			{
				// Only pools that were actually found among the children count toward the cap.
				if (checkedPools.Count >= ids)
					break;
				StorageFolder pool = null;
				foreach (StorageFolder child in children)
					if (string.Equals(child.Name, poolName, StringComparison.OrdinalIgnoreCase))
					{
						pool = child;
						break;
					}
				if (pool == null)
					continue;
				checkedPools.Add(poolName);
				// The query fetches the first three folders before the ID filter runs, so non-ID
				// folders still use up that quota.
				foreach (StorageFolder maxEye in await pool.GetFoldersAsync(Windows.Storage.Search.CommonFolderQuery.DefaultQuery, 0u, (uint)ids))
				{
					if (!HeyexImagePoolLayout.IsIdName(maxEye.Name))
						continue;
					foreach (StorageFolder studyUid in await maxEye.GetFoldersAsync(Windows.Storage.Search.CommonFolderQuery.DefaultQuery, 0u, (uint)ids))
					{
						if (!HeyexImagePoolLayout.IsIdName(studyUid.Name))
							continue;
						foreach (StorageFolder seriesUid in await studyUid.GetFoldersAsync(Windows.Storage.Search.CommonFolderQuery.DefaultQuery, 0u, (uint)ids))
						{
							if (!HeyexImagePoolLayout.IsIdName(seriesUid.Name))
								continue;
							string relative = poolName + "\\" + maxEye.Name + "\\" + studyUid.Name + "\\" + seriesUid.Name;
							IReadOnlyList<StorageFile> exam = await seriesUid.GetFilesAsync();
							var fileNames = new List<string>(exam.Count);
							foreach (StorageFile contained in exam)
								fileNames.Add(contained.Name);
							string dicomName = HeyexImagePoolLayout.PickDicomFileName(fileNames);
							// Exam folders with no candidate image name are skipped without a
							// record.
							if (dicomName == null)
								continue;

							StorageFile headerFile = null;
							// The chosen name is matched back without regard to case, to get the
							// StorageFile to open.
							foreach (StorageFile contained in exam)
								if (string.Equals(contained.Name, dicomName, StringComparison.OrdinalIgnoreCase))
								{
									headerFile = contained;
									break;
								}
							if (headerFile == null)
								continue;

							IRandomAccessStream stream = await headerFile.OpenAsync(FileAccessMode.Read);
							byte[] header;
							using (stream)
							{
								// Up to 132 bytes are read. A shorter file yields a shorter header
								// array, because its size follows read.Length.
								var buffer = new Windows.Storage.Streams.Buffer(132);
								IBuffer read = await stream.ReadAsync(buffer, buffer.Capacity, Windows.Storage.Streams.InputStreamOptions.None);
								header = new byte[read.Length];
								using (DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(read))
									reader.ReadBytes(header);
							}
							string relativeFile = relative + "\\" + dicomName;
							if (!HeyexImagePoolLayout.LooksLikeDicomFile(header))
							{
								// Only the first file that fails the DICOM test is remembered for
								// the message, and scanning goes on.
								if (firstNotDicom == null)
									firstNotDicom = relativeFile;
								continue;
							}
							// verified is optional; a null builder still lets the check pass.
							if (verified != null)
								verified.Append(HeyexImagePoolLayout.CheckedSentence(picked.Path, pools.Count, poolName));
							return null;
						}
					}
				}
			}

			// A file that was found but failed the DICOM test takes precedence over the message
			// that no scan could be read at all.
			if (firstNotDicom != null)
				return HeyexImagePoolLayout.NotDicomSentence(firstNotDicom);

			return HeyexImagePoolLayout.NoScanReadableSentence(checkedPools);
		}
	}
}
