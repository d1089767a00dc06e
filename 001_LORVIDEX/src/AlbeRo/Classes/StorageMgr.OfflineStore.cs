using System;
using System.Threading.Tasks;
using AlbeRo.Services;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The store used when the cloud cannot be reached: the user's patients kept as JSON in LocalState (see
    /// InsertOrUpdatePatientAsync), and the replay of pending trial work once the connection is back.
    /// </summary>
    public partial class StorageMgr
    {
        /// <summary>The LocalState folder of the offline data store.</summary>
        private const string directory_DataStore = "DataStore";

        /// <summary>The signed-in user as the offline store's file names carry it (characters a file name cannot hold replaced).</summary>
        private static string CurrentUser
        {
            get
            {
                string name = App.aAuth0User?.Profile?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    return "local";
                }
                foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(invalid, '_');
                }
                return name;
            }
        }

        /// <summary>The pending trial work, saved on the heartbeat, replayed when it was held back (offline).</summary>
        private static class PendingTrialHeartbeatPersist
        {
            public static Task ReplayAsync(StorageMgr owner)
            {
                return owner.RetryPendingTrialWorkAsync();
            }
        }
    }
}
