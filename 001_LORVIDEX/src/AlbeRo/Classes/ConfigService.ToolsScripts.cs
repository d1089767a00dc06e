using System;
using System.Collections.Generic;
using System.Web;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;


namespace AlbeRo.Classes {
	//Service for managing app configuration
	//Basically, handles local storage of configuration properties.
	public static partial class ConfigService {

		//Creates the share batch file and an instructions file in the Tools folder.
		public static async System.Threading.Tasks.Task CreateToolsFolderScripts(StorageFolder folder)
		{
			try
			{
				var subfolderNames = new List<string>();
				try
				{
					var devices = await GetDevicesAsync();
					if (devices != null)
					{
						foreach (var device in devices)
						{
							try
							{
								var subfolderName = Devices.DeviceNamesHelper.GetDefaultSubfolderName(device);
								if (!string.IsNullOrWhiteSpace(subfolderName))
								{
									subfolderNames.Add(subfolderName);
								}
							}
							catch (Exception) { /* skip bad device */ }
						}
					}
				}
				catch (Exception) { /* best effort - keep the names collected so far */ }

				//batch file that shares each device subfolder and root folder
				var root = await GetInboxRootFolder();
				await DriveMgr.GenerateShareSubFoldersScript(folder, root, subfolderNames);

				var instructions = "share-folders.bat: double-click it on this PC to share the device folders. Windows asks for admin." + Environment.NewLine +
					"Setup-<device>.cmd: in DradeZa, Config > Devices > Save setup script. Place it on that device's computer and double-click it." + Environment.NewLine +
					"ENABLE-DicomInbound.cmd: in DradeZa, Config > DICOM > Enable saves it here. Double-click it on this PC when a program on this PC (IMAGEnet, Optopol, an Optos Advance server) sends DICOM to DradeZa. Windows asks for admin. The field installer already runs it." + Environment.NewLine;

				//text file with instructions
				var instructionsFile = await folder.CreateFileAsync("instructions.txt", CreationCollisionOption.ReplaceExisting);
				await FileIO.WriteTextAsync(instructionsFile, instructions);
			}
			catch (Exception ex)
			{
				App.LogTelemetry("Tools folder scripts failed", ex);
			}
		}
	}
}
