/*
 * Button handlers for the device and folder settings page. Saving a device reading profile
 * combines the combo boxes with the filename layout held in page fields
 * (mOpaqueLegacyDeviceTemplate, mDeviceTemplateParts, mDeviceTemplateDelimiter), which other page
 * code fills in. Device setup builds a share script, writes it to a folder the user picks, and
 * records the shared path. The re-import, export and import handlers run a folder picker inside a
 * named UI section and hand the result to import/transfer services. Setting a default device
 * stores it per signed-in user and refreshes the sorted device list.
 */
using CSJ2K;
using LORVIDEX.Core.Ingest;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo
{
  public sealed partial class ConfigPage : Page
  {
    /// <summary>
    /// Saves the profile by one of two routes. If a legacy template is loaded, it is stored as
    /// given and the layout editor is ignored. Otherwise the editor parts are checked and turned
    /// into a template first.
    /// </summary>
    private async void btnSaveInterpretation_Click(object sender, RoutedEventArgs e)
    {
      var sourceKey = GetSelectedDeviceProfileSourceKey();
      if (string.IsNullOrWhiteSpace(sourceKey))
      {
        await Utils.ShowSimpleDialogAsync("Select a device first.", "Reading profile");
        return;
      }

      // The legacy template goes through CloneDeviceFilenameTemplate without checking delimiter or
      // trailing parts, so a template the editor cannot represent is kept as it was.
      if (mOpaqueLegacyDeviceTemplate != null)
      {
        using (App.EnterUiSection("ConfigPage.DeviceProfile.Save"))
        {
          // Combo mapping: NoPatientBehavior index 2 means HoldForOpenPatient and any other index
          // means SendToUnsaved. SetByUser is false only at index 0 or below, so index 0 stores
          // the default as not chosen. Math.Max turns a missing selection (-1) into web-push value
          // 0.
          DeviceInterpretationProfileService.UpsertProfile(new DeviceInterpretationProfile
          {
            SourceKey = sourceKey,
            NameOrder = cmbDeviceNameOrder.SelectedIndex == (int)DeviceNameOrder.Swapped
              ? DeviceNameOrder.Swapped : DeviceNameOrder.Standard,
            IdDomainLabel = txtDeviceIdDomain.Text,
            DobPolicy = cmbDeviceDobPolicy.SelectedIndex == (int)DeviceDobPolicy.ReviewQueue
              ? DeviceDobPolicy.ReviewQueue : DeviceDobPolicy.Placeholder,
            NoPatientBehavior = cmbDeviceNoPatientBehavior.SelectedIndex == 2
              ? NoPatientBehavior.HoldForOpenPatient : NoPatientBehavior.SendToUnsaved,
            NoPatientBehaviorSetByUser = cmbDeviceNoPatientBehavior.SelectedIndex > 0,
            UnassignedWebPush = (UnassignedWebPush)Math.Max(0, cmbDeviceUnassignedWebPush.SelectedIndex),
            FilenameTemplate = CloneDeviceFilenameTemplate(mOpaqueLegacyDeviceTemplate),
          });
        }
        DeviceProfileSuggestionCard.Visibility = Visibility.Collapsed;
        ShowToast("Saved how " + (mSelectedInterpretationDevice?.Name ?? "this device") + " files are read.");
        return;
      }

      // Rejects a layout whose last part is the skip marker. An empty parts list passes this
      // check.
      if (mDeviceTemplateParts.Count > 0
          && string.Equals(mDeviceTemplateParts[mDeviceTemplateParts.Count - 1], DeviceTemplateSkipField,
              StringComparison.Ordinal))
      {
        await Utils.ShowSimpleDialogAsync(
            "A skipped part at the end does not change how this file name is read. Remove it, or add another patient detail after it.",
            "File name layout");
        return;
      }

      // Keys keep each part's original index, so skipped parts leave gaps. For example, parts
      // [skip, " First", "LAST"] become {1:"first", 2:"last"}.
      var patientFieldsByPosition = new Dictionary<int, string>();
      for (var part = 0; part < mDeviceTemplateParts.Count; part++)
      {
        var field = mDeviceTemplateParts[part];
        if (!string.Equals(field, DeviceTemplateSkipField, StringComparison.Ordinal))
        {
          patientFieldsByPosition[part] = field.Trim().ToLowerInvariant();
        }
      }
      DeviceFilenameTemplate fileNameTemplate = null;
      // With no parts and no delimiter, the template stays null and the profile is saved without a
      // filename layout.
      if (mDeviceTemplateParts.Count > 0 || !string.IsNullOrEmpty(mDeviceTemplateDelimiter))
      {
        // Any part, even a skipped one, needs a delimiter before a template can be built.
        if (string.IsNullOrEmpty(mDeviceTemplateDelimiter))
        {
          await Utils.ShowSimpleDialogAsync("Choose what separates the file name parts.", "File name layout");
          return;
        }
        // A layout made only of skipped parts has no patient field to read, so it is refused.
        if (patientFieldsByPosition.Count == 0)
        {
          await Utils.ShowSimpleDialogAsync("Add at least one patient detail to the file name layout.",
              "File name layout");
          return;
        }
        fileNameTemplate = new DeviceFilenameTemplate
        {
          Delimiter = mDeviceTemplateDelimiter,
          PositionToField = patientFieldsByPosition,
        };
      }
      // Fields are mapped the same way as in the legacy branch. Only FilenameTemplate differs.
      using (App.EnterUiSection("ConfigPage.DeviceProfile.Save"))
      {
        DeviceInterpretationProfileService.UpsertProfile(new DeviceInterpretationProfile
        {
          SourceKey = sourceKey,
          NameOrder = cmbDeviceNameOrder.SelectedIndex == (int)DeviceNameOrder.Swapped
            ? DeviceNameOrder.Swapped : DeviceNameOrder.Standard,
          IdDomainLabel = txtDeviceIdDomain.Text,
          DobPolicy = cmbDeviceDobPolicy.SelectedIndex == (int)DeviceDobPolicy.ReviewQueue
            ? DeviceDobPolicy.ReviewQueue : DeviceDobPolicy.Placeholder,
          NoPatientBehavior = cmbDeviceNoPatientBehavior.SelectedIndex == 2
            ? NoPatientBehavior.HoldForOpenPatient : NoPatientBehavior.SendToUnsaved,
          NoPatientBehaviorSetByUser = cmbDeviceNoPatientBehavior.SelectedIndex > 0,
          UnassignedWebPush = (UnassignedWebPush)Math.Max(0, cmbDeviceUnassignedWebPush.SelectedIndex),
          FilenameTemplate = fileNameTemplate,
        });
      }
      // After either save route, the suggestion card is hidden so it no longer offers a profile
      // for this device.
      DeviceProfileSuggestionCard.Visibility = Visibility.Collapsed;
      ShowToast("Saved how " + (mSelectedInterpretationDevice?.Name ?? "this device") + " files are read.");
    }

    /// <summary>
    /// Writes a setup script for one device. DeviceSetupTargetAsync supplies the share path and an
    /// optional note, and a null result stops here with nothing written.
    /// </summary>
    private async void btnSetupDevice_Click(object sender, RoutedEventArgs e)
    {
      var device = DeviceOf(sender);
      if (device == null)
      {
        return;
      }

      var target = await DeviceSetupTargetAsync(device);
      if (target == null)
      {
        return;
      }

      var sharePath = target.SharePath;
      // A machine without a configured letter is given one, which is kept from then on.
      var driveLetter = DeviceShareSetupScript.NormalizeDriveLetter(device.DriveLetter);
      if (driveLetter == null)
      {
        driveLetter = "U";
        device.DriveLetter = driveLetter;
      }
      // A blank user yields an empty string, which telemetry reports as signInSet False.
      var deviceUser = (txtDriveUser.Text ?? string.Empty).Trim();
      var fileName = DeviceShareSetupScript.FileNameFor(device.Name);
      string script;
      // A user value the builder rejects is shown on the device through SetupNote, and no picker
      // opens. A default "U" letter assigned above still stays on the device.
      try
      {
        script = DeviceShareSetupScript.BuildDeviceScript(device.Name, sharePath, driveLetter, deviceUser);
      }
      catch (ArgumentException badUser)
      {
        device.SetupNote = badUser.Message;
        return;
      }
      // The "*" filter is added because a FolderPicker needs at least one file type entry before
      // it can be shown.
      var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.Desktop };
      picker.FileTypeFilter.Add("*");
      var saveFolder = await picker.PickSingleFolderAsync();
      if (saveFolder == null)
      {
        return; // Declined: nothing changed.
      }

      try
      {
        await DriveMgr.WriteScriptAsync(saveFolder, fileName, script);
        // The handed-out path is recorded only after the script write succeeds, so a failed write
        // leaves it unchanged.
        DeviceSharingService.SetHandedOutPath(device.Id, sharePath);
        device.SetupNote = $"Saved {fileName} to {saveFolder.Path}. "
            + $"Place it on the {device.Name} computer and double-click it." +
            (target.Note == null ? string.Empty : " " + target.Note);
        App.LogTelemetry("DeviceSetupScriptSaved", null, new Dictionary<string, string>
        {
          ["device"] = device.Name ?? string.Empty,
          ["share"] = sharePath,
          ["driveLetter"] = driveLetter,
          ["signInSet"] = (deviceUser.Length > 0).ToString(),
          ["savedTo"] = saveFolder.Path ?? string.Empty,
        }, null);
        // Show the folder the script was saved to.
        await Windows.System.Launcher.LaunchFolderAsync(saveFolder);
      }
      catch (Exception ex)
      {
        // The note gives only the exception type name. The message goes to the config error log.
        device.SetupNote = $"Could not save {fileName} to {saveFolder.Path} ({ex.GetType().Name}).";
        await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), ex.Message, "Failed to save the device setup script");
      }
    }

    /// <summary>
    /// The clicked button's DataContext must be a Device, or the cast throws before the try block.
    /// The transfer and the reminder dialog both start without being awaited, and the folder is
    /// returned so InUiSection completes once the picker closes.
    /// </summary>
    private async void btnReImport_Click(object sender, RoutedEventArgs e)
    {
      var thisDevice = (Device)((Button)e.OriginalSource).DataContext;
      try
      {
        await InUiSection("ConfigPage.Folders.PickDeviceExport", async () =>
        {
          var folder = await PickExportFolderAsync();
          if (folder != null)
          {
            _ = ImportFolder.TransferLocatesAsync(thisDevice.Id, folder.Path, folder);
            _ = Utils.ShowSimpleDialogAsync("Don't forget to place the .packFile in the target folder.\n\n" +
                "Reimporting a large set of images can take some time. You may want to clear " +
                "out your old import folder after the reimporting has made extra copies.", "Reimporting");
          }
          return folder;
        });
      }
      catch
      {
      }
    }
    /// <summary>
    /// After a successful pick, if pass-through export is off, it is switched on, saved as
    /// "exportpass", and the handler is called again so the picker reopens. On that second run the
    /// flag is already set, so it does not repeat.
    /// </summary>
    private async void btnOpenExportSettings_Click(object sender, RoutedEventArgs e)
    {
      var thisFolder = (ImportFolder)((Button)e.OriginalSource).DataContext;
      try
      {
        var folder = await InUiSection("ConfigPage.Folders.PickImportExport", async () =>
        {
          var picked = await PickExportFolderAsync();
          if (picked != null)
          {
            // The transfer runs in the background. Its failures do not reach the catch below.
            _ = ImportFolder.TransferSettingsAsync(thisFolder.Id, picked.Path, picked);
          }
          return picked;
        });

        if (folder != null)
        {
          if (!App.aExportPassThrough)
          {
            App.aExportPassThrough = true;
            await Utils.ShowSimpleDialogAsync("Pass-Through Export Enabled", "Export setting changed");
            mAppSettings.Values["exportpass"] = "true";
            btnOpenExportSettings_Click(sender, e);
          }
        }
      }
      catch
      {
      }
    }
    /// <summary>
    /// Picks a folder and sets it as the device's shared path. If the picker is cancelled, folder
    /// is null, and the exception from reading folder.Path is absorbed by the empty catch, so the
    /// device keeps its current path.
    /// </summary>
    private async void btnOpenImportSettings_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var thisDevice = (Device)((Button)e.OriginalSource).DataContext;
        var folder = await InUiSection("ConfigPage.Folders.PickDeviceImport", () =>
            new FolderPicker { SuggestedStartLocation = PickerLocationId.Desktop }.PickSingleFolderAsync().AsTask());
        await RefreshDeviceSharedPath(thisDevice, folder.Path, folder.Name);
      }
      catch (Exception)
      {
      }
    }
    #region Device Setup
    /// <summary>
    /// Needs both a signed-in user name from the Auth0 profile and a Device DataContext. Otherwise
    /// nothing happens and no dialog is shown.
    /// </summary>
    private async void btnSetAsDefaultDevice_Click(object sender, RoutedEventArgs e)
    {
      var thisDevice = ((Button)sender).DataContext as Device;
      var strUserName = App.aAuth0User?.Profile["name"]?.ToString();

      if (!string.IsNullOrEmpty(strUserName) && thisDevice != null)
      {
        using (App.EnterUiSection("ConfigPage.Devices.SetDefault"))
        {
          var deviceId = thisDevice.Id.ToString();
          UserSettingsHelper.SetDefaultDevice(strUserName, deviceId);
          // The list is rebuilt from StorageMgr sorted by name and unbound. ApplyDeviceListFilter
          // then runs against that fresh collection so the default device is shown.
          mDevices = new ObservableCollection<Device>(StorageMgr.Instance.Devices.OrderBy(x => x.Name));
          listViewDevices.ItemsSource = null;
          ApplyDeviceListFilter();
        }
        // The confirmation dialog is awaited only after the UI section has been left.
        await Utils.ShowSimpleDialogAsync($"Set {thisDevice.Name} as your default device.", "Default Saved");
      }
    }
    #endregion
  }
}
