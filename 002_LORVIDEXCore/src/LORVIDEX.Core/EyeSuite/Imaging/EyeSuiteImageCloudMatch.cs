using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.ImageNet5;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// Der Abgleich gegen die Cloud: welche Bilder liegen schon im ImageNet.
    ///
    /// Reine Logik, kein Netz, keine Oberfläche: <see cref="Assign"/>
    /// ordnet die Cloud-Funde vorhandenen Mess-Momenten exakt zu,
    /// <see cref="IsAlreadyInCloud"/> ist die Entscheidung für ein einzelnes
    /// Bild.
    ///
    /// Der Schutz greift nicht bei <c>EyeSuiteSendMode.Again</c>
    /// (<see cref="GateApplies"/>).
    /// </summary>
    public static class EyeSuiteImageCloudMatch
    {
        /// <summary>
        /// Die Toleranz des exakten Treffers:
        /// <see cref="ImageNet5CloudMatch.PhotoTolerance"/>.
        /// </summary>
        public static readonly TimeSpan Tolerance = ImageNet5CloudMatch.PhotoTolerance;

        private static readonly string[] ImageFileTypes =
            { "JPG", "JPEG", "PNG", "BMP", "TIF", "TIFF" };

        /// <summary>
        /// Gehört der Fund zu diesem Gerät und ist es ein Bild.
        /// </summary>
        public static bool IsDeviceImage(CloudImageFact fact, string deviceName)
        {
            if (fact == null || string.IsNullOrWhiteSpace(deviceName))
                return false;

            return string.Equals(fact.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase)
                && fact.FileType != null
                && ImageFileTypes.Contains(fact.FileType, StringComparer.Ordinal);
        }

        /// <summary>
        /// Trifft der Fund den Moment exakt — der Moment ist die
        /// Arbeitseinheit.
        /// </summary>
        public static bool IsExactFor(CloudImageFact fact, EyeSuiteImageCloudSlot slot)
        {
            if (slot == null)
                return false;
            if (slot.OwnImageId.HasValue) // der eigene Schlüssel — genau dieses Bild
                return fact?.ImageId == slot.OwnImageId.Value;
            if (slot.Eye == null)
                return false;
            if (!slot.CapturedLocal.HasValue)
                return false;
            if (!IsDeviceImage(fact, slot.DeviceName))
                return false;
            if (!string.Equals(fact.Eye, slot.Eye, StringComparison.Ordinal))
                return false;
            if (fact.IsDateOnly)
                return false;

            return (fact.CapturedLocal - slot.CapturedLocal.Value).Duration() <= Tolerance;
        }

        // --------------------------------------------------------------
        // Teil 1 — Zuordnung: ein Fund erfüllt genau einen Moment
        // --------------------------------------------------------------

        /// <summary>
        /// Ordnet die Cloud-Funde den Mess-Momenten zu: ein Fund erfüllt
        /// genau einen Moment. Zuerst die bereits beanspruchten Momente,
        /// dann die übrigen; innerhalb davon entscheidet der kleinste
        /// Zeitabstand, danach der Schlüssel des Moments und der Schlüssel
        /// des Bildes.
        /// </summary>
        public static IReadOnlyDictionary<string, CloudImageFact> Assign(
            IEnumerable<CloudImageFact> facts,
            IEnumerable<EyeSuiteImageCloudSlot> slots)
        {
            var result = new Dictionary<string, CloudImageFact>(StringComparer.OrdinalIgnoreCase);
            var candidates = (facts ?? Enumerable.Empty<CloudImageFact>()).Where(fact => fact != null).ToList();
            var ordered = (slots ?? Enumerable.Empty<EyeSuiteImageCloudSlot>())
                .Where(slot => slot != null && slot.Key != null)
                .GroupBy(slot => slot.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            var claimedMoments = new HashSet<Guid>();

            foreach (var claimed in new[] { true, false })
            {
                var candidacies = new List<Tuple<string, CloudImageFact, TimeSpan>>();
                foreach (var slot in ordered.Where(slot => slot.Claimed == claimed))
                {
                    foreach (var fact in candidates.Where(fact => IsExactFor(fact, slot)))
                        candidacies.Add(Tuple.Create(slot.Key, fact, slot.CapturedLocal.HasValue ? (fact.CapturedLocal - slot.CapturedLocal.Value).Duration() : TimeSpan.Zero));
                }

                // Zuerst der engste Zeitstempel, dann der Schlüssel des
                // Moments, dann der Schlüssel des Bildes
                foreach (var candidacy in candidacies
                    .OrderBy(item => item.Item3)
                    .ThenBy(item => item.Item1, StringComparer.Ordinal)
                    .ThenBy(item => item.Item2.ImageId))
                {
                    if (claimedMoments.Contains(candidacy.Item2.ImageId) || result.ContainsKey(candidacy.Item1))
                        continue;

                    result.Add(candidacy.Item1, candidacy.Item2);
                    claimedMoments.Add(candidacy.Item2.ImageId);
                }
            }

            return result;
        }

        // --------------------------------------------------------------
        // Teil 2 — der Abgleich an der Grenze
        // --------------------------------------------------------------

        /// <summary>
        /// Ist dieses eine Bild schon in der Cloud? Das Urteil fällt über die
        /// Funde der Person und alle ihre Momente, nie nur über den
        /// Dateinamen.
        /// </summary>
        public static bool IsAlreadyInCloud(
            EyeSuitePersonCloudFacts person,
            EyeSuiteImageCloudSlot slot,
            IEnumerable<EyeSuiteImageCloudSlot> personSlots)
        {
            if (person == null || !person.PatientFound || slot == null)
                return false;

            var universe = (personSlots ?? Enumerable.Empty<EyeSuiteImageCloudSlot>()).Concat(new[] { slot });
            return Assign(person.Facts, universe).ContainsKey(slot.Key);
        }

        /// <summary>
        /// Der Abgleich gilt außer beim erneuten Senden.
        /// </summary>
        public static bool GateApplies(EyeSuiteSendMode mode)
        {
            return mode != EyeSuiteSendMode.Again;
        }

        /// <summary>
        /// Die Momente der Person des Bildes, ohne gesendete Schlüssel.
        /// </summary>
        public static IReadOnlyList<EyeSuiteImageCloudSlot> SlotsOfPerson(
            IEnumerable<EyeSuiteImageEvaluation> evaluated,
            EyeSuiteImageRecord photo,
            Func<EyeSuiteImageRecord, string> deviceOf)
        {
            return SlotsOfPerson(evaluated, photo, deviceOf, null, null, null);
        }

        /// <summary>
        /// Die Momente der Person des Bildes. Gesendete Schlüssel markieren
        /// vorhandene Momente als beansprucht; ein gesendeter Schlüssel dieser
        /// Datenbank und eines Patienten der Person, der keinem Moment
        /// entspricht, kommt als beanspruchter Moment hinzu.
        /// </summary>
        public static IReadOnlyList<EyeSuiteImageCloudSlot> SlotsOfPerson(
            IEnumerable<EyeSuiteImageEvaluation> evaluated,
            EyeSuiteImageRecord photo,
            Func<EyeSuiteImageRecord, string> deviceOf,
            IEnumerable<string> sentKeys,
            string databaseId,
            IEnumerable<uint> personPatientKeys)
        {
            if (photo == null || deviceOf == null)
                return new EyeSuiteImageCloudSlot[0];

            var person = photo.OrderKey;
            var all = (evaluated ?? Enumerable.Empty<EyeSuiteImageEvaluation>()).Where(other => other != null).ToList();
            var photos = all.Where(other => string.Equals(other.Image.OrderKey, person, StringComparison.Ordinal)).ToList();
            var slots = photos.Select(other => SlotOf(other, deviceOf(other.Image))).ToList();
            if (sentKeys == null || databaseId == null)
                return slots;

            var patientKeys = new HashSet<uint>(personPatientKeys ?? Enumerable.Empty<uint>());
            foreach (var other in photos)
            {
                if (other.Image.PatientFound)
                    patientKeys.Add(other.Image.PatientKey);
            }

            if (photo.PatientFound)
                patientKeys.Add(photo.PatientKey);

            var known = new HashSet<string>(slots.Select(slot => slot.Key), StringComparer.OrdinalIgnoreCase);
            var photoDevice = deviceOf(photo);
            foreach (var sentKey in sentKeys)
            {
                if (sentKey != null && known.Contains(sentKey))
                {
                    for (var index = 0; index < slots.Count; index++)
                    {
                        var slot = slots[index];
                        if (!slot.Claimed && string.Equals(slot.Key, sentKey, StringComparison.OrdinalIgnoreCase))
                            slots[index] = new EyeSuiteImageCloudSlot(slot.Key, slot.DeviceName, slot.Eye, slot.CapturedLocal, true, slot.OwnImageId);
                    }

                    continue;
                }

                EyeSuiteImageKeyParts parts;
                if (sentKey == null
                    || !EyeSuiteImageKeys.TryParse(sentKey, out parts)
                    || !string.Equals(parts.DatabaseId, databaseId, StringComparison.Ordinal)
                    || !patientKeys.Contains(parts.PatientKey))
                    continue;

                var evaluation = all.FirstOrDefault(other => other.Image.ImageKey == parts.ImageKey);
                var device = evaluation != null ? deviceOf(evaluation.Image) : photoDevice;
                var eye = parts.Eye == "XX" ? "OU" : parts.Eye;
                slots.Add(new EyeSuiteImageCloudSlot(sentKey, device, eye, parts.CaptureTime, true));
                known.Add(sentKey);
            }

            return slots;
        }

        /// <summary>
        /// Die Personengruppe einer Tabellenzeile — LASTNAME|FIRSTNAME|
        /// BIRTHDATE, getrimmt, in Großbuchstaben, Datum
        /// yyyyMMdd-invariant; ohne Nach- und Vorname nicht gruppierbar.
        /// </summary>
        public static string PersonKeyOf(string lastName, string firstName, DateTime? birthDate)
        {
            if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
                return null;

            var birth = birthDate.HasValue
                ? birthDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : string.Empty;

            return (lastName ?? string.Empty).Trim().ToUpperInvariant()
                + "|"
                + (firstName ?? string.Empty).Trim().ToUpperInvariant()
                + "|"
                + birth;
        }

        /// <summary>
        /// Der Moment eines ausgewerteten Bildes: beansprucht, wenn es
        /// übergeben, verbucht oder beim Speichern gescheitert ist; ein
        /// Speicherfehler trägt den eigenen Bildschlüssel.
        /// </summary>
        public static EyeSuiteImageCloudSlot SlotOf(EyeSuiteImageEvaluation photo, string deviceName)
        {
            if (photo == null)
                return null;

            var claimed = photo.HandedOver
                || photo.Ledger != null
                || photo.SaveFailure != null;

            return new EyeSuiteImageCloudSlot(
                photo.Key,
                deviceName,
                EyeSuiteImageRecord.FiledEyeOf(photo.Image.Eye),
                photo.Image.CaptureTime,
                claimed,
                photo.SaveFailure?.ImageId);
        }
    }
}
