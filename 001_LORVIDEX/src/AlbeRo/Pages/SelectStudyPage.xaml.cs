using System;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>The patient list the gallery goes back to: picking a patient opens their gallery; Search goes to SelectPatientPage.</summary>
    public sealed partial class SelectStudyPage : Page
    {
        public SelectStudyPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(SelectStudyPage);
            listPatients.ItemsSource = StorageMgr.Instance.Patients;
        }

        private void listPatients_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is Patient patient)
            {
                StorageMgr.Instance.CurrentPatient = patient;
                GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true);
            }
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSearchButtonHandler(Frame);
        }
    }
}
