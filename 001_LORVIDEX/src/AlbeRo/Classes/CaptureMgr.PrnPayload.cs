using BitMiracle.LibTiff.Classic;
using LORVIDEX.Core.Ingest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        static async Task ProcessPrnPayloadFileAsync(StorageFile sourceFile)
        {
            var RSvcClient = new RenderingSvc.RenderingSvcClient();
            string OutputFileType = "TIF";
            var dpix = 150;
            var dpiy = 150;
            var rotate_deg = 0;
            var IsColor = true;
            var EngineMaxMemoryMB = 20;
            var MaxRenderingTimeoutSec = 25;
            string RenderingOption = "Cloud";
            Dictionary<string, string> EngineArgs = new Dictionary<string, string>();
            string sFileName = Path.GetFileNameWithoutExtension(sourceFile.Name).ToLower();
            string baseFileName = Utils.GetFileNamePart(sFileName, "device");
            AlbeRo.RenderingSvc.FileDTO sourceFileDTO = new AlbeRo.RenderingSvc.FileDTO
            {
                FileName = sourceFile.Path,
                SourceFileBytes = await GetBtyesFromFile(sourceFile)
            };
            sourceFileDTO.SourceFileSizeInBytes = sourceFileDTO.SourceFileBytes.Length;
            sourceFileDTO.Engine = "escapee";
            sourceFileDTO.OutputFileType = OutputFileType;
            sourceFileDTO.RenderingTimeoutSec = MaxRenderingTimeoutSec;
            sourceFileDTO.EngineMaxMemoryMB = EngineMaxMemoryMB;
            if (OutputFileType.ToString() == "JPG" && dpix > 200)
            {
                dpix = 200;
                dpiy = 200;
            }
            EngineArgs.Clear();
            EngineArgs.Add("DpiX", dpix.ToString());
            EngineArgs.Add("DpiY", dpiy.ToString());
            EngineArgs.Add("RotateDegrees", rotate_deg.ToString());
            EngineArgs.Add("IsColor", IsColor.ToString());
            sourceFileDTO.EngineArgs = EngineArgs;
            App.PostLiveTower(true, "Rendering...");
            if (RenderingOption.ToUpper() == "CLOUD")
            {
                string sErrMsg = "";
                try
                {
                    // Check if internet is available before calling rendering service
                    if (!App.IsConnectedToInternet())
                    {
                        App.PostLiveTower(false, "");
                        await Utils.ShowOKDialogAsync("Internet connectivity appears to have been lost.  Please check your connection and try again", "Internet Connection Lost");
                        return;
                    }

                    AlbeRo.RenderingSvc.FileDTO OutputRsp = await RSvcClient.RenderFileAsync(sourceFileDTO);
                    if (string.IsNullOrWhiteSpace(OutputRsp.Errors) == false)
                    {
                        _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), OutputRsp.Errors, "ProcessPrnPayloadFile: rendering service returned an error for file " + sourceFile.Name);
                        await sourceFile.DeleteAsync(StorageDeleteOption.Default);
                        App.PostLiveTower(false, "Error: " + baseFileName);
                        return;
                    }
                    if (OutputRsp.OutputFileBytes.Length != OutputRsp.OutputFileSizeInBytes)
                    {
                        await sourceFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        App.PostLiveTower(false, "Rendering Error");
                        return;
                    }
                    if (App.aAutoSave)
                    {
                        App.PostLiveTower(true, "Extracting Data...");
                        Dictionary<int, Dictionary<string, string>>? ExtractedData_ = null;
                        try
                        {
                            ExtractedData_ = await DataExtraction.ExtractPrnData(sourceFile);
                        }
                        catch (Exception)
                        {
                        }

                        bool acquiredWorkingPass = sWorkingPassGate.TryAcquireForDirectIngest();
                        try
                        {
                            StorageFile NewOutputFile = await aWorkingFolder.CreateFileAsync(OutputRsp.FileName, CreationCollisionOption.ReplaceExisting);
                            await FileIO.WriteBytesAsync(NewOutputFile, OutputRsp.OutputFileBytes);
                            await sourceFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                            App.PostLiveTower(true, "Associating Data...");
                            await HandleNewTifFileAsync(NewOutputFile, ExtractedData_);
                            App.PostLiveTower(false, "");
                            if (sourceFile.IsAvailable)
                            {
                                try
                                {
                                    await sourceFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        finally
                        {
                            if (acquiredWorkingPass)
                                sWorkingPassGate.ReleaseDirectIngest();
                        }
                    }
                    else
                    {
                        if (mWatchFolder == null)
                        {
                            mWatchFolder = await ConfigService.GetWatchFolder();
                        }
                        if (mWatchFolder == null)
                        {
                            App.PostLiveTower(false, "Inbox Error");
                            return;
                        }
                        StorageFile NewOutputFile_ = await mWatchFolder.CreateFileAsync(OutputRsp.FileName, CreationCollisionOption.ReplaceExisting);
                        await FileIO.WriteBytesAsync(NewOutputFile_, OutputRsp.OutputFileBytes);
                        App.PostLiveTower(false, "");
                    }
                    OutputRsp = null;
                }
                catch (System.Exception ex)
                {
                    sErrMsg = ex.Message;
                }
                if (string.IsNullOrWhiteSpace(sErrMsg) == false || App.aDebug)
                {
                    _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Render.ToString(), sErrMsg, "ProcessPrnPayloadFile: calling the rendering service and handling the result for file " + sourceFile.Name);
                }
            }
        }

        /// <summary>
        /// Handle new TIF file creation event from our main files watcher (since TIF watcher was removed, TIF files only come from phone captures - or if FU or user triggered phone render)
        /// </summary>
        /// <param name="newTifFile"></param>
        /// <returns></returns>
        static async Task HandleNewTifFileAsync(StorageFile newTifFile, Dictionary<int, Dictionary<string, string>> ExtractedData = null)
        {
            // for Tif files we want to rename first if not renamed...this could happen if capture was started in this app (not REK or Solo)
            if (ExtractedData != null)
            {
                try
                {
                    var datastr = string.Join("_", new string[]{ExtractedData[1]["lastname"], ExtractedData[1]["firstname"], ExtractedData[1]["dob"], ExtractedData[1]["emrid"], ExtractedData[1]["eye"], ExtractedData[1]["capturedate"] });
                    datastr += "_-extracted-_";
                    string workingKey = WorkingFileKey.Of(newTifFile.Name);
                    await newTifFile.RenameAsync(datastr + newTifFile.FileType, NameCollisionOption.ReplaceExisting);
                    TrackWorkingFileRename(workingKey, newTifFile);
                }
                catch (Exception)
                {
                }
            }
            // Check the TIF page count here...because we may wish to fire off a data ingest job (with the ExtractedData...) to split out pages
            uint pgcnt = 1;
            try
            {
                using (IRandomAccessStream tifStream = await newTifFile.OpenAsync(Windows.Storage.FileAccessMode.Read))
                {
                    pgcnt = (await BitmapDecoder.CreateAsync(BitmapDecoder.TiffDecoderId, tifStream)).FrameCount;
                }
                if (pgcnt > 1)
                {
                    if (ExtractedData != null)
                        ExtractedData[1].Add("todo_split", "true");
                    else
                    {
                        ExtractedData = new Dictionary<int, Dictionary<string, string>>();
                        var splitData = new Dictionary<string, string>();
                        splitData["todo_split"] = "true";
                        ExtractedData.Add(1, splitData);
                    }
                }
            }
            catch (Exception ex)
            {
                var st = "Unable to read TIF file pages";
                // Log to telemetry with exception details
                App.LogTelemetry(st, ex);
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.FileSystem.ToString(), st, st);
            }
            await HandleNewImgFileAsync(newTifFile, ExtractedData).ConfigureAwait(false);
        }

        /// <summary>
        /// Handle new XML file creation event from our main files watcher. We may now send this to a "XML Processor" that runs through the main render processing chain, since now a data extraction is expected in all cases since data should exist in xml files that data templates were inserted into...or maybe we call data extraction from data processor.
        /// </summary>
        /// <param name="newXmlFile"></param>
        /// <returns></returns>
        static async Task<Dictionary<int, Dictionary<string, string>>> HandleNewXmlFileAsync(StorageFile newXmlFile)
        {
            Dictionary<int, Dictionary<string, string>> sDataDic;
            sDataDic = await DataExtraction.ParseXml(newXmlFile);

            if (sDataDic != null)
            {
                // Clean up source file
                await newXmlFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return sDataDic;  // will be collected in caller, each sDataDic is a page but could be back to back walkins for a day so we pass all of them back in owner order to be processed
            }
            else
            {
                await newXmlFile.DeleteAsync(StorageDeleteOption.Default);
            }
            return null;
        }
    }
}
