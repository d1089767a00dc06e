/*
 * View models for a patient list, bound to the page through INotifyPropertyChanged. A patient card
 * holds printout lines and photo visits, and each visit holds photo lines. A separate model
 * describes report choices. Nearly every property is computed when it is read from a wrapped model
 * object (Patient, Unit, Visit, Line, Choice), so that object must be set before any binding reads
 * it. The patient, line, visit and photo models each have a Refresh that raises change notices so
 * bindings read the values again; patient Refresh also refreshes its lines and visits, and visit
 * Refresh also refreshes its photos. A refusal string, when set, takes priority over the normal
 * status text and colour.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo {
    public sealed partial class ConfigPage : Page {
        private sealed partial class EyeSuiteKnownCloud { }

        /// <summary>
        /// Keeps a message together with a tick value that is named as a UTC end time; the view
        /// models below take refusal text only as plain strings.
        /// </summary>
        private sealed class EyeSuiteRefusal { internal string Text; internal long UntilUtcTicks; }

        // ---- Visual.  Red/amber/grey/green dots and bars instead of words, so a technician reads
        // ---- a whole list by colour.
        private sealed class EyeSuitePatientVm : INotifyPropertyChanged {
            /// <summary>
            /// Must be set before any getter runs, because the getters read it without a null
            /// check.
            /// </summary>
            public EyeSuiteBrowsePatient Patient { get; set; }
            public string Key { get { return Patient.Key; } }
            /// <summary>
            /// Uses the same backing field as LinesVisibility, so printout lines and photos show or
            /// hide together.
            /// </summary>
            public Windows.UI.Xaml.Visibility PhotosVisibility { get { return mLinesVisibility; } }
            public string Name { get { return Patient.DisplayName; } }
            public string Dob {
                get {
                    // The "d" format gives the short date pattern of the current culture; without
                    // a birth date, fixed wording is shown in its place.
                    return Patient.DateOfBirth.HasValue
                        ? "DOB " + Patient.DateOfBirth.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
                        : "no birth date in EyeSuite";
                }
            }
            public string Counts {
                get {
                    // Three cases. If photos exist and there is at least one unit, both counts are
                    // joined with " · ". If photos exist but there are no units, only the photo
                    // counts are shown. If Photos is null, only the unit counts are shown, and
                    // Units.Count is never read.
                    string caption = Patient.Photos != null && Patient.Units.Count > 0
                        ? LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowse.CountsText(Patient) + " · " + LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageBrowse.CountsText(Patient.Photos)
                        : Patient.Photos != null
                            ? LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageBrowse.CountsText(Patient.Photos)
                            : LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowse.CountsText(Patient);
                    return caption;
                }
            }
            public string CloudText { get { return LORVIDEX.Core.EyeSuite.Connector.EyeSuiteCardText.PersonCloudText(Patient); } }

            public Windows.UI.Xaml.Media.SolidColorBrush CloudBrush {
                get {
                    // Present is green. Partial, Absent and PatientNotFound are amber, because the
                    // patient is reachable but not everything is there. PatientAmbiguous and NoMrn
                    // are red. Any other value, such as Unknown or Checking, is grey.
                    switch (Patient.Cloud) {
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Present: return EyeSuiteGreenBrush;
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Partial:
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Absent:
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.PatientNotFound: return EyeSuiteAmberBrush;
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.PatientAmbiguous:
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.NoMrn: return EyeSuiteRedBrush;
                        default: return EyeSuiteGreyBrush;
                    }
                }
            }

            /// <summary>
            /// Unknown or Checking cloud states still allow opening; only a definite
            /// PatientNotFound or an unusable identity blocks it. The photo visits' OpenVisibility
            /// depends on this as well.
            /// </summary>
            public bool CanOpen { get { return Patient.HasUsableIdentity && Patient.Cloud != LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.PatientNotFound; } }
            /// <summary>
            /// This and NameTextVisibility are exact opposites, so exactly one of the link and the
            /// plain name is visible.
            /// </summary>
            public Windows.UI.Xaml.Visibility NameLinkVisibility { get { return CanOpen ? Windows.UI.Xaml.Visibility.Visible : Windows.UI.Xaml.Visibility.Collapsed; } }
            public Windows.UI.Xaml.Visibility NameTextVisibility { get { return CanOpen ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }

            private Windows.UI.Xaml.Visibility mLinesVisibility = Windows.UI.Xaml.Visibility.Visible;
            public Windows.UI.Xaml.Visibility LinesVisibility {
                get { return mLinesVisibility; }
                // Raises only on a real change, and raises PhotosVisibility too, since that
                // property reads this same field.
                set { if (mLinesVisibility != value) { mLinesVisibility = value; Raise("LinesVisibility"); Raise("PhotosVisibility"); } }
            }

            /// <summary>
            /// Both collections are created once and cannot be replaced; callers fill them, and the
            /// collection raises its own change notices.
            /// </summary>
            public ObservableCollection<EyeSuiteLineVm> Lines { get; } = new ObservableCollection<EyeSuiteLineVm>();
            public ObservableCollection<EyeSuitePhotoVisitVm> PhotoVisits { get; } = new ObservableCollection<EyeSuitePhotoVisitVm>();

            // Only the text of what is shown: status, reason and colour are recomputed, never a fetch.
            public void Refresh() {
                // RefreshCard runs first, then each child, so the card and its rows are updated in
                // one pass without any new fetch.
                RefreshCard();
                foreach (EyeSuiteLineVm line in Lines) line.Refresh();
                foreach (EyeSuitePhotoVisitVm visit in PhotoVisits) visit.Refresh();
            }

            public void RefreshCard() {
                // LinesVisibility and PhotosVisibility are left out because their setter already
                // raises them.
                Raise("Name"); Raise("Dob"); Raise("Counts"); Raise("CloudText"); Raise("CloudBrush");
                Raise("NameLinkVisibility"); Raise("NameTextVisibility");
            }
            /// <summary>
            /// The handler is copied to a local first, so an unsubscribe between the null check and
            /// the call cannot make it call null.
            /// </summary>
            private void Raise(string name) { PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(name)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        private sealed class EyeSuiteLineVm : INotifyPropertyChanged {
            /// <summary>
            /// May be null; only OpenPrintoutVisibility reads it, and it checks for null.
            /// </summary>
            public EyeSuitePatientVm Owner { get; set; }
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowseUnit Unit { get; set; }
            /// <summary>
            /// Plain auto-properties like this one raise no notice when set, so a new value reaches
            /// the UI only after Refresh.
            /// </summary>
            public string ExamTime { get; set; }
            public string ExamTimeTooltip { get; set; }
            public string ExamNumbers { get; set; }
            public string Eye { get; set; }
            public string ExamsTooltip { get; set; }
            public string Report { get; set; }
            public bool NotSupported { get; set; }
            public string Refusal { get; set; }

            public string Key { get { return Unit.Key; } }
            public string LogText { get { return Unit.LogText; } }
            /// <summary>
            /// A manual send counts only when it exists, its state is not None and it has text to
            /// show.
            /// </summary>
            private bool ManualShown { get { return Unit.ManualSend != null && Unit.ManualSend.State != LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.None && !string.IsNullOrEmpty(Unit.ManualSend.Text); } }
            /// <summary>
            /// A refusal is hidden while a manual send is busy, so progress shows in its place
            /// until that send ends.
            /// </summary>
            private bool RefusalShown { get { return !string.IsNullOrEmpty(Refusal) && (Unit.ManualSend == null || !Unit.ManualSend.IsBusy); } }
            /// <summary>
            /// True only when the line is flagged as unsupported and the unit is also HeldBack; an
            /// unsupported flag on any other status has no effect.
            /// </summary>
            private bool HeldNotSupported { get { return NotSupported && Unit.Status == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.HeldBack; } }

            public string StatusText {
                // Priority: refusal, then manual-send text, then the unsupported-printout notice,
                // then the normal unit status. For example, with a refusal set and a busy manual
                // send in progress, the manual text is shown.
                get { return RefusalShown ? Refusal : ManualShown ? Unit.ManualSend.Text : HeldNotSupported ? "Held back: printout type not supported yet" : LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowse.StatusText(Unit); }
            }
            public string Reason {
                get {
                    // A shown refusal is placed before the reason and returned at once, so a
                    // failed manual send's text is not added as well. Otherwise a failed manual
                    // send's text is placed in front.
                    string reason = HeldNotSupported ? "This EyeSuite printout type isn't supported yet. It goes once EyeSuite's own PDF of it is in the printouts folder." : LORVIDEX.Core.EyeSuite.Connector.EyeSuiteBrowse.ReasonText(Unit);
                    if (RefusalShown) return Refusal + " " + reason;
                    if (ManualShown && Unit.ManualSend.State == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.Failed) reason = Unit.ManualSend.Text + " " + reason;
                    return reason;
                }
            }

            public Windows.UI.Xaml.Media.SolidColorBrush StatusBrush {
                get {
                    // Follows the same priority as StatusText, so the colour always matches the
                    // words beside it.
                    if (RefusalShown) return EyeSuiteRedBrush;
                    if (ManualShown) {
                        switch (Unit.ManualSend.State) {
                            case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.Done: return EyeSuiteGreenBrush;
                            case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.Failed: return EyeSuiteRedBrush;
                            // Any manual state other than Done or Failed, such as one still
                            // running, is amber.
                            default: return EyeSuiteAmberBrush;
                        }
                    }
                    if (HeldNotSupported) return EyeSuiteRedBrush;
                    // Saving already counts as green together with Sent and InCloud. ChartHeld is
                    // amber, while HeldBack is red.
                    switch (Unit.Status) {
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Saving:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Sent:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.InCloud: return EyeSuiteGreenBrush;
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.WaitingForFellowEye:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Paused: return EyeSuiteAmberBrush;
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Failed:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.HeldBack:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Moved: return EyeSuiteRedBrush;
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.ChartHeld: return EyeSuiteAmberBrush;
                        default: return EyeSuiteGreyBrush;
                    }
                }
            }
            public string CloudText { get { return LORVIDEX.Core.EyeSuite.Connector.EyeSuiteCardText.LineCloudText(Unit); } }

            /// <summary>
            /// An unsupported held printout gets None, which hides the send button through
            /// SendVisibility.
            /// </summary>
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode SendMode { get { return HeldNotSupported ? LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None : Unit.SendMode; } }
            /// <summary>
            /// Every mode other than Again reads "Send now", including None, whose button is hidden
            /// anyway.
            /// </summary>
            public string SendText { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send again" : "Send now"; } }
            public Windows.UI.Xaml.Visibility SendVisibility { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }
            public string SendTooltip { get { return Unit.SendTooltip; } }
            /// <summary>
            /// Adding the unit's log text gives each row's button a distinct accessible name.
            /// </summary>
            public string SendAutomationName { get { return SendText + " " + LogText; } }
            public string OpenAutomationName { get { return "Open " + LogText + " in DradeZa"; } }
            /// <summary>
            /// &amp;&amp; binds tighter than ||, so the spinner shows when a manual send is busy or
            /// when the unit is Saving.
            /// </summary>
            public Windows.UI.Xaml.Visibility BusyVisibility { get { return Unit.ManualSend != null && Unit.ManualSend.IsBusy || Unit.Status == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteUnitStatus.Saving ? Windows.UI.Xaml.Visibility.Visible : Windows.UI.Xaml.Visibility.Collapsed; } }

            /// <summary>
            /// Requires three things: the printout's cloud image id, an owner, and the owner's
            /// cloud patient id. If any one is missing, the button is collapsed.
            /// </summary>
            public Windows.UI.Xaml.Visibility OpenPrintoutVisibility { get { return !Unit.CloudImageId.HasValue || Owner == null || !Owner.Patient.CloudPatientId.HasValue ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }

            /// <summary>
            /// The plain auto-properties are raised too, because assigning them raises nothing by
            /// itself.
            /// </summary>
            public void Refresh() { Raise("ExamTime"); Raise("ExamTimeTooltip"); Raise("ExamNumbers"); Raise("Eye"); Raise("ExamsTooltip"); Raise("Report"); Raise("StatusText"); Raise("Reason"); Raise("StatusBrush"); Raise("CloudText"); Raise("SendText"); Raise("SendVisibility"); Raise("SendTooltip"); Raise("SendAutomationName"); Raise("OpenAutomationName"); Raise("BusyVisibility"); Raise("OpenPrintoutVisibility"); }
            private void Raise(string name) { PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(name)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        // One visit's photos, collapsed down to a count.
        private sealed partial class EyeSuitePhotoVisitVm : INotifyPropertyChanged {
            public EyeSuitePatientVm Owner { get; set; }
            /// <summary>
            /// Must be set before binding; Visit.Photos is counted and enumerated without a null
            /// check.
            /// </summary>
            public EyeSuiteImageVisit Visit { get; set; }
            public uint ExamKey { get { return Visit.ExamKey; } }
            private bool mExpanded;
            /// <summary>
            /// ToggleText and PhotosVisibility are derived from this flag, so both are raised with
            /// it. This PhotosVisibility belongs to the visit, not to the patient card.
            /// </summary>
            public bool Expanded { get { return mExpanded; } set { if (mExpanded != value) { mExpanded = value; Raise("Expanded"); Raise("ToggleText"); Raise("PhotosVisibility"); } } }

            /// <summary>
            /// "g" gives the current culture's short date with short time.
            /// </summary>
            public string When { get { return Visit.When.HasValue ? Visit.When.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "no time in EyeSuite"; } }
            public string Title { get { return "Photos #" + Visit.ExamKey.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            public string Eyes { get { return Visit.EyesText; } }
            public string Summary { get { return Visit.SummaryText; } }
            public string SummaryTooltip { get { return "Slit-lamp photos of this EyeSuite visit. Press Show photos for each photo's status and reason."; } }
            /// <summary>
            /// Held takes priority over waiting. For example, 1 held and 3 waiting gives red. With
            /// no held and no waiting photos, including a visit with no photos, it is green.
            /// </summary>
            public Windows.UI.Xaml.Media.SolidColorBrush SummaryBrush { get { return Visit.HeldCount > 0 ? EyeSuiteRedBrush : Visit.WaitingCount > 0 ? EyeSuiteAmberBrush : EyeSuiteGreenBrush; } }
            public string ToggleText { get { return Expanded ? "Hide photos" : "Show photos"; } }
            public Windows.UI.Xaml.Visibility PhotosVisibility { get { return Expanded ? Windows.UI.Xaml.Visibility.Visible : Windows.UI.Xaml.Visibility.Collapsed; } }

            public string CloudText {
                get {
                    // Counts the photos confirmed Present, which is the numerator of the text
                    // below.
                    int confirmed = System.Linq.Enumerable.Count(Visit.Photos, (EyeSuiteImageLine photo) => { return photo.Cloud == LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Present; });
                    // As soon as any photo has a real answer (not Unknown or Checking), the tally
                    // is shown. For example, 4 photos that are 2 Present, 1 Absent and 1 Checking
                    // give "2 of 4".
                    if (!System.Linq.Enumerable.All(Visit.Photos, (EyeSuiteImageLine photo) => { return photo.Cloud == LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Unknown || photo.Cloud == LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Checking; })) return confirmed + " of " + Visit.Photos.Count + " in DradeZa";
                    // Reached only when every photo is Unknown or Checking. It shows "checking…"
                    // if any photo is Checking, and otherwise an empty string. An empty photo list
                    // also ends here, since All is true on it and Any is false, so it shows
                    // nothing.
                    return System.Linq.Enumerable.Any(Visit.Photos, (EyeSuiteImageLine photo) => { return photo.Cloud == LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Checking; }) ? "checking…" : string.Empty;
                }
            }

            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode SendMode { get { return Visit.SendMode; } }
            public string SendText { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send again" : "Send now"; } }
            public Windows.UI.Xaml.Visibility SendVisibility { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }
            public string SendTooltip { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send this visit's photos again (you are asked to confirm). DradeZa then holds a second copy." : "Send this visit's photos that are not sent yet, now."; } }
            public string SendAutomationName { get { return SendText + " photos of visit " + Visit.ExamKey.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            /// <summary>
            /// Follows the patient card's CanOpen, and collapses when there is no owner.
            /// </summary>
            public Windows.UI.Xaml.Visibility OpenVisibility { get { return Owner == null || !Owner.CanOpen ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }

            public void Refresh() {
                // Expanded is not in this list because its setter raises it. The photo rows are
                // refreshed after the visit's own properties.
                foreach (string name in new string[] { "When", "Title", "Eyes", "Summary", "SummaryBrush", "ToggleText", "PhotosVisibility", "CloudText", "SendText", "SendVisibility", "SendTooltip", "SendAutomationName", "OpenVisibility" }) Raise(name);
                foreach (EyeSuitePhotoLineVm photo in Photos) photo.Refresh();
            }
            private void Raise(string name) { PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(name)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public ObservableCollection<EyeSuitePhotoLineVm> Photos { get; } = new ObservableCollection<EyeSuitePhotoLineVm>();
        }

        private sealed partial class EyeSuitePhotoLineVm : INotifyPropertyChanged {
            public EyeSuitePatientVm Owner { get; set; }
            public EyeSuiteImageLine Line { get; set; }
            public string Refusal { get; set; }
            public string Key { get { return Line.Key; } }
            /// <summary>
            /// "T" is the current culture's long time pattern; the date is left out because the
            /// visit header already shows it.
            /// </summary>
            public string Time { get { return Line.CapturedAt.HasValue ? Line.CapturedAt.Value.ToString("T", System.Globalization.CultureInfo.CurrentCulture) : "no time"; } }
            /// <summary>
            /// Invariant culture keeps the key free of group separators, whatever the user's
            /// locale.
            /// </summary>
            public string Number { get { return "#" + Line.ImageKey.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            public string Eye { get { return Line.EyeText; } }
            /// <summary>
            /// A refusal replaces only the status text; Reason still comes from the line, unlike
            /// printout lines, where the refusal is placed before the reason.
            /// </summary>
            public string StatusText { get { return string.IsNullOrEmpty(Refusal) ? Line.StatusText : Refusal; } }
            public string Reason { get { return Line.ReasonText; } }
            public Windows.UI.Xaml.Media.SolidColorBrush StatusBrush {
                get {
                    // Paused is red here, while a paused printout unit is amber. OlderThanChoice
                    // is grey, and every other status is amber.
                    if (!string.IsNullOrEmpty(Refusal)) return EyeSuiteRedBrush;
                    switch (Line.Status) {
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Sent:
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Saving:
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.InCloud: return EyeSuiteGreenBrush;
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Failed:
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Paused:
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Moved:
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.HeldBack: return EyeSuiteRedBrush;
                        case LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.OlderThanChoice: return EyeSuiteGreyBrush;
                        default: return EyeSuiteAmberBrush;
                    }
                }
            }
            /// <summary>
            /// The size is appended only once a sent byte count exists; for example "· 2.4 MB".
            /// </summary>
            public string TypeText { get { return Line.TypeText + (Line.SentBytes.HasValue ? " · " + SizeWords(Line.SentBytes.Value) : string.Empty); } }
            public string CloudText {
                get {
                    switch (Line.Cloud) {
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Present: return "in DradeZa";
                        // Absent after a Sent status means the upload went out but the cloud does
                        // not list it yet, so it is worded as pending rather than missing.
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Absent: return Line.Status == LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Sent ? "sent; not showing in DradeZa yet" : "not in DradeZa";
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.PatientNotFound: return Line.Status == LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImageStatus.Sent ? "sent; not showing in DradeZa yet" : "patient not in DradeZa yet";
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Checking: return "checking…";
                        case LORVIDEX.Core.OptosAdvance.OptosAdvanceCloudPresence.Unknown: return string.Empty;
                        // Covers every other presence value, for example Partial, PatientAmbiguous
                        // or NoMrn.
                        default: return "? couldn't check";
                    }
                }
            }
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode SendMode { get { return Line.SendMode; } }
            public string SendText { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send again" : "Send now"; } }
            public Windows.UI.Xaml.Visibility SendVisibility { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }
            public string SendAutomationName { get { return SendText + " photo " + Line.ImageKey.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            /// <summary>
            /// Same rule as a printout line: it needs the photo's cloud image id, an owner, and the
            /// owner's cloud patient id.
            /// </summary>
            public Windows.UI.Xaml.Visibility OpenVisibility { get { return !Line.CloudImageId.HasValue || Owner == null || !Owner.Patient.CloudPatientId.HasValue ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }

            /// <summary>
            /// Below 1 048 576 bytes the size is whole kilobytes, rounded down, with a minimum of
            /// 1. So 300 bytes gives "1 KB" and 1 048 575 bytes gives "1023 KB". From 1 048 576
            /// bytes up it is megabytes to one decimal, so 1 500 000 bytes gives "1.4 MB".
            /// </summary>
            private static string SizeWords(long bytes) { return bytes < 1048576 ? Math.Max(1, bytes / 1024).ToString(System.Globalization.CultureInfo.CurrentCulture) + " KB" : (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB"; }

            /// <summary>
            /// Raises every computed property by name, so bindings read them again after the line
            /// or refusal changes.
            /// </summary>
            public void Refresh() { foreach (string name in new string[] { "Time", "Number", "Eye", "StatusText", "Reason", "StatusBrush", "TypeText", "CloudText", "SendText", "SendVisibility", "SendAutomationName", "OpenVisibility" }) Raise(name); }
            private void Raise(string name) { PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(name)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        private sealed partial class EyeSuiteReportVm : INotifyPropertyChanged {
            /// <summary>
            /// Must be set before binding, because the getters read Choice without a null check.
            /// Manual may stay null.
            /// </summary>
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteReportChoice Choice { get; set; }
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSend Manual { get; set; }
            public string Refusal { get; set; }
            /// <summary>
            /// Busy both collapses the send and preview buttons and shows the spinner.
            /// </summary>
            public bool Busy { get; set; }
            public string BusyText { get; set; }

            public string Key { get { return Choice.Key; } }
            public string Label { get { return Choice.Label; } }
            public string Detail { get { return Choice.Detail; } }
            /// <summary>
            /// Priority: refusal, then manual-send text, then the choice's own state text. Unlike
            /// printout lines, a refusal is shown here even while a manual send is busy.
            /// </summary>
            public string StateText { get { return !string.IsNullOrEmpty(Refusal) ? Refusal : Manual != null && Manual.State != LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.None && !string.IsNullOrEmpty(Manual.Text) ? Manual.Text : Choice.StateText; } }
            public Windows.UI.Xaml.Media.SolidColorBrush StateBrush {
                get {
                    if (!string.IsNullOrEmpty(Refusal)) return EyeSuiteRedBrush;
                    // Any manual state other than None decides the colour: Done is green, Failed
                    // is red, and anything else is amber.
                    if (Manual != null && Manual.State != LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.None) return Manual.State == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.Done ? EyeSuiteGreenBrush : Manual.State == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteManualSendState.Failed ? EyeSuiteRedBrush : EyeSuiteAmberBrush;
                    // Saving, Sent and InDradeZa count as green, Held is red, and every other
                    // state is grey.
                    switch (Choice.State) {
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteReportState.Saving:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteReportState.Sent:
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteReportState.InDradeZa: return EyeSuiteGreenBrush;
                        case LORVIDEX.Core.EyeSuite.Connector.EyeSuiteReportState.Held: return EyeSuiteRedBrush;
                        default: return EyeSuiteGreyBrush;
                    }
                }
            }

            private bool SendBusy { get { return Manual != null && Manual.IsBusy; } }
            /// <summary>
            /// Reports None while a manual send is running, so the send button hides and a second
            /// send cannot start.
            /// </summary>
            public LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode SendMode { get { return SendBusy ? LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None : Choice.SendMode; } }
            /// <summary>
            /// The report default reads "Send to chart", where the other rows read "Send now".
            /// </summary>
            public string SendText { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send again" : "Send to chart"; } }
            /// <summary>
            /// Also hidden while Busy, so the button hides whether the work is tracked through Busy
            /// or through a manual send.
            /// </summary>
            public Windows.UI.Xaml.Visibility SendVisibility { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.None || Busy ? Windows.UI.Xaml.Visibility.Collapsed : Windows.UI.Xaml.Visibility.Visible; } }
            public string SendTooltip { get { return SendMode == LORVIDEX.Core.EyeSuite.Connector.EyeSuiteSendMode.Again ? "Send this report to the chart again (you are asked first). DradeZa then holds a second copy." : "Send this report to the patient's chart now, the same way as Send now in the table below."; } }
            public string SendAutomationName { get { return SendText + " " + Choice.Label + " " + Choice.Detail; } }
            // Rendered on this PC and opened; nothing is sent.
            public Windows.UI.Xaml.Visibility PreviewVisibility { get { return Choice.CanPreview && !Busy ? Windows.UI.Xaml.Visibility.Visible : Windows.UI.Xaml.Visibility.Collapsed; } }
            /// <summary>
            /// Calculated choices get their own wording, which states that the page is computed
            /// rather than measured and is never sent.
            /// </summary>
            public string PreviewTooltip { get { return Choice.IsCalculated ? "Make DradeZa's own trend page on this PC and open it. Calculated by DradeZa, not measured by the device. Never sent." : "Make this report on this PC and open it. Nothing is sent."; } }
            public string PreviewAutomationName { get { return "Preview " + Choice.Label + " " + Choice.Detail; } }
            /// <summary>
            /// Shows the spinner for either kind of work: the Busy flag set by the page, or a
            /// manual send that is busy.
            /// </summary>
            public Windows.UI.Xaml.Visibility BusyVisibility { get { return Busy || SendBusy ? Windows.UI.Xaml.Visibility.Visible : Windows.UI.Xaml.Visibility.Collapsed; } }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
    }
}
