using System;
using System.IO;
using AlbeRo.Classes;
using LORVIDEX.Core.Net;
using Windows.Storage;

namespace AlbeRo
{
    /// <summary>The keep-address card's helpers: the agent's reply, how long to wait for it, and the address shown.</summary>
    public sealed partial class ConfigPage
    {
        /// <summary>How long the agent has to pick a request up (it treats older requests as leftovers).</summary>
        private static readonly TimeSpan KeepAddressPickUpWait = KeepAddressAgentChannel.MaxRequestAge;

        /// <summary>How long the card waits for an answer once Windows' approval prompt is up.</summary>
        private static readonly TimeSpan KeepAddressPromptWait = TimeSpan.FromMinutes(5);

        /// <summary>The agent's answer to the request <paramref name="requestId"/>, or null while there is none.</summary>
        private static KeepAddressAgentResponse ReadKeepAddressReply(string requestId)
        {
            try
            {
                string path = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath,
                    AgentPairingService.PairingFolderName, KeepAddressAgentChannel.ResponseFileName);
                if (!File.Exists(path))
                    return null;
                return KeepAddressAgentChannel.ParseResponse(File.ReadAllText(path), requestId);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Shows this PC's address and where it comes from, and offers the change that applies.</summary>
        private void ShowKeepAddress(NetworkFacts facts)
        {
            bool busy = mKeepAddressBusy;
            if (facts == null || facts.Ipv4 == null)
            {
                txtLocalIpv4Address.Text = string.Empty;
                btnKeepFixedAddress.IsEnabled = false;
                btnKeepRouterAddress.IsEnabled = false;
                return;
            }
            bool isFixed = string.Equals(facts.AddressSource, NetworkFacts.AddressFixed, StringComparison.OrdinalIgnoreCase);
            txtLocalIpv4Address.Text = facts.Ipv4 + (isFixed ? " (fixed on this PC)" : " (from the router)");
            btnKeepFixedAddress.IsEnabled = !busy && !isFixed;
            btnKeepRouterAddress.IsEnabled = !busy && isFixed;
        }
    }
}
