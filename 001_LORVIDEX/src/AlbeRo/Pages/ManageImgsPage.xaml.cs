using System;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    /// <summary>
    /// The images taken in without a patient (StorageMgr.UnsavedImgs). The ones picked are marked changed and
    /// handed to SaveImgsPage, which saves them to the current patient or first asks for one.
    /// </summary>
    public sealed partial class ManageImgsPage : Page
    {
        private GlobalHandlers.ManageImgsParams mParams;

        public ManageImgsPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.aCurrentView = typeof(ManageImgsPage);
            mParams = e.Parameter as GlobalHandlers.ManageImgsParams;
            gridUnsavedImgs.ItemsSource = StorageMgr.Instance.UnsavedImgs;
            txtStatus.Text = StorageMgr.Instance.UnsavedImgs.Count == 0
                ? "No unsaved images."
                : $"{StorageMgr.Instance.UnsavedImgs.Count} unsaved image(s).";
            if (mParams != null && mParams.Transferring)
            {
                gridUnsavedImgs.SelectAll();
            }
        }

        private void btnAssign_Click(object sender, RoutedEventArgs e)
        {
            var picked = gridUnsavedImgs.SelectedItems.OfType<Img>().ToList();
            if (picked.Count == 0)
            {
                txtStatus.Text = "Pick the images to assign first.";
                return;
            }

            foreach (Img img in picked)
            {
                StorageMgr.Instance.AddDirtyImg(img);
            }
            GlobalHandlers.GlobalNavToPage(Frame, typeof(SaveImgsPage));
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalNavToPage(Frame, mParams?.SendingPage ?? typeof(SelectPatientPage), true);
        }
    }
}
