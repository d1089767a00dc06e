/*
 * Turns received image files into stored app images with display copies and thumbnails, and reads
 * patient details out of received DICOM files. The partial class works through shared static
 * members such as the working, app and inbox folders, the local storage manager and the retained
 * DICOM file. Incoming images pass through HandleNewImgFileAsync. It registers the image, fills a
 * media preparation record with format, size, dimension and timing data, converts PDF, TIF and
 * DICOM files to a PNG display copy and builds thumbnails. loadingDicomFromInbox stores the DICOM
 * header text, maps it onto patient demographics and compares them with the candidate list and the
 * opened patient, showing dialogs when they differ.
 */
using AlbeRo.Entities;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
#pragma warning disable CS0414

        /// <summary>
        /// Decodes one frame of the given decoder and writes its pixels as a PNG file named
        /// newPageFilePath in aWorkingFolder, at the decoder's pixel size and 96 dpi. Any exception
        /// is caught and dropped, so the caller cannot tell whether a file was written.
        /// </summary>
        public static async Task SaveAsBitmap(WriteableBitmap wb, BitmapDecoder bitmapDecoder, string newPageFilePath, uint frameIndex)
        {
            try
            {
                // frameIndex must be a valid frame of the decoder; an out-of-range index throws
                // here and ends the method through the outer catch.
                BitmapFrame bitmapFrame = await bitmapDecoder.GetFrameAsync(frameIndex);
                PixelDataProvider pixelDataProvider = await bitmapFrame.GetPixelDataAsync();
                // DetachPixelData hands over the byte array, so the provider is cleared right
                // after; these bytes, not the buffer below, are what end up in the file.
                byte[] pixels = pixelDataProvider.DetachPixelData();
                pixelDataProvider = null;
                byte[] buffer = null;

                using (var memStream = new InMemoryRandomAccessStream())
                {
                    // This encoder works only on memStream; after the flush, memStream.Size sizes
                    // the byte buffer that is then copied into displayWb's pixel buffer. A failed
                    // flush is ignored so the steps go on.
                    BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, memStream);
                    try
                    {
                        await encoder.FlushAsync();
                    }
                    catch (Exception) { }

                    buffer = new byte[memStream.Size];

                    // displayWb takes the decoder's dimensions, and its PixelWidth and PixelHeight
                    // are what SetPixelData receives, so the saved image keeps the source frame's
                    // size.
                    WriteableBitmap displayWb = new WriteableBitmap((int)bitmapDecoder.PixelWidth, (int)bitmapDecoder.PixelHeight);
                    using (var wStream = displayWb.PixelBuffer.AsStream())
                    {
                        await wStream.WriteAsync(buffer, 0, buffer.Length);
                    }

                    // convert the memory stream to a file
                    Guid bitmapEncoderGuid = BitmapEncoder.PngEncoderId;

                    // No collision option is given, so an existing file with this name makes the
                    // call throw and the method ends without writing.
                    StorageFile file = await aWorkingFolder.CreateFileAsync(newPageFilePath);

                    // channel the bitmap to the file
                    using (var stream = (IRandomAccessStream)await file.OpenAsync(FileAccessMode.ReadWrite))
                    {
                        BitmapEncoder enc = await BitmapEncoder.CreateAsync(bitmapEncoderGuid, stream);
                        // The pixels are declared as Bgra8 with premultiplied alpha at 96 by 96
                        // dpi, so the array must hold width times height times four bytes, for
                        // example 3,200,000 bytes for 1000 by 800.
                        enc.SetPixelData(BitmapPixelFormat.Bgra8,
                                        BitmapAlphaMode.Premultiplied,
                                        (uint)displayWb.PixelWidth,
                                        (uint)displayWb.PixelHeight,
                                        96,
                                        96,
                                        pixels);
                        // Flushing writes the encoded PNG into the file stream before the using
                        // block closes it.
                        await enc.FlushAsync();
                    }

                    displayWb = null;
                }

                pixels = null;
            }
            catch (Exception) { }

        }


        /// <summary>
        /// Loads the image file into the shared overlay image source and shows the overlay; the
        /// thumbnail and format flags are not read. Being async void, it cannot be awaited and
        /// exceptions from opening the file do not reach the caller.
        /// </summary>
        public static async void DisplayAsShotOverlayImage(StorageFile sourceImgFile, bool generateThumbnail, bool isPDF, bool isTIF, bool isDCM, bool isBMP)
        {
            using (var stream = await sourceImgFile.OpenReadAsync())
            {
                App.aShotOverlayImageSource.SetSource(stream);
                // ConfigureAwait(false) lets the rest run off the calling context; the stream
                // stays open until the overlay call completes and is then disposed.
                await App.ShowShotOverlayImage(true).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Registers a newly arrived image and prepares its display material, recording what it
        /// learns in mediaPrep. It returns true when it reaches the end. Exceptions from storage or
        /// conversion calls outside the two logged try blocks propagate to the caller instead.
        /// bitmapAlphaMode and progressReporter are not read here.
        /// </summary>
        public static async Task<bool> HandleNewImgFileAsync(
                            StorageFile hdImgFile,
                            BitmapAlphaMode bitmapAlphaMode,
                            IngestMediaPreparation.Handle mediaPrep,
                            IProgress<IngestProgressUpdate> progressReporter,
                            bool losslessDisplayCopy)
        {
            Img img = new Img(hdImgFile);

            // When a local temp copy is made, AddImgAsync is told not to read the original
            // location; otherwise it is called with its default.
            if (await mLocalStorageMgr.CaptureTempCopyLocallyAsync(hdImgFile, isForImgInbox: true))
                await mLocalStorageMgr.AddImgAsync(img, false);   //  false: don't try to access image from its original, just added, location
            else
                await mLocalStorageMgr.AddImgAsync(img);

            (bool isPDF, bool isTIF, bool isDCM, bool isBMP) = Img.DetermineImgFormat(hdImgFile.FileType);
            // The format flags come from the file extension and steer both the PNG conversion and
            // the thumbnail branch below.
            mediaPrep.ImgType  = Img.DescribeImgFormat(isPDF, isTIF, isDCM, isBMP);
            mediaPrep.ImgBytes = await CapturedImgSafety.GetFileSizeAsync(hdImgFile);
            // Dimensions left at zero by AddImgAsync are read from the original path on a worker
            // thread; a failed read leaves them at zero.
            if ((img.Width == 0) && (img.Height == 0))
            {
                var imgDims = await Task.Run(() => Utils.CaptureImgFileDimensions(hdImgFile.Path));
                if (imgDims.Success)
                {
                    img.Width = imgDims.Width;
                    img.Height = imgDims.Height;
                }
            }
            mediaPrep.ImgWidth = img.Width;
            mediaPrep.ImgHeight = img.Height;
            // XmlResolution has four outcomes. It is NoFile when no companion XML was transferred
            // to the image's local path, and NoEntries when one was transferred but the check
            // finds nothing extra. Otherwise it is ExporterA or ExporterB.
            if (!mLocalStorageMgr.TransferXmlFileIfFound(hdImgFile.Path, img.LocalPath))
                mediaPrep.XmlResolution = XmlResolution.NoFile;
            else if (Img.CheckIfImgXmlHasExtraKeysEtc(img))  // analyse XML
            {
                // sorting: "exporter B" vs all others
                bool isExporterA = string.IsNullOrEmpty(img.ExporterNamePAX);   
                // A null or empty ExporterNamePAX counts as exporter A; any non-empty name counts
                // as exporter B.
                mediaPrep.XmlResolution = isExporterA ? XmlResolution.ExporterA : XmlResolution.ExporterB;
            }
            else
                mediaPrep.XmlResolution = XmlResolution.NoEntries;
            mediaPrep.ImgInitialLocation = img.InitialLocation;

            // if image file has not been captured in the previous call we have to try harder
            if (img.Width + img.Height == 0)
            {
                // Second try, on the local copy, for when the original path gave no size; for
                // non-negative sizes a sum of zero means both are zero. Sizes found here update
                // img only, since mediaPrep's width and height were set above.
                var captureImgFileDimensions = await Task.Run(() => Utils.CaptureImgFileDimensions(img.LocalPath));
                if (captureImgFileDimensions.Success)
                {
                    img.Width = captureImgFileDimensions.Width;
                    img.Height = captureImgFileDimensions.Height;
                }
            }

            // displayFile starts as the received file and is replaced by the PNG copy when
            // conversion works; generateThumbnail is switched off only when conversion fails.
            StorageFile pngFile = null;
            bool generateThumbnail = true;
            StorageFile displayFile = hdImgFile;


            // Only PDF, TIF and DICOM are converted; BMP keeps the original file as display
            // source. The stopwatch times the whole conversion call, while decode and encode times
            // and the copy format come from the loader's last-run properties.
            if (generateThumbnail && (isPDF || isTIF || isDCM))
            {
                var sw = new System.Diagnostics.Stopwatch();
                var loader = new ImgLoadMgr { LosslessDisplayCopy = losslessDisplayCopy };
                sw.Restart();
                StorageFile convertedFile = await loader.CreatePngVersion(hdImgFile, img.Id);
                mediaPrep.PngConvertMs     = sw.ElapsedMilliseconds;
                mediaPrep.PngDecodeMs      = loader.LastPngDecodeMs;
                mediaPrep.PngEncodeMs      = loader.LastPngEncodeMs;
                mediaPrep.DisplayCopyFormat = loader.LastDisplayCopyFormat;
                mediaPrep.DisplayCopyLossless = losslessDisplayCopy;
                // A null result means no display copy. The bundled placeholder is copied to the
                // inbox as the image Id plus ".PNG", replacing any earlier file of that name, and
                // no thumbnail is made.
                if (convertedFile == null)
                {
                    var placeholderFile = await aAppFolder.GetFileAsync(@"Assets\PlaceholderImage.png");
                    pngFile = await aImgInboxFolder.CreateFileAsync(img.Id.ToString() + ".PNG", CreationCollisionOption.ReplaceExisting);
                    await placeholderFile.CopyAndReplaceAsync(pngFile);
                    generateThumbnail = false;
                }
                else
                {
                    displayFile = convertedFile;
                }
            }

            // Thumbnails are made only for BMP, TIF, PDF and DICOM; other formats leave this
            // method without one.
            if (isBMP || isTIF || isPDF || isDCM)
            {
                bool isCropRequired = false;
                int pixelsToCropX = 0, pixelsToCropY = 0, croppedWidth = 0, croppedHeight = 0;
                StorageFile thumbnailFile = null;
                if (isCropRequired && !isPDF)
                {
                    string task = string.Empty;
                    try
                    {
                        await CropImageFileAsync(displayFile, pixelsToCropX, pixelsToCropY, croppedWidth, croppedHeight);
                    }
                    catch (Exception ex)
                    {
                        task = ex.Message;
                    }
                    if (!string.IsNullOrWhiteSpace(task) || App.aDebug)
                        Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), task, "HandleNewImgFileAsync: Autocropping " + hdImgFile.Name);
                }

                if (generateThumbnail)
                {
                    string task = string.Empty;
                    try
                    { 
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Restart();
                        // thumbnailFile is still null here; the thumbnail is built from
                        // displayFile, with img and the received file also passed in. Exceptions
                        // are caught so one bad file does not stop processing.
                        await CreateThumbnail(img, displayFile, thumbnailFile, hdImgFile);
                        mediaPrep.ThumbnailMs = sw.ElapsedMilliseconds;
                    }
                    catch (Exception ex)
                    {
                        task = ex.Message;
                    }
                    // A log entry is written on failure, and with App.aDebug on also after
                    // success, with an empty message.
                    if (!string.IsNullOrWhiteSpace(task) || App.aDebug)
                    {
                        Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), task,
                            "HandleNewImgFileAsync: processing new image file received in inbox " + hdImgFile.Name);
                    }
                }
            }

            return true;
        }
#pragma warning restore CS0414



        /// <summary>
        /// Saves the header text of a retained DICOM file, maps it onto patient demographics and
        /// compares the result with the candidate list and the opened patient. When they do not
        /// match, it tells the user by dialog. Returns false when the storage folder is not
        /// writable or an early step throws. Once analysis has started it returns true, even if the
        /// analysis failed.
        /// </summary>
        internal static async Task<bool> loadingDicomFromInbox(StorageFile retainedDicomFile, string sourceLabel)
        {
            try
            {
                // The header text is written to a file of the same name under Img.imgsFilepath in
                // the app folder, replacing an older one.
                string hdrInOverlay = await retrieveDicomTxtProperties(retainedDicomFile);
                if (!string.IsNullOrWhiteSpace(hdrInOverlay))
                {
                    var iaFile = await aAppFolder.CreateFileAsync(Img.imgsFilepath + "\\" + retainedDicomFile.Name, CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteTextAsync(iaFile, hdrInOverlay);
                }
                // With header text, OpenIfExists returns the file just written; without it,
                // ReplaceExisting creates an empty file of that name. Either way that file becomes
                // mRetainedDicomFile and is read line by line below.
                retainedDicomFile = await aAppFolder.CreateFileAsync(Img.imgsFilepath + "\\" + retainedDicomFile.Name, string.IsNullOrWhiteSpace(hdrInOverlay) ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.OpenIfExists);
                mRetainedDicomFile = retainedDicomFile;

                if (Utils.CanWriteToCurrentStorageFolder())
                {
                    try
                    {
                        var dicomFileContent = await FileIO.ReadLinesAsync(mRetainedDicomFile);
                        var propertyHandler = new Utils();
                        PatientDemographics objToPatientDemographics = new PatientDemographics();
                        // MatchDataIntoTargetObject fills the demographics from the lines, and the
                        // normalized name sort key is set before any name lookup uses it.
                        propertyHandler.MatchDataIntoTargetObject(objToPatientDemographics, dicomFileContent);
                        setNormalizedPatientNameSortkey(objToPatientDemographics);

                        // A field counts as unavailable when blank or when NullableLabel flags it.
                        // patientBirthdayReadIn follows the same rule, so true means the birthday
                        // is missing.
                        var patientIdUnavailable = string.IsNullOrWhiteSpace(objToPatientDemographics.PatientID)
                                                || NullableLabel(objToPatientDemographics.PatientID);
                        var patientNameUnavailable = string.IsNullOrWhiteSpace(objToPatientDemographics.PatientNameNormalized)
                                                || NullableLabel(objToPatientDemographics.PatientNameNormalized);
                        var patientBirthdayReadIn = string.IsNullOrWhiteSpace(objToPatientDemographics.PatientBirthday)
                                                || NullableLabel(objToPatientDemographics.PatientBirthday);

                        if (!patientIdUnavailable)
                        {
                            // The lookup by ID and name gives a position that is mapped through
                            // patientCandidateIndices to a list index. A negative or out-of-range
                            // position gives -1; position 5 with 5 entries, for example, gives -1.
                            // IndexOfAValidPatientForCurrentSite then checks that candidate
                            // against the current clinic site, with -1 meaning no match.
                            int patientIdCandidateIndex           = PatientManagement.IndexOfPatientCandidate(objToPatientDemographics.PatientID,
                                                                                                              objToPatientDemographics.PatientNameNormalized);
                            int patientIdAndNameCandidateIndex    = (patientIdCandidateIndex < 0 || patientIdCandidateIndex >= PatientManagement.patientCandidateIndices.Count) ?
                                                                     -1 : PatientManagement.patientCandidateIndices[patientIdCandidateIndex];
                            int patientIdAndNameAndWithinClinic   = PatientManagement.IndexOfAValidPatientForCurrentSite(patientIdAndNameCandidateIndex);

                            bool readPatientCollidesWithOpenedPatient        = false;
                            PatientCandidateProperties candidateProperties   = null;
                            if (PatientManagement.currentPatient != null)
                            {
                                bool handleSamePatientAsOpened = false;
                                // Walks patientCandidatesList backwards over the first
                                // countOfPatientCandidatesWithFileDefinedIds entries; a count of 3
                                // visits indices 2, 1 and 0. A candidate with the same session as
                                // the opened patient's case ends the search.
                                for (int backwardsSeekIndex = PatientManagement.countOfPatientCandidatesWithFileDefinedIds; backwardsSeekIndex > 0; backwardsSeekIndex--)
                                {
                                    // current candidateProperties might have nonIdIndex value
                                    candidateProperties = PatientManagement.patientCandidatesList[backwardsSeekIndex - 1];
                                    // compare currently opened patient with all possible candidates. If two or more are identical, we know
                                    // the opened patient has a number of clones and we want to reopen the one that was most recently used.
                                    if (candidateProperties.ObjHashIndexOfClinicOrAlienPatient == PatientManagement.currentPatient.HashIndexOfClinicFilenameOrAlienXml)
                                    {
                                        // opening a patient clone is okay - if we have the right one:
                                        // x) we are inside the right patient's home folder by clinic site (and thus found them in the candidate list)
                                        // y) we opened it from the log for the very same case/session
                                        if (candidateProperties.SessionId == PatientManagement.currentPatient.CaseId)
                                        {
                                            handleSamePatientAsOpened = true;
                                            break;
                                        }
                                        // else need to remember if there is a candidate match for the processed dicom file
                                        else
                                        {
                                            // Each further hash match without a session match
                                            // overwrites this flag, so the last one visited, the
                                            // lowest index, decides whether the read patient
                                            // collides.
                                            readPatientCollidesWithOpenedPatient = candidateProperties.Id == patientIdAndNameCandidateIndex;
                                        }
                                    }
                                }

                                // The opened patient's candidate properties are marked selected,
                                // and they are registered only when the same session was found.
                                PatientManagement.regardCandidatePropertiesWithCurrentPatientAsSelected(handleSamePatientAsOpened);
                            }
                            else if (patientIdAndNameAndWithinClinic != -1)
                                PatientManagement.regardCandidatePropertiesWithCurrentPatientAsSelected(register: false);

                            // A candidate whose NonIdIndex is 0 takes the NonIdIndex of the entry
                            // right after it in the list, so that entry must exist for such a
                            // candidate.
                            var readCandidateProperties = patientIdAndNameCandidateIndex < 0 ? null : PatientManagement.patientCandidatesList[patientIdAndNameCandidateIndex];
                            var readPatientWasRelocated  = readCandidateProperties != null && readCandidateProperties.NonIdIndex == 0;
                            // match across non-ID case?
                            if (readPatientWasRelocated)
                                readCandidateProperties.NonIdIndex = PatientManagement.patientCandidatesList[patientIdAndNameCandidateIndex + 1].NonIdIndex;

                            // Runs when the ID-and-name match is not valid for the site; a -1
                            // index always passes the second test. ID and name are then looked up
                            // separately within the clinic and handed to
                            // ReadPatientCaptureConflict.
                            if (   patientIdAndNameAndWithinClinic == -1 
                                && patientIdAndNameCandidateIndex < PatientManagement.patientCandidateIndices.Count)
                                // current patient data record is not a subset of a unique patient identification consisting of the tuple (Id and name)
                            {
                                int patientIdCandidateIndexWithinClinic     = PatientManagement.IndexOfAValidPatientForCurrentSite(patientIdCandidateIndex);
                                int patientNameCandidateIndexWithinClinic   = PatientManagement.IndexOfAValidPatientForCurrentSite(PatientManagement.IndexOfPatientCandidate(null, objToPatientDemographics.PatientNameNormalized));
                                bool noClinicPatientWithSameId              = patientIdCandidateIndexWithinClinic == -1;
                                bool noClinicPatientWithSameName            = patientNameCandidateIndexWithinClinic == -1;

                                bool showModalOnUpdatedPatientData = ReadPatientCaptureConflict(noClinicPatientWithSameId, noClinicPatientWithSameName, patientIdCandidateIndex,
                                                                                                patientNameCandidateIndexWithinClinic, patientIdCandidateIndexWithinClinic);
                                
                                }

                            // A site-valid match that collides with the opened patient either
                            // switches to it or warns of a clash. A relocated match with an ID
                            // shows nothing, and every other case shows message (1).
                            if (   patientIdAndNameAndWithinClinic != -1
                                && readPatientCollidesWithOpenedPatient)
                                {
                                    if (PatientManagement.currentPatient == null)
                                    {
                                        string msg = "You are now working with patient " + objToPatientDemographics.PatientNameNormalized + " P.ID: " + objToPatientDemographics.PatientID + Environment.NewLine + "received in DICOM image " + retainedDicomFile.Name;
                                        await Utils.ShowSimpleDialogAsync(msg, "DICOM patient change");
                                        GlobalEventManagement.HandlePatient(objToPatientDemographics, dicomFileContent);
                                    }
                                    // only way to work with a different patient: restart the information app
                                    else
                                    {
                                        Utils.DisplayObjectInfo(objToPatientDemographics, "match for WithinClinic and notRelativePatient and RemainingWorkspacePatient handlePatientInfo");

                                        string msg = @"Obviously, the data you see in panel ""Patient"" (" +
                                            PatientManagement.currentPatient.PatientIdAndNameSerialized + ") does not fit to what has been read from " +
                                            @"the file with most recent eMail from outside: " + objToPatientDemographics.PatientID +
                                            @", " + objToPatientDemographics.PatientNameNormalized + @". Restart app first, before you continue!";

                                        await Utils.ShowSimpleDialogAsync(msg, "Patient information clash");
                                    }
                                }
                                else if (    readPatientWasRelocated
                                    && !patientIdUnavailable)
                                { }
                            else
                                {
                                    Utils.DisplayObjectInfo(objToPatientDemographics, "match for WithinClinic and notRelativePatient and notRemainingWorkspacePatient handlePatientInfo");

                                    string msg = "Read tuple of PatientId and case id " + objToPatientDemographics.PatientID + ", " + objToPatientDemographics.PatientNameNormalized +
                                                     " not equal to " + PatientManagement.currentPatient?.PatientIdAndNameSerialized;

                                    // With protected health information hidden, the message leaves
                                    // out names and IDs.
                                    if (App.HideProtectedHealthInformation)
                                        msg = "Obviously, the data you see in panel \"Patient\" does not fit to what has been read from the file with most recent eMail from outside. Restart app first!";

                                    await Utils.ShowSimpleDialogAsync(msg, "Unexpected message for ongoing patient (1)");
                                }
                            }
                        else
                        {
                            // Without an ID, the name alone is looked up within the clinic. A
                            // match switches to that patient when none is open and warns
                            // otherwise; no match shows no dialog.
                            if (!patientNameUnavailable)
                            {
                                int patientNameCandidateIndex          = PatientManagement.IndexOfPatientCandidate(null, objToPatientDemographics.PatientNameNormalized);
                                int nameCandidateIndexWithinClinic     = PatientManagement.IndexOfAValidPatientForCurrentSite(patientNameCandidateIndex);
                                string msg = "Somehow DICOM tag ((0010,0020)) wasn't received";

                                if (nameCandidateIndexWithinClinic != -1)
                                {
                                    if (PatientManagement.currentPatient == null)
                                    {
                                        msg = "You are now working with patient \"" + objToPatientDemographics.PatientNameNormalized + "\" as received in image file" + @" """ + PatientInformationDisplay._instance.orbitInfo.folderOrFileName + @""".";
                                        await Utils.ShowSimpleDialogAsync(msg, "DICOM patient change");
                                        GlobalEventManagement.HandlePatient(objToPatientDemographics);
                                    }
                                    else
                                    {
                                        Utils.DisplayObjectInfo(objToPatientDemographics, "match for WithinClinic and notRelativePatient and RemainingWorkspacePatient handlePatientInfo");

                                        msg = @"Obviously, the data you see in panel ""Patient"" (" + PatientManagement.currentPatient.PatientIdAndNameSerialized + ") does not fit to what has been read from the image file " + PatientInformationDisplay._instance.orbitInfo.folderOrFileName;

                                        await Utils.ShowSimpleDialogAsync(msg, "Unexpected message for ongoing patient (2)");
                                    }
                                }
                            }
                            else
                            {
                                // With neither ID nor name, only message (3) is shown.
                                Utils.DisplayObjectInfo(objToPatientDemographics, "limited information");

                                var msg = "Obviously, the data you see in panel " + "\"Patient\"" + @" does not fit to what has been read from the image file " + PatientInformationDisplay._instance.orbitInfo.folderOrFileName;

                                await Utils.ShowSimpleDialogAsync(msg, "Unexpected message for ongoing patient (3)");
                            }
                        }

                        // A usable birthday is applied to the opened patient, and its case ID is
                        // built or recalled from the study date and time.
                        if (!patientBirthdayReadIn && PatientManagement.currentPatient != null)
                        {
                            PatientManagement.currentPatient.SetPatientBirthday(objToPatientDemographics.PatientBirthday);
                            PatientManagement.currentPatient.ConstructOrRecallCaseId(objToPatientDemographics.StudyDateAndTime, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Analysis failures are reported and logged, but the method still returns
                        // true below.
                        await Utils.ShowSimpleDialogAsync("Problem during patient data discovery + Dicom file analysis: " + ex.Message + "\nPersonal details not found.");
                        Utils.WriteErrorLogAsync(Utils.ErrorCategory.Annotations.ToString(), ex.Message, "Dicom patient data extraction failure", true);
                    }

                    return true;
                }
                else
                {
                    // No analysis is done when the current storage folder cannot be written.
                    await Utils.ShowSimpleDialogAsync("Cannot check whether patient data needs updating");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors before analysis, such as from reading the header or creating the files,
                // are logged without a dialog and give false.
                Utils.WriteErrorLogAsync(Utils.ErrorCategory.Annotations.ToString(), ex.Message, "DICOM analysis prevented", false);
                return false;
            }
        }
    }
}
