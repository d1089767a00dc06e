using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Garvilia;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>The settings table's file look: whether each picture of the page shown is in the Image
        /// folder of the last snapshot, within the look budget. Runs off the UI thread.</summary>
        public Task<IReadOnlyDictionary<string, CellChekFileState>> LookTableFilesAsync(IReadOnlyList<string> fileNames, CancellationToken ct)
        {
            CellChekBrowseSnapshot snapshot = CurrentSnapshot;
            return Task.Run(() => LookTableFilesAsync(snapshot == null ? null : snapshot.ImageFolder, fileNames, ct), ct);
        }

        /// <summary>The settings table's cloud look: each patient of the page shown, as DradeZa knows them,
        /// reported one by one. Runs off the UI thread and gives way while today's exams are sent.</summary>
        public Task CheckTablePeopleAsync(IReadOnlyList<CellChekBrowsePatient> patients, IProgress<CellChekPersonCheck> progress, CancellationToken ct)
        {
            return Task.Run(() => CheckPeopleInCloudAsync(patients, progress, ct), ct);
        }
    }
}
