using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Capture intake: a photo from the PC's camera, a picked file, or a file of the working folder becomes an image.
    /// Its HD copy goes to the image inbox (HD_{id}.{TYPE}) with its display PNG and thumbnail; it is saved to the
    /// patient in view when it was taken for one, otherwise kept as an unsaved image (with its no-patient hold).
    /// A working file is removed once its image is saved.
    /// </summary>
    public static partial class CaptureMgr
    {
        private static readonly string[] sBitmapTypes = { "JPG", "JPEG", "JFIF", "PNG", "BMP", "GIF", "JPS" };

        /// <summary>Takes a photo with the PC's camera and takes it in for the patient in view.</summary>
        public static async Task CaptureCamImgAsync(Windows.UI.Xaml.UIElement aUIContext)
        {
            var captureUI = new CameraCaptureUI();
            StorageFile photo = await captureUI.CaptureFileAsync(CameraCaptureUIMode.Photo);
            if (photo != null)
            {
                await HandleNewImgFileAsync(photo);
            }
        }

        /// <summary>Picks an image file (or, for a signed-in tenant that may capture, any capture type) and takes it in for the patient in view.</summary>
        public static async Task CaptureImagesAsync()
        {
            var filePicker = new FileOpenPicker();
            if (App.aTenantStatus == TenantStatus.Production || App.aTenantStatus == TenantStatus.Preprod)
            {
                foreach (string type in new[] { ".jpg", ".jpeg", ".tif", ".tiff", ".pdf", ".png", ".bmp", ".dcm" })
                {
                    filePicker.FileTypeFilter.Add(type);
                }
            }
            filePicker.FileTypeFilter.Add(".prn");

            StorageFile file = await filePicker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }
            if (string.Equals(file.FileType, ".prn", StringComparison.OrdinalIgnoreCase))
            {
                await ProcessPrnFileAsync(file);
            }
            else
            {
                await HandleNewImgFileAsync(file);
            }
        }

        /// <summary>
        /// Takes one image file in. <paramref name="ExtractedData"/> (page 1) carries what a device's sidecar or the
        /// file name said of the patient; a multi-page TIF marked "todo_split" is split into one working file per page.
        /// The image taken in (saved or kept as unsaved); null when it was not.
        /// </summary>
        public static async Task<Img> HandleNewImgFileAsync(StorageFile sourceImgFile, Dictionary<int, Dictionary<string, string>> ExtractedData = null)
        {
            if (sourceImgFile == null || aImgInboxFolder == null)
            {
                return null;
            }

            StorageFolder workingFolder = aWorkingFolder;
            bool fromWorkingFolder = workingFolder != null && string.Equals(
                (Path.GetDirectoryName(sourceImgFile.Path) ?? string.Empty).TrimEnd('\\', '/'),
                workingFolder.Path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            StorageFile workingFile = fromWorkingFolder ? sourceImgFile : null;
            string key = WorkingFileKey.Of(sourceImgFile.Name);

            Dictionary<string, string> pageData = ExtractedData != null && ExtractedData.TryGetValue(1, out Dictionary<string, string> first) ? first : null;
            if (pageData != null && pageData.ContainsKey("todo_split") && IsTifType(sourceImgFile.FileType) && await TrySplitTifAsync(sourceImgFile, ExtractedData))
            {
                return null;
            }

            bool isConnectorHandoff = fromWorkingFolder && ConnectorHandoffRegistry.IsConnectorHandoffDisplayName(key);
            if (pageData == null && fromWorkingFolder)
            {
                pageData = ConnectorHandoffRegistry.TryTake(key) ?? await DataExtraction.ExtractByFileName(sourceImgFile);
            }

            Img img = await BuildCapturedImgAsync(sourceImgFile, key, pageData);
            var claim = new SaveClaimHolder
            {
                ImageId = img.Id,
                Token = TryClaimSave(img.Id),
                RetryKey = fromWorkingFolder ? UnsentRetryKey(sourceImgFile) : null
            };

            try
            {
                App.PostLiveTower(true, "Processing " + (img.DeviceName ?? "image"));
                StorageMgr.NameInboxFiles(img);
                StorageFile hdFile = await sourceImgFile.CopyAsync(aImgInboxFolder, img.HdImgUrl, NameCollisionOption.ReplaceExisting);
                img.FullSizePath = hdFile.Path;
                img.HdBitmapPath = hdFile.Path;

                using (IngestMediaPreparation.Begin(img.Id))
                {
                    await PrepareIngestMediaAsync(img, hdFile);
                }

                Patient patient = fromWorkingFolder ? null : StorageMgr.Instance.CurrentPatient;
                bool saved = false;
                if (patient != null)
                {
                    // kept first as an unsaved image is, so the save finds its record and uploads its files (UpsertImgAsync)
                    saved = await StorageMgr.Instance.SerializeUnsavedImgAsync(img, false)
                        && await StorageMgr.Instance.SaveImgAsync(img, patient);
                }
                else
                {
                    string origin = GetWorkingFolderOriginPath(key);
                    await ProcessNewImgAsync(img, isConnectorHandoff, origin, pageData, workingFile);
                }
                bool savedToPatient = saved;
                if (!saved)
                {
                    saved = await StorageMgr.Instance.SerializeUnsavedImgAsync(img, false);
                }

                if (saved)
                {
                    if (workingFile != null)
                    {
                        string workingName = workingFile.Name;
                        await PublishSavedWorkingFileAsync(claim, workingFile, img.Id);
                        RemoveFromWorkingFolderOrigins(workingName);
                        RemoveCStoreReceivedWorkingDicom(workingName, null);
                        NoteProductiveIngest();
                    }
                    else
                    {
                        claim.Published = true;
                    }
                    App.PostLiveTower(false, savedToPatient ? "Saved to " + patient.FullName : "Image kept as unsaved", true);
                    return img;
                }
                else
                {
                    if (workingFile != null)
                    {
                        NoteWorkingFileKept(workingFile, null, failing: true);
                    }
                    await AppendCapturePipelineDiagnosticAsync("capture-intake-not-saved",
                        $"A captured image could not be saved nor kept as unsaved; its file stays. imageId={img.Id} source={(fromWorkingFolder ? "working" : "picked")}");
                    App.PostLiveTower(false, "The image could not be saved", true);
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CaptureMgr.HandleNewImgFileAsync failed", ex, new Dictionary<string, string> { { "imageId", img.Id.ToString() } });
                if (workingFile != null)
                {
                    NoteWorkingFileKept(workingFile, null, failing: true);
                }
                await AppendCapturePipelineDiagnosticAsync("capture-intake-failed",
                    $"Taking a captured image in threw; its file stays. imageId={img.Id} exceptionType={ex.GetType().Name} hresult=0x{ex.HResult:X8} message={ex.Message}");
                App.PostLiveTower(false, "The image could not be taken in", true);
            }
            finally
            {
                await FinishSaveClaimAsync(claim, workingFile);
            }
            return null;
        }

        /// <summary>The image's record from the file and what is known of its patient.</summary>
        private static async Task<Img> BuildCapturedImgAsync(StorageFile sourceImgFile, string key, Dictionary<string, string> data)
        {
            string fileType = (sourceImgFile.FileType ?? string.Empty).TrimStart('.').ToUpperInvariant();
            if (fileType == "TIFF")
            {
                fileType = "TIF";
            }

            var img = new Img
            {
                Id = Guid.NewGuid(),
                Name = await ResolveOriginalFileNameAsync(sourceImgFile),
                FileType = fileType,
                TenantId = App.aTenantId.GetValueOrDefault(),
                CreatedAt = DateTimeOffset.UtcNow,
                IsDirty = true,
                DeviceName = ExtractWorkingFolderTag(key) ?? Value(data, "device") ?? NullIfEmpty(Utils.GetFileNamePart(sourceImgFile.Name, "device")),
                Eye = Value(data, "eye"),
                PatientFirstName = Value(data, "firstname"),
                PatientLastName = Value(data, "lastname"),
                PatientEmrId = Value(data, "emrid"),
                FATime = Value(data, "fatime"),
            };
            img.IsFAMarker = !string.IsNullOrEmpty(img.FATime);
            if (Guid.TryParse(App.aLocationId, out Guid locationId))
            {
                img.LocationId = locationId;
            }
            if (TryParseExtractedDate(Value(data, "dob"), out DateTime dob))
            {
                img.PatientDob = DateTimeUtils.ConvertDOBToMillis(dob);
            }
            img.CaptureDate = DateTimeUtils.ConvertDateTimeToMillis(
                TryParseExtractedDate(Value(data, "capturedate"), out DateTime captured) ? captured : sourceImgFile.DateCreated.LocalDateTime);

            Utils.ImgFileDimensions dims = await Task.Run(() => Utils.CaptureImgFileDimensions(sourceImgFile.Path));
            if (dims != null && dims.Success)
            {
                img.Width = dims.Width;
                img.Height = dims.Height;
            }
            return img;
        }

        /// <summary>The display PNG (TIF, PDF, DICOM) and the thumbnail of a new image, beside its HD copy in the image inbox, under the names its record gives them.</summary>
        private static async Task PrepareIngestMediaAsync(Img img, StorageFile hdFile)
        {
            StorageFile displayFile = hdFile;
            if (!sBitmapTypes.Contains(img.FileType))
            {
                displayFile = await new ImgLoadMgr().CreatePngVersion(hdFile, img.Id);
                if (displayFile == null)
                {
                    StorageFile placeholder = await aAppFolder.GetFileAsync(@"Assets\PlaceholderImage.png");
                    displayFile = await placeholder.CopyAsync(aImgInboxFolder, img.ImgUrl, NameCollisionOption.ReplaceExisting);
                    return;
                }
            }

            if (!App.aCreateLocalThumbnails)
            {
                return;
            }
            StorageFile thumbnailFile = await aImgInboxFolder.CreateFileAsync(img.ThumbnailUrl, CreationCollisionOption.ReplaceExisting);
            await CreateThumbnail(img, displayFile, thumbnailFile, sBitmapTypes.Contains(img.FileType) ? hdFile : null);
        }

        /// <summary>Splits a multi-page TIF into one working file per page (the pages come back through the pass); false when it has one page.</summary>
        private static async Task<bool> TrySplitTifAsync(StorageFile tifFile, Dictionary<int, Dictionary<string, string>> extractedData)
        {
            var memory = new InMemoryRandomAccessStream();
            using (IRandomAccessStream fileStream = await tifFile.OpenAsync(FileAccessMode.Read))
            {
                await RandomAccessStream.CopyAsync(fileStream, memory);
            }
            memory.Seek(0);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.TiffDecoderId, memory);
            if (decoder.FrameCount < 2 || aWorkingFolder == null)
            {
                return false;
            }
            await ProcessMultiImgAsync(tifFile, extractedData, decoder, decoder.FrameCount);
            return true;
        }

        /// <summary>Writes one page of a multi-page TIF as its own TIF at <paramref name="pageFilePath"/> and hands it to the working pass.</summary>
        private static async Task ConvertTiffPage(BitmapDecoder bitmapDecoder, uint frameIndex, StorageFile sourceFile, string pageFilePath, Dictionary<int, Dictionary<string, string>> extractedData)
        {
            BitmapFrame frame = await bitmapDecoder.GetFrameAsync(frameIndex);
            SoftwareBitmap bitmap = await frame.GetSoftwareBitmapAsync();
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(pageFilePath));
            StorageFile pageFile = await folder.CreateFileAsync(Path.GetFileName(pageFilePath), CreationCollisionOption.GenerateUniqueName);
            using (IRandomAccessStream stream = await pageFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.TiffEncoderId, stream);
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();
            }

            string sourceKey = WorkingFileKey.Of(sourceFile.Name);
            TrackWorkingFileOrigin(pageFile, pageFile.Name, GetWorkingFolderOriginPath(sourceKey), sourceFile.Name);
            await NoteWorkingArrivalAsync(pageFile);
        }

        /// <summary>A working file was renamed (extracted data put in its name): its origin, first-seen time and inbox mark follow it.</summary>
        private static void TrackWorkingFileRename(string previousKey, StorageFile renamedFile)
        {
            if (string.IsNullOrEmpty(previousKey) || renamedFile == null)
            {
                return;
            }
            string newKey = WorkingFileKey.Of(renamedFile.Name);
            lock (sWorkingFileOriginLock)
            {
                if (workingFilesOrigins.TryGetValue(previousKey, out string origin))
                {
                    workingFilesOrigins.Remove(previousKey);
                    workingFilesOrigins[newKey] = origin;
                }
                if (workingFilesOriginalNames.TryGetValue(previousKey, out string originalName))
                {
                    workingFilesOriginalNames.Remove(previousKey);
                    workingFilesOriginalNames[newKey] = originalName;
                }
                if (workingFilesFirstSeenAtUtc.TryGetValue(previousKey, out DateTimeOffset seen))
                {
                    workingFilesFirstSeenAtUtc.Remove(previousKey);
                    workingFilesFirstSeenAtUtc[newKey] = seen;
                }
            }
            sInboxArrivalMarks.Carry(previousKey + renamedFile.FileType, renamedFile.Name);
        }

        /// <summary>The name the file had before it came to the working folder (as its origin recorded it); its own name otherwise.</summary>
        private static Task<string> ResolveOriginalFileNameAsync(StorageFile file)
        {
            lock (sWorkingFileOriginLock)
            {
                return Task.FromResult(workingFilesOriginalNames.TryGetValue(WorkingFileKey.Of(file.Name), out string name) && !string.IsNullOrWhiteSpace(name)
                    ? name
                    : file.Name);
            }
        }

        /// <summary>The SOLOS XML that belongs to the PDF <paramref name="pdfDisplayName"/>: the same name, else the oldest XML carrying its folder tag.</summary>
        private static async Task<StorageFile> FindSolosXmlForPdfAsync(string pdfDisplayName)
        {
            StorageFolder workingFolder = aWorkingFolder;
            if (workingFolder == null || string.IsNullOrEmpty(pdfDisplayName))
            {
                return null;
            }
            if (await workingFolder.TryGetItemAsync(pdfDisplayName + ".xml") is StorageFile sameName)
            {
                return sameName;
            }

            string tag = ExtractWorkingFolderTag(pdfDisplayName);
            if (string.IsNullOrEmpty(tag))
            {
                return null;
            }
            IReadOnlyList<StorageFile> files = await workingFolder.GetFilesAsync();
            return files
                .Where(f => SolosLensmeterExport.IsXml(f.FileType)
                            && string.Equals(ExtractWorkingFolderTag(WorkingFileKey.Of(f.Name)), tag, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.DateCreated)
                .FirstOrDefault();
        }

        /// <summary>True when the two files hold the same bytes.</summary>
        private static bool AreFilesEquivalent(string firstPath, string secondPath)
        {
            var first = new FileInfo(firstPath);
            var second = new FileInfo(secondPath);
            if (!first.Exists || !second.Exists || first.Length != second.Length)
            {
                return false;
            }
            using (FileStream a = first.OpenRead())
            using (FileStream b = second.OpenRead())
            {
                var bufferA = new byte[81920];
                var bufferB = new byte[81920];
                while (true)
                {
                    int readA = a.Read(bufferA, 0, bufferA.Length);
                    int readB = b.Read(bufferB, 0, readA);
                    if (readA != readB)
                    {
                        return false;
                    }
                    if (readA == 0)
                    {
                        return true;
                    }
                    for (int i = 0; i < readA; i++)
                    {
                        if (bufferA[i] != bufferB[i])
                        {
                            return false;
                        }
                    }
                }
            }
        }

        private static bool IsTifType(string fileType)
        {
            return string.Equals(fileType, ".tif", StringComparison.OrdinalIgnoreCase) || string.Equals(fileType, ".tiff", StringComparison.OrdinalIgnoreCase);
        }

        private static string Value(Dictionary<string, string> data, string key)
        {
            return data != null && data.TryGetValue(key, out string value) ? NullIfEmpty(value?.Trim()) : null;
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>A date as the extractors write it (yyyyMMdd, yyyy-MM-dd, MM/dd/yyyy, with or without a time).</summary>
        private static bool TryParseExtractedDate(string text, out DateTime value)
        {
            string[] formats = { "yyyyMMdd", "yyyyMMddHHmmss", "yyyyMMdd_HHmmss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss", "MM-dd-yyyy" };
            value = default(DateTime);
            return !string.IsNullOrWhiteSpace(text)
                && (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value)
                    || DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value));
        }
    }
}
