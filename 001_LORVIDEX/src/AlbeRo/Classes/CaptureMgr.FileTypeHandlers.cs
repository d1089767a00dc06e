using LORVIDEX.Core;
using LORVIDEX.Core.Ingest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using static LORVIDEX.Core.Ingest.WorkingFileKey;
using static System.String;
using IO = System.IO;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Wraps DataExtraction.ParseImageInfo between two App.PostLiveTower calls, the first with
        /// true and a status message, the second with false and an empty string, and returns the
        /// parser's result as is.
        /// </summary>
        private static async Task<Dictionary<int, Dictionary<string, string>>> ProcessNewScrapedImageAsync(StorageFile newImageInfoFile)
        {
            App.PostLiveTower(true, "Processing Canon Images", false, false);
            var imgInfoData = await DataExtraction.ParseImageInfo(newImageInfoFile);
            App.PostLiveTower(false, string.Empty, false, false);
            return imgInfoData;
        }

        private static async Task ProcessNewImgFileAsync(StorageFile newImgFile, Dictionary<int, Dictionary<string, string>> ExtractedData = null)
        {
            // Stays null unless the data carries "fatime", so renamed clinical images reach
            // HandleNewImgFileAsync with their data held only in the file name.
            Dictionary<int, Dictionary<string, string>> handledData = null;
            if (ExtractedData != null)
            {
                var payloadFile = string.Empty;
                // Only entry 1 is read; a dictionary without key 1, or clinical data missing any
                // of the six name fields below, throws outside the try.
                if (ExtractedData[1].ContainsKey("fatime"))
                {
                    //fundus files keep their name and hand the extracted data on
                    handledData = ExtractedData;
                }
                else
                {
                    //add clinical extracted data to the new filename
                    payloadFile = $"{ExtractedData[1]["lastname"]}_{ExtractedData[1]["firstname"]}_{ExtractedData[1]["dob"]}_" +
                             $"{ExtractedData[1]["emrid"]}_{ExtractedData[1]["eye"]}_{ExtractedData[1]["capturedate"]}_-extracted-_";

                    //rename single image payload file and process it...
                    try
                    {
                        // The key is taken from the name before renaming, so the tracking call
                        // gets the old key paired with the renamed file.
                        var wfKey = LORVIDEX.Core.Ingest.WorkingFileKey.Of(newImgFile.Name);
                        // Example: lastname L, firstname F, dob D, emrid E, eye R and capturedate
                        // C turn "x.jpg" into "L_F_D_E_R_C_-extracted-_.jpg".
                        await newImgFile.RenameAsync(payloadFile + newImgFile.FileType);
                        TrackWorkingFileRename(wfKey, newImgFile);
                    }
                    catch (Exception ex) {
                        // A failed rename is only logged; the image still goes on to
                        // HandleNewImgFileAsync under its original name.
                        App.LogTelemetry("Failed to encode extracted image data", ex);
                        App.LogSlack("Failed to encode extracted image data", "AutoSave Failure", ex);
                    }
                }
            }

            await HandleNewImgFileAsync(newImgFile, handledData).ConfigureAwait(false);
        }

        internal static async Task<Dictionary<int, Dictionary<string, string>>> ProcessOptopolXml(StorageFile newXmlFile)
        {
            var exdata = await DataExtraction.ParseOptopolXml(newXmlFile);
            if (exdata != null)
            {
                // Parsed XML is deleted permanently, while unparseable XML is deleted with the
                // Default option; a null result is returned to the caller in that case.
                await newXmlFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            else
                await newXmlFile.DeleteAsync(StorageDeleteOption.Default);
            
            return exdata;
        }

        internal static async Task ProcessNewPdfFileAsync(StorageFile newWorkingPdfFile, Dictionary<int, Dictionary<string, string>> ExtractedData = null)
        { 
            //look for extracted PDF data that could be added to the file name here...
            if (ExtractedData != null)
            {
                try
                {
                    //add clinical extracted data to the new filename
                   var extractPayload = $"{ExtractedData[1]["lastname"]}_{ExtractedData[1]["firstname"]}_{ExtractedData[1]["dob"]}_" +
                            $"{ExtractedData[1]["emrid"]}_{ExtractedData[1]["eye"]}_{ExtractedData[1]["capturedate"]}_-extracted-_";
                    var extractPayloadKey = LORVIDEX.Core.Ingest.WorkingFileKey.Of(newWorkingPdfFile.Name);
                    // FailIfExists makes the rename throw when a file with the built name already
                    // exists; that is logged and the PDF continues under its old name.
                    await newWorkingPdfFile.RenameAsync(extractPayload + newWorkingPdfFile.FileType, NameCollisionOption.FailIfExists);
                    TrackWorkingFileRename(extractPayloadKey, newWorkingPdfFile);
                }
                catch (Exception ex) {
                    App.LogTelemetry("Failed to encode extracted PDF data", ex);
                    App.LogSlack("Failed to encode extracted PDF data", "AutoSave Failure", ex);
                }
            }

            Exception captureEx = null;
            try
            {
                var pdf = await PdfDocument.LoadFromFileAsync(newWorkingPdfFile);
                if (pdf.PageCount > 1)
                {
                    if (ExtractedData != null)
                        ExtractedData[1].Add("todo_split", "true");
                    else
                    {
                        ExtractedData = new Dictionary<int, Dictionary<string, string>>();
                        ExtractedData.Add(1, new Dictionary<string, string>() { { "todo_split", "true" } });
                    }
                }
            }
            catch (Exception cex) { captureEx = cex; }
            // Only a zero-byte file is discarded; any other unloadable PDF still goes on to
            // HandleNewImgFileAsync with whatever data it had.
            if (captureEx != null) //PDF could not be loaded
            {
                var basicProperties = await newWorkingPdfFile.GetBasicPropertiesAsync();
                if (basicProperties.Size == 0)
                {
                    App.PostLiveTower(false, "0kb file ignored", true, false);
                    App.LogTelemetry("0kb file received and deleted", captureEx);
                    await newWorkingPdfFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    return;
                }
            }
            await HandleNewImgFileAsync(newWorkingPdfFile, ExtractedData).ConfigureAwait(false);
        }

        private static async Task ProcessPrnFileAsync(StorageFile newPrnFile)
        {
            var tfn = Path.GetFileNameWithoutExtension(newPrnFile.Name).ToLower();
            // Example: device part "dev1" and fileid part "42" give roots like "dev1_42_7", since
            // Next(0, 100) yields 0 to 99. These parts come from the lowercased, extension-less
            // name, while the checks below use the original name.
            mTempFileNameRoot = Utils.GetFileNamePart(tfn, "device") + "_" + Utils.GetFileNamePart(tfn, "fileid") + "_" + new Random().Next(0, 100).ToString();

            // The first matching name part wins: spool, then size, then payload.
            if (Utils.GetFileNamePart(newPrnFile.Name, "spool") != Empty) await ProcessPrnSpoolFile(newPrnFile);
            else if (Utils.GetFileNamePart(newPrnFile.Name, "size") != Empty) await ProcessPrnSendFile(newPrnFile);
            else if (Utils.GetFileNamePart(newPrnFile.Name, "error") == Empty && Utils.GetFileNamePart(newPrnFile.Name, "debug") == Empty) //only payload files make it this far
            {
                // The watch folder is cached in mWatchFolder and requested again on later calls
                // while it is still null.
                if (mWatchFolder == null) mWatchFolder = await ConfigService.GetWatchFolder();
                // Without a watch folder the method returns before the deletion step, leaving the
                // PRN file in place.
                if (mWatchFolder != null) await ProcessPayloadFile(newPrnFile, true);
                else return;
            }

            var delfail = Empty;
            try
            {
                // Files marked error or debug skip all processing but still reach this deletion,
                // which runs only when auto-save is off and the file is available.
                if (!App.aAutoSave && newPrnFile.IsAvailable) await newPrnFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception delex) { delfail = delex.Message; }
            // The log write is not awaited; in debug mode it also runs after a successful delete,
            // with an empty message.
            if (!IsNullOrWhiteSpace(delfail) || App.aDebug) _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), delfail,
                        "ProcessNewPrnAsync: deleting PRN after handling " + newPrnFile.Name);
        }
    }
}
