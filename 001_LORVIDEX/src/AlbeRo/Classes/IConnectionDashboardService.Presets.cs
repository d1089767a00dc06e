using System.Threading.Tasks;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public partial interface IConnectionDashboardService
    {
        /// <summary>Applies a set-up template to the worklist (its preset made when missing, and made active).</summary>
        Task<ConnectionDashboardProfileActionResult> ApplyMwlPresetProfileAsync(string templateId);
    }
}
