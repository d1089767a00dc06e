using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Tests.Agent;
using Xunit;

namespace LORVIDEX.Tests.App
{
    /// <summary>A test that needs the MariaDB server .ci/run starts on 127.0.0.1:3306; skipped, saying so, when none answers.</summary>
    public sealed class MariaDbFactAttribute : FactAttribute
    {
        public const int Port = 3306;

        public MariaDbFactAttribute()
        {
            try
            {
                using (var probe = new TcpClient())
                    if (probe.ConnectAsync("127.0.0.1", Port).Wait(2000) && probe.Connected) return;
            }
            catch (Exception) { }
            Skip = "No MariaDB answers on 127.0.0.1:" + Port + " (.ci/run installs mariadb-server and starts it).";
        }
    }

    /// <summary>
    /// EyeSuiteConnectorService's database pass against a real MariaDB (EnsureClientAsync, FetchDatabaseAsync,
    /// FetchEyeSuiteImageListAsync): connect with the card's settings, read the change stamp, the exam list and the
    /// photo list. The test makes its own EyeSuite-shaped database, a read-only user and the rows, as root through
    /// the server's socket.
    /// </summary>
    public sealed class EyeSuiteDatabaseTests : IDisposable
    {
        const string Password = "Pw-eyesuite-7";
        const string Uuid = "5b1e-77aa-patient-one";
        readonly string mDb = "es_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        string User => mDb + "_r";
        bool mMade;

        static void Admin(string sql)
        {
            (int code, string output) = Child.RunAsync(null, "mariadb", "--batch", "-u", "root", "-e", sql).GetAwaiter().GetResult();
            Assert.True(code == 0, "mariadb as root: " + output);
        }

        void Make(bool eyeSuiteTables)
        {
            mMade = true;
            Admin("CREATE DATABASE " + mDb + "; CREATE USER '" + User + "'@'%' IDENTIFIED BY '" + Password + "';"
                + " GRANT SELECT ON " + mDb + ".* TO '" + User + "'@'%';");
            if (!eyeSuiteTables) return;
            Admin("USE " + mDb + ";"
                + " CREATE TABLE tbl_basic_patient (pk_patient INT UNSIGNED PRIMARY KEY, patientid VARCHAR(64), name VARCHAR(64), firstname VARCHAR(64),"
                + " birthdate DATE, gender INT, ethnicity INT NULL, lastcall DATETIME NULL, deleteflag TINYINT, uuid VARCHAR(64));"
                + " CREATE TABLE tbl_basic_examination (pk_examination INT UNSIGNED PRIMARY KEY, fk_patid INT UNSIGNED, category INT, method INT,"
                + " deleteflag TINYINT, fk_archive INT UNSIGNED, timestamp DATETIME);"
                + " CREATE TABLE tbl_peri_examination (pk_id INT UNSIGNED PRIMARY KEY, fk_examid INT UNSIGNED, eye INT, device_id INT, program VARCHAR(32),"
                + " status VARCHAR(16), strategy INT, examduration TIME, stimulus INT, duplicate_flag TINYINT, exambin LONGBLOB);"
                + " CREATE TABLE tbl_basic_version (modul INT, dbversion VARCHAR(16));"
                + " CREATE TABLE tbl_img_examination (pk_imaging INT UNSIGNED PRIMARY KEY, fk_examid INT UNSIGNED, eye INT, device VARCHAR(32), program VARCHAR(32),"
                + " timestamp DATETIME, medium INT, image_main_path VARCHAR(255), image_sub_path VARCHAR(255), imagename VARCHAR(64), extension VARCHAR(8),"
                + " crc32 INT, deleteflag TINYINT, note BLOB, thumbnail BLOB, setting BLOB, manipulation BLOB);"
                + " INSERT INTO tbl_basic_version VALUES (1, '2.9.0');"
                + " INSERT INTO tbl_basic_patient VALUES (2, 'P-200', 'Rossi', 'Luca', '1955-01-02', 1, 3, NULL, 0, 'second-uuid'),"
                + " (1, 'P-100', 'Muster', 'Anna', '1960-05-01', 2, NULL, '2025-03-04 10:00:00', 0, '" + Uuid + "');"
                // 10: a static perimetry exam with its record; 11: deleted, no record; 12: an imaging exam (its peri row is
                // not a perimetry exam); 13: static perimetry without a peri row.
                + " INSERT INTO tbl_basic_examination VALUES (10, 1, 1000, 1, 0, 0, '2025-03-04 10:11:12'), (11, 2, 1000, 1, 1, 4, '2025-03-05 09:00:00'),"
                + " (12, 1, 1020, 6, 0, 0, '2025-03-04 10:20:00'), (13, 2, 1000, 1, 0, 0, '2025-03-06 08:00:00');"
                + " INSERT INTO tbl_peri_examination VALUES (100, 10, 1, 7, '30-2', 'ok', 2, '00:05:30', 3, 0, X'0102030405'),"
                + " (101, 11, 0, 7, '24-2', 'ok', 2, NULL, 3, 0, NULL), (102, 12, 0, 7, 'x', 'ok', 0, NULL, 0, 0, X'01');"
                // 500: a photo of exam 12; 501: deleted in EyeSuite; 502: filed under an exam that is not there.
                + " INSERT INTO tbl_img_examination VALUES"
                + " (500, 12, 1, 'IM900', 'Photo', '2025-03-04 10:21:00', 1, 'D:\\\\img', '2025\\\\03', 'img500', 'jpg', 12345, 0, NULL, X'FFD8', NULL, NULL),"
                + " (501, 12, 0, 'IM900', 'Photo', '2025-03-04 10:22:00', 1, 'D:\\\\img', '2025\\\\03', 'img501', 'jpg', 23456, 1, NULL, NULL, NULL, NULL),"
                + " (502, 999, 0, 'IM900', 'Photo', NULL, 1, 'D:\\\\img', '2025\\\\03', 'img502', 'jpg', 0, 0, NULL, NULL, NULL, NULL);");
        }

        EyeSuiteConnectionSettings Settings() =>
            new EyeSuiteConnectionSettings("127.0.0.1", MariaDbFactAttribute.Port.ToString(), mDb, User);

        // As EnsureClientAsync connects (ConnectTimeout, SocketReadTimeout, QueryTimeout).
        static MySqlWireClient Connect(EyeSuiteConnectionSettings settings, string password) =>
            MySqlWireClient.Connect(settings.ToOptions(password, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)), CancellationToken.None);

        // The pass: the change stamp and the exam list (FetchDatabaseAsync), the records (EyeSuiteExamList.Records),
        // then the photo list and its stamp (FetchEyeSuiteImageListAsync), over one read-only connection.
        [MariaDbFact]
        public void PassReadsTheExamsAndPhotosTheRowsHold()
        {
            Make(true);
            EyeSuiteConnectionSettings settings = Settings();
            Assert.True(settings.IsUsable, settings.Problem);
            CancellationToken ct = CancellationToken.None;
            using (MySqlWireClient client = Connect(settings, Password))
            {
                EyeSuiteDatabaseStamp stamp = EyeSuiteDatabaseStamp.Read(client, ct);
                Assert.Equal((3L, 1L, 13L, 3L, 102L, 2L), (stamp.StaticExams, stamp.DeletedStaticExams, stamp.MaxExamKey, stamp.PerimetryRows, stamp.MaxPeriKey, stamp.Patients));
                Assert.Equal(new DateTime(2025, 3, 6, 8, 0, 0), stamp.NewestStaticExam);

                EyeSuiteExamListRead read = EyeSuiteExamList.Read(new EyeSuiteDatabase(client), settings, ct);
                Assert.Equal((EyeSuiteLedger.DatabaseIdFromPatientUuid(Uuid), false), (read.DatabaseId, read.DatabaseIdFromServer));
                Assert.Equal(new uint[] { 1, 2 }, read.Patients.Select(p => p.PatientKey));
                EyeSuitePatientRow anna = read.Patients[0];
                Assert.Equal(("P-100", "Muster", "Anna", new DateTime(1960, 5, 1), 2, null, new DateTime(2025, 3, 4, 10, 0, 0)),
                    (anna.PatientId, anna.LastName, anna.FirstName, anna.BirthDate, anna.GenderCode, anna.EthnicityCode, anna.LastCall));

                var records = EyeSuiteExamList.Records(read.Exams, read.Patients, new EyeSuiteRecordCache());
                Assert.Equal(new[] { "10 OS Muster printable", "11 OD Rossi deleted" },
                    records.Select(r => r.ExamKey + " " + r.Eye + " " + r.Patient.LastName + (r.IsPrintable ? " printable" : r.Exam.Deleted ? " deleted" : "")));
                EyeSuiteStaticExamRow exam = records[0].Exam;
                Assert.Equal((100u, 7, "30-2", TimeSpan.FromSeconds(330), 5L, new DateTime(2025, 3, 4, 10, 11, 12)),
                    (exam.PeriKey, exam.DeviceId, exam.Program, exam.Duration, exam.ExamBinaryLength, exam.Timestamp));
                Assert.Equal((0L, (TimeSpan?)null, 4u), (records[1].Exam.ExamBinaryLength, records[1].Exam.Duration, records[1].Exam.ArchiveKey));

                EyeSuiteImageListRead photos = EyeSuiteImageList.FromDatabase(client, new EyeSuiteImageListOptions { NewestFirst = true }, ct, null);
                Assert.True(photos.TablePresent);
                Assert.Equal(new[] { "500 None", "502 ExamMissing" }, photos.Images.Select(i => i.ImageKey + " " + i.Hold).OrderBy(s => s));
                EyeSuiteImageRecord photo = photos.Sendable.Single();
                Assert.Equal(("P-100", "Muster", Uuid, EyeSuiteImageEye.OS, "img500.jpg", 12345, true, new DateTime(2025, 3, 4, 10, 21, 0)),
                    (photo.PatientId, photo.LastName, photo.PatientUuid, photo.Eye, photo.ImageName + "." + photo.Extension, photo.Crc32, photo.HasThumbnail, photo.CaptureTime));
                EyeSuiteImageStamp photoStamp = EyeSuiteImageStamp.Read(client, ct);
                Assert.Equal((3L, 1L, 502L), (photoStamp.Rows, photoStamp.DeletedRows, photoStamp.MaxImageKey));
                Assert.False(client.IsBroken);
            }
        }

        // What the pass reports when it cannot read: the password refused at connect (EnsureClientAsync classifies
        // with connecting = true), a database without EyeSuite's tables (the list read, NoteDatabaseFailureAsync with
        // connecting = false) where the photo list is simply absent, and no server at the address.
        [MariaDbFact]
        public void RefusedPasswordAndForeignDatabaseAreToldApart()
        {
            Make(false);
            EyeSuiteConnectionSettings settings = Settings();

            Exception refused = Assert.ThrowsAny<Exception>(() => Connect(settings, "not-the-password"));
            EyeSuiteConnectionProblem problem = EyeSuiteConnectionAdvice.Classify(refused, true);
            Assert.True(problem == EyeSuiteConnectionProblem.AccessDenied, problem + ": " + refused);
            Assert.Equal("access denied", EyeSuiteConnectionAdvice.StateOf(problem));

            using (MySqlWireClient client = Connect(settings, Password))
            {
                var notEyeSuite = Assert.Throws<EyeSuiteDatabaseNotRecognizedException>(
                    () => EyeSuiteExamList.Read(new EyeSuiteDatabase(client), settings, CancellationToken.None));
                Assert.Contains("tbl_basic_patient, tbl_basic_examination, tbl_peri_examination", notEyeSuite.Message);
                Assert.Equal(EyeSuiteConnectionProblem.NotEyeSuite, EyeSuiteConnectionAdvice.Classify(notEyeSuite, false));
                Assert.False(EyeSuiteImageList.FromDatabase(client, new EyeSuiteImageListOptions(), CancellationToken.None, null).TablePresent);
            }

            var nobody = new EyeSuiteConnectionSettings("127.0.0.1", Wait.FreePort().ToString(), mDb, User);
            Exception unreachable = Assert.ThrowsAny<Exception>(() => Connect(nobody, Password));
            Assert.Equal(EyeSuiteConnectionProblem.CannotReach, EyeSuiteConnectionAdvice.Classify(unreachable, true));
        }

        public void Dispose()
        {
            if (mMade) Admin("DROP DATABASE IF EXISTS " + mDb + "; DROP USER IF EXISTS '" + User + "'@'%';");
        }
    }
}
