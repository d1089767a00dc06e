using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Must include these lines
using Windows.ApplicationModel;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using LORVIDEX.Core;

using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using System.Threading.Tasks;
namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
		/// <summary>"Also send the EyeSuite trend printouts (cluster and polar)" was changed.</summary>
		private void EyeSuiteAlsoSendClusterTrends_Changed(object sender, RoutedEventArgs e)
		{
			if (mEyeSuiteHydrating) return;
			bool checked_ = chkEyeSuiteAlsoSendClusterTrends.IsChecked == true;
			using (App.EnterUiSection("ConfigPage.EyeSuite.ClusterTrendsSetting")) EyeSuiteConnectorService.AlsoSendClusterTrends = checked_;
			SetEyeSuiteCardNote(checked_
				? "EyeSuite's cluster and polar trend printouts now go too: one each per patient and program, when an eye has 3 or more exams."
				: "EyeSuite's cluster and polar trend printouts are not sent.");
		}

		/// <summary>"Also send the EyeSuite Series printout" was changed.</summary>
		private void EyeSuiteAlsoSendSeries_Changed(object sender, RoutedEventArgs e)
		{
			if (mEyeSuiteHydrating) return;
			bool checked_ = chkEyeSuiteAlsoSendSeries.IsChecked == true;
			using (App.EnterUiSection("ConfigPage.EyeSuite.SeriesSetting")) EyeSuiteConnectorService.AlsoSendSeries = checked_;
			SetEyeSuiteCardNote(checked_
				? (EyeSuiteConnectorService.SeriesLayoutConfirmed
					? "EyeSuite's Series printout now goes too: one per patient and program, re-sent whole after each new exam, when an eye has 3 or more exams."
					: "EyeSuite's Series printout is switched on but waits: confirm the EyeSuite series settings on the card (the box under this switch).")
				: "EyeSuite's Series printout is not sent.");
		}

		/// <summary>"We're all using the same EyeSuite series settings" was changed.</summary>
		private void EyeSuiteSeriesLayoutConfirmed_Changed(object sender, RoutedEventArgs e)
		{
			if (mEyeSuiteHydrating) return;
			bool checked_ = chkEyeSuiteSeriesLayoutConfirmed.IsChecked == true;
			using (App.EnterUiSection("ConfigPage.EyeSuite.SeriesLayoutSetting")) EyeSuiteConnectorService.SeriesLayoutConfirmed = checked_;
			SetEyeSuiteCardNote(checked_
				? "Series settings confirmed as the defaults: EyeSuite's Series printout goes when its switch is on."
				: "Series settings not confirmed: EyeSuite's Series printout waits, even with its switch on.");
		}

		/// <summary>
		/// "Delete the EyeSuite printouts already here…": find EyeSuite's clearly named printouts already sitting in each
		/// mirror's report folder (the connectors' signatures, never a patient's own), show the list, and only after
		/// "Delete them" remove them — and EyeSuite's paired copies in the backup folder — moving any EyeSuite manifest
		/// beside one of them along to the backup too (it names the printout, and every report file lives in the backup
		/// while the live one is empty). Nothing else is touched.
		/// </summary>
		private async void ClearEyeSuitePrintouts_Click(object sender, RoutedEventArgs e)
		{
			btnClearEyeSuitePrintouts.IsEnabled = false;
			btnEyeSuiteDetach.IsEnabled = false;
			try
			{
				// Make sure both connectors have been through their boot self-check before looking, so a wounded one isn't passed over.
				await EnsureEyeSuiteConnectorStartedAsync("ConfigPage.ClearEyeSuitePrintouts");
				if (!EyeSuiteConnectorService.IsRunningIfCreated) EyeSuiteConnectorService.EnsureStarted();
				else EyeSuiteConnectorService.Instance.RequestRescan("Fill this report again when EyeSuite's printouts need to be cleaned up.");
				await EyeSuiteConnectorService.Instance.WaitUntilSettledAsync(TimeSpan.FromSeconds(15));

				EyeSuiteConnectorService.ClearOwnPrintoutsPlan plan = await EyeSuiteConnectorService.Instance.PlanClearingOwnPrintoutsAsync();
				if (plan.Items.Count == 0)
				{
					await ShowDeleteEyeSuitePrintoutsPlanAsync(plan, 0);
				}
				else
				{
					ContentDialog dialog = new ContentDialog
					{
						Title = "Delete EyeSuite's printouts already here?",
						Content = "EyeSuite printed these " + plan.Items.Count.ToString("N0") + " copies before DradeZa took over — they're clearly named for an optical mirror, and every manifest names who it belongs to — and moves them to the backup folder, where anything in your report folder that isn't your own stops being stored and goes to the backup folder instead. Nothing of yours is touched, and they're not deleted before the backup copies are confirmed. If EyeSuite is still running, its connector recreates its printouts a few moments later (a recreated copy is what you saw before, not a failure). Send them again afterwards any time with the button on the suite's own card.",
						PrimaryButtonText = "Delete them",
						SecondaryButtonText = "Leave them",
						DefaultButton = ContentDialogButton.Secondary,
						XamlRoot = XamlRoot
					};
					if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
					await ShowDeleteEyeSuitePrintoutsPlanAsync(plan, await EyeSuiteConnectorService.Instance.ClearOwnPrintoutsAsync(plan));
				}

				// Refresh the two informational lines so the count and last result read what's true now.
				if (EyeSuiteConnectorService.IsRunningIfCreated) EyeSuiteConnectorService.Instance.RequestRescan("DradeZa cleaned up EyeSuite's printouts it found here.");
				else EyeSuiteConnectorService.Instance.RequestRescan("DradeZa cleaned up EyeSuite's printouts it found here.");
				await EyeSuiteConnectorService.Instance.WaitUntilSettledAsync(TimeSpan.FromSeconds(5));
				await RefreshEyeSuiteUiAsync();
			}
			finally
			{
				btnClearEyeSuitePrintouts.IsEnabled = true;
				btnEyeSuiteDetach.IsEnabled = true;
			}
		}

		/// <summary>"The EyeSuite printouts here don't look like EyeSuite's" vs "DradeZa can't bring them in": sign "Detach these files", recorded only once they're in the right folder (a file DradeZa could not move isn't recorded); "Re-find" keeps the listing honest; "Replace them" brings fresh copies in afterwards.</summary>
		private async void EyeSuiteConfirmOffice_Click(object sender, RoutedEventArgs e)
		{
			await ConfirmEyeSuiteOfficeAsync();
		}

		private async Task<bool> ConfirmEyeSuiteOfficeAsync()
			// Detach clean copies into the backup folder (a file the backup already has is only counted, never replaced); the live folder then holds no extra files. On success the button offers to bring EyeSuite's reports in once, now that the folder is clean.
		{
			// ---- Attachment: detach the extra files into the suite's own zipped backup folder ----
			if (EyeSuiteConnectorService.Instance.Attention == EyeSuiteConnectorService.PrintoutsAttention.ExtraFiles)
			{
				ContentDialog since = new ContentDialog { Title = "Attach these printouts?", Content = "DradeZa has had these printouts since 2026 without anyone attaching them, so they are sent with every nightly backup now, one zip file per printout, named by the patient's name, ID and birthdate. Only the printouts DradeZa put there are attached; anything else in this folder stays where it is.", PrimaryButtonText = "Attach them (these printouts only)", SecondaryButtonText = "Not now", DefaultButton = ContentDialogButton.Secondary, XamlRoot = XamlRoot };
				if (await since.ShowAsync() != ContentDialogResult.Primary) return false;
				EyeSuiteConnectorService.DetachOutcome reversed = await EyeSuiteConnectorService.Instance.DetachExtraFilesWithConfirmationAsync();
				ContentDialog reattached = new ContentDialog { Title = "Attachment reversed", Content = (reversed.Locked ? reversed.Detail : reversed.Moved + " of " + reversed.Found + " files are back in the suite's own folder" + (reversed.Missing > 0 ? "; " + reversed.Missing + " could not be moved" + (reversed.Detail != null ? ": " + reversed.Detail : ".") : ".")) + (reversed.Moved > 0 ? " This stops the nightly zip from carrying the printouts, but a backup already made keeps them until the prune drops that night's backup." : string.Empty), CloseButtonText = "OK", XamlRoot = XamlRoot };
				await reattached.ShowAsync();
				return false;
			}
			string chosen = await ChooseOutsideTheSuiteFolderAsync();
			if (chosen == null) return false;
			EyeSuiteConnectorService.DetachOutcome attachment = await EyeSuiteConnectorService.Instance.MoveExtraFilesAwayAsync(chosen);
			ContentDialog attachReport = new ContentDialog { Title = "Attachment", Content = "Moved " + attachment.Moved + " of " + attachment.Found + " files to the suite's own backup folder" + (attachment.Missing > 0 ? "; " + attachment.Missing + " could not be moved" + (attachment.Detail != null ? ": " + attachment.Detail : ".") : ".") + (attachment.Moved > 0 && attachment.Looks == EyeSuiteConnectorService.PrintoutLooks.EyeSuitePrintout ? " They are the same copies as EyeSuite's own printouts ticked through as sent, so the suite's backup has them." : attachment.Moved > 0 ? " They are DradeZa's printouts (those owned by another optical mirror connector), so the nightly backup zips each with the patient's ID." : string.Empty), CloseButtonText = "OK", XamlRoot = XamlRoot };
			await attachReport.ShowAsync();
			// The detach updates its own records, so a fresh copy recognises the moved files; a library already had ticks (records) that no longer match, with "the library's own instructions as the reason" as the suite's last word.
			EyeSuiteSendState state = EyeSuiteConnectorService.Instance.SendState;
			if (state != null && state.OutputLocked)
				EyeSuiteConnectorService.Instance.RequestRescan("DradeZa moved the printouts that were here to the suite's own backup folder.");
			OfferEyeSuiteConfirm();
			return true;
		}

		/// <summary>"What's waiting for you": load and show the bounded held-item list for EyeSuite's cloud on demand.</summary>
		private async void EyeSuiteShowHeld_Click(object sender, RoutedEventArgs e)
		{
			btnEyeSuiteShowHeld.IsEnabled = false;
			btnEyeSuiteDetach.IsEnabled = false;
			btnConfirmEyeSuiteOffice.IsEnabled = false;
			btnEyeSuiteShowPages.IsEnabled = false;
			foreach (Button button in EyeSuiteWindowButtons()) button.IsEnabled = false;
			try
			{
				txtEyeSuiteHeldDetail.Text = "Loading what's waiting…";
				await ShowEyeSuiteBrowseFromTourAsync(EyeSuiteBrowseFilter.HeldBack);
			}
			finally
			{
				btnEyeSuiteShowHeld.IsEnabled = true;
				btnEyeSuiteDetach.IsEnabled = true;
				btnConfirmEyeSuiteOffice.IsEnabled = true;
				btnEyeSuiteShowPages.IsEnabled = true;
				UpdateEyeSuiteBrowseEnabled();
			}
		}

		/// <summary>Start the suite's connector on demand.</summary>
		private static async Task EnsureEyeSuiteConnectorStartedAsync(string source)
		{
			if (!App.aEyeSuiteConnectorEnabled)
			{
				App.aEyeSuiteConnectorEnabled = true;
				App.SaveMyAppData();
			}
			if (!StorageMgr.CheckIfAuthenticated()) return;
			EyeSuiteConnectorService.EnsureStarted();
		}

		/// <summary>Show the connection problem under the status line, or hide the line when there is none.</summary>
		private void ShowEyeSuiteProblem(string text)
		{
			txtEyeSuiteProblem.Text = text ?? string.Empty;
			txtEyeSuiteProblem.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>The problem sentence for a health state, with the stop reason and the time of the next try when there is one.</summary>
		private static string EyeSuiteProblemSentence(EyeSuiteConnectorService service, string health)
		{
			string sentence = EyeSuiteConnectorService.SentenceFor(health);
			if (service.ConnectionNeedsAttention && !string.IsNullOrEmpty(service.ConnectionAttentionReason))
				sentence = "DradeZa stopped trying EyeSuite's database on its own. " + service.ConnectionAttentionReason;
			DateTime? nextAttempt = service.NextConnectAttemptUtc;
			if (nextAttempt.HasValue && EyeSuiteConnectorService.IsFailureState(health))
			{
				DateTime nextLocal = nextAttempt.Value.ToLocalTime();
				sentence += nextLocal > DateTime.Now ? " Next try at " + nextLocal.ToString("t", CultureInfo.CurrentCulture) + "; press Test connection to try now." : " Trying again now.";
			}
			return sentence;
		}

		/// <summary>Open the advanced page once per new failure state, when that state is one only the advanced settings can fix.</summary>
		private void OpenEyeSuiteAdvancedForProblem(string failureState)
		{
			if (string.Equals(failureState, mEyeSuiteLastProblemState, StringComparison.Ordinal)) return;
			mEyeSuiteLastProblemState = failureState;
			if (failureState == null) return;
			foreach (EyeSuiteConnectionProblem problem in new[] { EyeSuiteConnectionProblem.PcNotFound, EyeSuiteConnectionProblem.AccessDenied, EyeSuiteConnectionProblem.DatabaseMissing, EyeSuiteConnectionProblem.PcNotAllowed, EyeSuiteConnectionProblem.ServerNotSupported, EyeSuiteConnectionProblem.CannotReach })
			{
				if (string.Equals(EyeSuiteConnectionAdvice.StateOf(problem), failureState, StringComparison.Ordinal))
				{
					ShowEyeSuiteAdvanced(true);
					return;
				}
			}
		}

		/// <summary>EyeSuite's work in plain English, one line per part: exams and printouts, what's sent and waiting, what's held and why, and the send counts.</summary>
		private static string EyeSuiteDetailsText(EyeSuiteConnectorService service, EyeSuitePlanCounts plan, int chartHeld, int notSupported)
		{
			if (plan.Exams == 0) return null;
			CultureInfo culture = CultureInfo.CurrentCulture;
			List<string> lines = new List<string>();
			lines.Add(plan.Exams.ToString("N0", culture) + " visual fields in EyeSuite · " + plan.Units.ToString("N0", culture) + " printouts (" + plan.BothEyesUnits.ToString("N0", culture) + " both eyes, " + plan.StandardUnits.ToString("N0", culture) + " single eye" + (plan.EyePageUnits > 0 ? ", " + plan.EyePageUnits.ToString("N0", culture) + " eye pages" : string.Empty) + (plan.TrendUnits > 0 ? ", " + plan.TrendUnits.ToString("N0", culture) + " trend printouts" : string.Empty) + ")");
			lines.Add(plan.AlreadySent.ToString("N0", culture) + " in DradeZa · " + (plan.TodayPending + plan.HistoryPending).ToString("N0", culture) + " waiting to send" + (plan.WaitingForFellowEye > 0 ? " · " + plan.WaitingForFellowEye.ToString("N0", culture) + " waiting for the other eye" : string.Empty) + (plan.OutsideHistoryWindow > 0 ? " · " + plan.OutsideHistoryWindow.ToString("N0", culture) + " older than 'Also bring in exams from'" : string.Empty) + (plan.HistoryPaused > 0 ? " · " + plan.HistoryPaused.ToString("N0", culture) + " paused" : string.Empty));
			List<string> held = new List<string>();
			int noName = plan.HeldFor(EyeSuiteHoldReason.MissingLastName) + plan.HeldFor(EyeSuiteHoldReason.MissingFirstName);
			int noBirthDate = plan.HeldFor(EyeSuiteHoldReason.MissingOrInvalidBirthDate);
			int deleted = plan.HeldFor(EyeSuiteHoldReason.PatientDeleted) + plan.HeldFor(EyeSuiteHoldReason.ExamDeleted);
			if (noName > 0) held.Add(noName.ToString("N0", culture) + " no name in EyeSuite");
			if (noBirthDate > 0) held.Add(noBirthDate.ToString("N0", culture) + " no usable birth date");
			if (deleted > 0) held.Add(deleted.ToString("N0", culture) + " deleted in EyeSuite");
			if (chartHeld > 0) held.Add(chartHeld.ToString("N0", culture) + " chart in DradeZa not certain");
			int other = plan.HeldBack - noName - noBirthDate - deleted;
			if (other > 0) held.Add(other.ToString("N0", culture) + " other (see the table)");
			if (held.Count > 0) lines.Add("Held: " + string.Join(", ", held));
			if (notSupported > 0) lines.Add("Printout type not supported yet: " + notSupported.ToString("N0", culture));
			if (service.SentCount > 0L)
				lines.Add("Sent since DradeZa started: " + service.SentCount.ToString("N0", culture) + " (EyeSuite's own " + service.SentOwnCount.ToString("N0", culture) + " · recreated " + service.SentRecreatedCount.ToString("N0", culture) + ")");
			IReadOnlyDictionary<string, long> recreatedBecause = service.RecreatedBecauseCounts;
			if (recreatedBecause.Count > 0)
				lines.Add("Recreated because EyeSuite's own couldn't be read: " + string.Join(", ", recreatedBecause.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + " " + pair.Value.ToString("N0", culture))));
			if (service.OwnUnreadableCount > 0L)
				lines.Add("EyeSuite printout not a usable PDF (recreated) or unreadable (held): " + service.OwnUnreadableCount.ToString("N0", culture));
			if (service.OwnMismatchCount > 0L)
				lines.Add("EyeSuite printout not matching its manifest (held): " + service.OwnMismatchCount.ToString("N0", culture));
			return string.Join("\n", lines);
		}

		private static SolidColorBrush EyeSuiteGreenBrush => sEyeSuiteGreenBrush ?? (sEyeSuiteGreenBrush = new SolidColorBrush(Color.FromArgb(255, 159, 212, 159)));

		private static SolidColorBrush EyeSuiteAmberBrush => sEyeSuiteAmberBrush ?? (sEyeSuiteAmberBrush = new SolidColorBrush(Color.FromArgb(255, 240, 208, 128)));

		private static SolidColorBrush EyeSuiteRedBrush => sEyeSuiteRedBrush ?? (sEyeSuiteRedBrush = new SolidColorBrush(Color.FromArgb(255, 232, 160, 154)));

		private static SolidColorBrush EyeSuiteGreyBrush => sEyeSuiteGreyBrush ?? (sEyeSuiteGreyBrush = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160)));

		/// <summary>Wire the patient table once: its rows, the filter choices and the window buttons; later calls only ask for a reload.</summary>
		private void WireEyeSuiteTable()
		{
			if (listEyeSuitePatients == null) return;
			if (mEyeSuiteTableWired)
			{
				mEyeSuiteReloadWanted = mEyeSuiteListLoadedOnce;
				return;
			}
			mEyeSuiteTableWired = true;
			listEyeSuitePatients.ItemsSource = mEyeSuitePatients;
			mEyeSuiteFilterHydrating = true;
			foreach (EyeSuiteBrowseFilter filter in new[] { EyeSuiteBrowseFilter.Everything, EyeSuiteBrowseFilter.WaitingToSend, EyeSuiteBrowseFilter.HeldBack, EyeSuiteBrowseFilter.AlreadySent, EyeSuiteBrowseFilter.NotSentYet, EyeSuiteBrowseFilter.Failed })
				cmbEyeSuiteFilter.Items.Add(new ComboBoxItem { Content = EyeSuiteBrowse.FilterLabel(filter), Tag = filter });
			cmbEyeSuiteFilter.SelectedIndex = 0;
			mEyeSuiteFilterHydrating = false;
			ApplyEyeSuiteWindowButtons();
			UpdateEyeSuiteBrowseEnabled();
			txtEyeSuiteBrowseStatus.Text = EyeSuiteWaitingSentence();
		}

		/// <summary>Empty the table and cancel any page load, then show the given sentence in its place.</summary>
		private void ClearEyeSuiteRows(string sentence)
		{
			using (App.EnterUiSection("ConfigPage.EyeSuite.ListClear"))
			{
				if (mEyeSuitePageCts != null)
				{
					mEyeSuitePageCts.Cancel();
					mEyeSuitePageCts = null;
				}
				mEyeSuitePageGeneration++;
				mEyeSuitePatients.Clear();
				mEyeSuiteRecheckDue.Clear();
				mEyeSuiteRecheckLooks.Clear();
				mEyeSuiteCloudByPatient.Clear();
				mEyeSuiteCheckingPatients.Clear();
				mEyeSuiteRefusals.Clear();
				mEyeSuiteListLoadedOnce = false;
				mEyeSuiteReloadWanted = false;
				mEyeSuiteLoadedVersion = -1;
				txtEyeSuitePage.Text = string.Empty;
				btnEyeSuitePrevPage.IsEnabled = false;
				btnEyeSuiteNextPage.IsEnabled = false;
				txtEyeSuiteBrowseStatus.Text = sentence;
			}
		}

		private static string EyeSuiteWaitingSentence()
		{
			if (!App.aEyeSuiteConnectorEnabled) return "Turn on 'Watch EyeSuite' above to fill this table.";
			if (!EyeSuiteConnectorService.IsRunningIfCreated) return "Fills once DradeZa has read EyeSuite's database (see the line above).";
			return "Loading EyeSuite's list…";
		}

		private void EyeSuiteLines_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
		{
			ItemsControl linesControl = sender as ItemsControl;
			if (linesControl == null) return;
			EyeSuitePatientVm patient = args.NewValue as EyeSuitePatientVm;
			linesControl.ItemsSource = patient?.Lines;
		}

		private void UnwireEyeSuiteChecks()
		{
			if (mEyeSuitePageCts != null)
			{
				mEyeSuitePageCts.Cancel();
				mEyeSuitePageCts = null;
			}
			mEyeSuiteCheckingPatients.Clear();
		}

		private void EyeSuiteList_PointerEntered(object sender, PointerRoutedEventArgs e)
		{
			mEyeSuitePointerOverList = true;
		}

		private void EyeSuiteList_PointerExited(object sender, PointerRoutedEventArgs e)
		{
			mEyeSuitePointerOverList = false;
		}

		private IEnumerable<Button> EyeSuiteWindowButtons()
		{
			return new[] { btnEyeSuiteWindowToday, btnEyeSuiteWindow7d, btnEyeSuiteWindow30d, btnEyeSuiteWindowAll };
		}

		/// <summary>Give the button of the chosen time window the accent style.</summary>
		private void ApplyEyeSuiteWindowButtons()
		{
			if (btnEyeSuiteWindowToday == null) return;
			string windowTag = OptosAdvanceBrowse.WindowTag(mEyeSuiteWindow);
			foreach (Button button in EyeSuiteWindowButtons())
			{
				bool chosen = string.Equals(button.Tag as string, windowTag, StringComparison.OrdinalIgnoreCase);
				button.Style = chosen && Application.Current.Resources.TryGetValue("AccentButtonStyle", out object accentStyle) ? accentStyle as Style : null;
			}
		}

		/// <summary>Enable the browse controls once there is a read to browse and no load is busy, and say why the table is empty.</summary>
		private void UpdateEyeSuiteBrowseEnabled()
		{
			if (btnEyeSuiteSearch == null) return;
			bool hasRead = EyeSuiteConnectorService.Instance.SnapshotVersion >= 0;
			bool free = !mEyeSuiteBrowseInFlight || mEyeSuiteBrowseQuiet;
			btnEyeSuiteSearch.IsEnabled = hasRead && free;
			btnEyeSuiteRefreshList.IsEnabled = hasRead && free;
			txtEyeSuiteSearch.IsEnabled = hasRead;
			cmbEyeSuiteFilter.IsEnabled = hasRead && free;
			foreach (Button button in EyeSuiteWindowButtons()) button.IsEnabled = hasRead && free;
			if (!hasRead && !mEyeSuiteBrowseInFlight && mEyeSuitePatients.Count == 0)
			{
				string dropSentence = App.aEyeSuiteConnectorEnabled ? EyeSuiteConnectorService.Instance.SnapshotDropSentence : null;
				txtEyeSuiteBrowseStatus.Text = dropSentence ?? (App.aEyeSuiteConnectorEnabled ? "Fills once DradeZa has read EyeSuite's database (see the line above)." : "Turn on 'Watch EyeSuite' above to fill this table.");
				return;
			}
			if (hasRead && !mEyeSuiteListLoadedOnce && !mEyeSuiteBrowseInFlight) txtEyeSuiteBrowseStatus.Text = "Loading EyeSuite's list…";
		}

		private void EyeSuiteSearch_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == Windows.System.VirtualKey.Enter)
			{
				e.Handled = true;
				_ = RunEyeSuiteListAsync(0, EyeSuiteListMode.Navigate);
			}
		}

		private void EyeSuiteShowPrintouts_Changed(object sender, RoutedEventArgs e)
		{
			mEyeSuiteShowPrintouts = chkEyeSuiteShowPrintouts == null || chkEyeSuiteShowPrintouts.IsChecked == true;
			Visibility linesVisibility = mEyeSuiteShowPrintouts ? Visibility.Visible : Visibility.Collapsed;
			foreach (EyeSuitePatientVm patient in mEyeSuitePatients) patient.LinesVisibility = linesVisibility;
		}

		/// <summary>True when the page lists the same patients, in the same order, as the table shows.</summary>
		private bool SamePatientOrder(EyeSuiteBrowsePage page)
		{
			if (page.Patients.Count != mEyeSuitePatients.Count) return false;
			for (int i = 0; i < page.Patients.Count; i++)
			{
				if (!string.Equals(page.Patients[i].Key, mEyeSuitePatients[i].Key, StringComparison.Ordinal)) return false;
			}
			return true;
		}
	}
}
