/*
 * Two import flows on the configuration page, one for ImageNet rows and one for Optos Advance
 * visits, follow the same path: leave early while that source is already importing or nothing is
 * selected, ask the administrator about rows already in DradeZa, then set the source's in-flight
 * flag and disable browsing. The import runs inside a named UI section while a Progress callback
 * updates the matching row and a shared counter. A one-line summary replaces the status text, and
 * the finally block clears the flag and drops cached cloud presence. The flag is set only after
 * the dialog has settled the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;

namespace AlbeRo
{
	public sealed partial class ConfigPage : Page
	{
		// ===================================================================
		// ImageNet import
		// ===================================================================

		/// <summary>
		/// Import the selected ImageNet rows into DradeZa.  Rows that are
		/// already there are only imported again after the administrator says so;
		/// "Skip them" deselects the rows that came in another way.
		/// </summary>
		private async Task ImportImageNet5RowsAsync( List<ImageNet5ImageRowVm> selected )
		{
			if( this.mImageNet5ImportInFlight || selected == null || selected.Count == 0 )
				return;

			// InDradeZaAnySource counts both rows imported earlier and captures that reached
			// DradeZa another way, so the dialog covers both.
			Int32 alreadyThere = selected.Count( row => row.Item.InDradeZaAnySource );
			Boolean reimport = false;

			if( alreadyThere > 0 ) {
				ContentDialog dialog = new ContentDialog {
					Title = "Already in DradeZa",
					Content = new TextBlock {
						TextWrapping = TextWrapping.Wrap,
						Text = alreadyThere.ToString( CultureInfo.CurrentCulture ) + " of the " + selected.Count.ToString( CultureInfo.CurrentCulture ) + " selected are already in DradeZa (imported earlier, or the same capture came in another way). Import them again anyway? (OCT scans are converted again with the current settings; photos go through DradeZa's duplicate check.)"
					},
					PrimaryButtonText = "Import again",
					SecondaryButtonText = "Skip them",
					CloseButtonText = "Cancel",
					DefaultButton = ContentDialogButton.Secondary
				};

				ContentDialogResult choice = await dialog.ShowAsync();

				// None comes from the Cancel close button, so the whole import is abandoned and no
				// row's selection changes.
				if( choice == ContentDialogResult.None )
					return;

				reimport = choice == ContentDialogResult.Primary;

				if( !reimport ) {
					// Skip deselects only rows found in the cloud that were never imported here;
					// rows already imported stay selected and go to the import with reimport
					// false. Example: 5 selected, 3 in DradeZa, 1 of them AlreadyImported: 2 are
					// marked "(skipped)" and 3 rows remain.
					foreach( ImageNet5ImageRowVm row in selected.Where( r => !r.Item.AlreadyImported && r.Item.CloudPresence == ImageNet5CloudPresence.Present ) ) {
						row.IsSelected = false;
						row.InDradeZa = ConfigPage.DescribeImageNet5Imported( row.Item ) + " (skipped)";
					}

					selected = selected.Where( r => r.Item.AlreadyImported || r.Item.CloudPresence != ImageNet5CloudPresence.Present ).ToList();

					if( selected.Count == 0 ) {
						// The count shown is alreadyThere, not the number of rows deselected
						// above.
						this.txtImageNet5ImportStatus.Text = alreadyThere.ToString( CultureInfo.CurrentCulture ) + " skipped, nothing new to import.";
						this.UpdateImageNet5SelectionControls();
						return;
					}
				}
			}

			this.mImageNet5ImportInFlight = true;
			this.UpdateImageNet5BrowseEnabled();

			Int32 done = 0;

			this.txtImageNet5ImportStatus.Text = "Importing 0 of " + selected.Count.ToString( CultureInfo.CurrentCulture ) + "…";

			// ToDictionary needs every row to carry a distinct Item; a repeated Item throws here,
			// before the try block.
			Dictionary<ImageNet5BrowseItem, ImageNet5ImageRowVm> byItem = selected.ToDictionary( row => row.Item, row => row );
			// The Progress is created on the UI thread, so each outcome is shown there; done is a
			// captured local passed by ref, so the count carries over from one callback to the
			// next.
			Progress<ImageNet5ImportOutcome> progress = new Progress<ImageNet5ImportOutcome>( outcome => this.ShowImageNet5ImportProgress( outcome, byItem, selected.Count, ref done ) );

			try {
				// reimport tells the run what to do with rows already in DradeZa: true after
				// "Import again", false otherwise.
				ImageNet5ImportSummary summary = await ConfigPage.InUiSection( "ConfigPage.ImageNet.Import", () => this.RunImageNet5ImportAsync( selected, reimport, progress ) );

				// On a stopped run, any partial count is added so the administrator knows some
				// rows were already saved.
				if( !summary.Ok )
					this.txtImageNet5ImportStatus.Text = ( summary.FailureSentence ?? "The import stopped." )
						+ ( ( summary.Imported > 0 ) ? " " + summary.Imported.ToString( CultureInfo.CurrentCulture ) + " imported before it stopped." : String.Empty );
				else
					this.txtImageNet5ImportStatus.Text = summary.Imported.ToString( CultureInfo.CurrentCulture ) + " imported"
						+ ( ( summary.Skipped > 0 ) ? ", " + summary.Skipped.ToString( CultureInfo.CurrentCulture ) + " already there (skipped)" : String.Empty )
						+ ( ( summary.Failed > 0 ) ? ", " + summary.Failed.ToString( CultureInfo.CurrentCulture ) + " failed (see the row)" : String.Empty )
						+ ". They show in the gallery after the normal save.";
			}
			catch( Exception exception ) {
				// Only the exception's type name reaches the status line.
				this.txtImageNet5ImportStatus.Text = "Import failed (" + exception.GetType().Name + "). Send support log if it repeats.";
			}
			finally {
				// This runs after success, a stopped run or an exception; Distinct asks the
				// connector once per patient, not once per row.
				using( App.EnterUiSection( "ConfigPage.ImageNet.ImportDone" ) ) {
					foreach( String mrn in selected.Select( row => row.Item.Mrn ).Distinct() )
						ImageNet5ConnectorService.Instance.InvalidateCloudPresence( mrn );

					this.mImageNet5ImportInFlight = false;
					this.UpdateImageNet5BrowseEnabled();
					// The activity refresh is started but not awaited.
					this.RefreshImageNet5ActivityAsync();
					this.RefreshImageNet5Ui();
				}
			}
		}

		// ===================================================================
		// Optos Advance visit import
		// ===================================================================

		/// <summary>
		/// Import the selected Optos Advance visits through DradeZa's normal
		/// save.  Needs AutoSave; visits already copied are only imported again
		/// after the administrator says so.  The visit list is reloaded afterwards.
		/// </summary>
		private async Task ImportOptosAdvanceVisitsAsync( List<OptosAdvanceVisitVm> selected )
		{
			if( this.mOptosAdvanceImportInFlight || selected == null || selected.Count == 0 )
				return;

			// The AutoSave check comes before the dialog, so nothing is asked while it is off.
			if( !App.aAutoSave ) {
				this.txtOptosAdvanceImportStatus.Text = "Importing needs AutoSave turned on in DradeZa settings.";
				return;
			}

			// Rows with a null Row are never counted, deselected or removed; they always go to the
			// import.
			Int32 alreadyThere = selected.Count( row => row.Row != null && row.Row.AskBeforeImport );
			Boolean reimport = false;

			if( alreadyThere > 0 ) {
				ContentDialog dialog = new ContentDialog {
					Title = "Already in DradeZa",
					Content = new TextBlock {
						TextWrapping = TextWrapping.Wrap,
						Text = alreadyThere.ToString( CultureInfo.CurrentCulture ) + " of the " + selected.Count.ToString( CultureInfo.CurrentCulture ) + " selected visits are already in DradeZa (copied earlier by this PC, or the photos came in another way and this PC found them there). Import them again anyway? (They go through DradeZa's normal save.)"
					},
					PrimaryButtonText = "Import again",
					SecondaryButtonText = "Skip them",
					CloseButtonText = "Cancel",
					DefaultButton = ContentDialogButton.Secondary
				};

				ContentDialogResult choice = await dialog.ShowAsync();

				if( choice == ContentDialogResult.None )
					return;

				reimport = choice == ContentDialogResult.Primary;

				if( !reimport ) {
					// Unlike the ImageNet flow, every counted row is deselected and removed, so
					// the skipped count matches the rows dropped.
					foreach( OptosAdvanceVisitVm row in selected.Where( r => r.Row != null && r.Row.AskBeforeImport ) )
						row.IsSelected = false;

					selected = selected.Where( r => r.Row == null || !r.Row.AskBeforeImport ).ToList();

					if( selected.Count == 0 ) {
						this.txtOptosAdvanceImportStatus.Text = alreadyThere.ToString( CultureInfo.CurrentCulture ) + " skipped, nothing new to import.";
						this.UpdateOptosAdvanceSelectionControls();
						return;
					}
				}
			}

			this.mOptosAdvanceImportInFlight = true;
			this.UpdateOptosAdvanceBrowseEnabled();

			Int32 done = 0;

			this.txtOptosAdvanceImportStatus.Text = "Importing 0 of " + selected.Count.ToString( CultureInfo.CurrentCulture ) + "…";

			// Read once so the same source choice drives both the run and the invalidation in the
			// finally block.
			Boolean vantageImport = this.OptosVisitSourceIsVantage;
			// GroupBy with First keeps the first row when StudyDbId repeats instead of throwing;
			// for two rows with StudyDbId 7, byStudy[7] is the earlier one.
			Dictionary<Int32, OptosAdvanceVisitVm> byStudy = selected.GroupBy( row => row.StudyDbId ).ToDictionary( g => g.Key, g => g.First() );
			// Rows without a VisitKey are left out of this map and can only be matched through
			// byStudy.
			Dictionary<String, OptosAdvanceVisitVm> byKey = selected.Where( row => row.VisitKey != null ).GroupBy( row => row.VisitKey, StringComparer.Ordinal ).ToDictionary( g => g.Key, g => g.First(), StringComparer.Ordinal );
			// As in the ImageNet flow, done is shared by ref so the progress count accumulates
			// over all outcomes.
			Progress<OptosAdvanceImportOutcome> progress = new Progress<OptosAdvanceImportOutcome>( outcome => this.ShowOptosAdvanceImportProgress( outcome, byStudy, byKey, selected.Count, ref done ) );

			try {
				OptosAdvanceImportSummary summary = await ConfigPage.InUiSection( "ConfigPage.OptosVisits.Import", () => this.RunOptosAdvanceImportAsync( selected, reimport, vantageImport, progress ) );

				// A run that stops keeps its partial count in the message.
				if( !summary.Ok )
					this.txtOptosAdvanceImportStatus.Text = ( summary.FailureSentence ?? "The import stopped." )
						+ ( ( summary.Imported > 0 ) ? " " + summary.Imported.ToString( CultureInfo.CurrentCulture ) + " imported before it stopped." : String.Empty );
				else
					this.txtOptosAdvanceImportStatus.Text = summary.Imported.ToString( CultureInfo.CurrentCulture ) + " visits imported"
						+ ( ( summary.AlreadyImported > 0 ) ? ", " + summary.AlreadyImported.ToString( CultureInfo.CurrentCulture ) + " already copied by this PC" : String.Empty )
						+ ( ( summary.NotOnThisPc > 0 ) ? ", " + summary.NotOnThisPc.ToString( CultureInfo.CurrentCulture ) + " with files " + OptosAdvanceConnectorService.Instance.MissingWords : String.Empty )
						+ ( ( summary.Skipped > 0 ) ? ", " + summary.Skipped.ToString( CultureInfo.CurrentCulture ) + " skipped" : String.Empty )
						+ ( ( summary.Failed > 0 ) ? ", " + summary.Failed.ToString( CultureInfo.CurrentCulture ) + " failed (see the row)" : String.Empty )
						+ ". They appear in the gallery after the normal save.";
			}
			catch( Exception exception ) {
				this.txtOptosAdvanceImportStatus.Text = "Import failed (" + exception.GetType().Name + "). Send support log if it repeats.";
			}
			finally {
				// The flag is cleared inside the section, before the list reload below starts.
				using( App.EnterUiSection( "ConfigPage.OptosVisits.ImportDone" ) ) {
					this.mOptosAdvanceImportInFlight = false;
					this.UpdateOptosAdvanceBrowseEnabled();

					foreach( OptosAdvanceVisitVm row in selected )
						if( row.Row != null )
							OptosAdvanceConnectorService.Instance.InvalidateCloudPresence( row.Row.Visit.PatientId, !vantageImport );
				}

				// The list reloads at the current page index outside the UI section, and an
				// exception from it leaves the method.
				await this.RunOptosAdvanceListAsync( this.mOptosAdvancePageIndex );
			}
		}
	}
}
