/*
 * Checks the helper classes on their own. The encryption calls are round-tripped, and DSA
 * signatures are checked against changed text. Logmanager writes into the entry assembly's folder,
 * which the tests clear of its MajestyMDE*.txt and *.zip files before and after each test. A log
 * whose last write was yesterday is rolled over on the next call: access logs are zipped under a
 * name carrying yesterday's date, error logs are renamed, and zips last read more than a month ago
 * are removed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zip;
using MajestyMDE.Helper;
using Xunit;

namespace MajestyMDE.Tests
{
    public class MdeServiceCryptographyTests
    {
        [Fact]
        public void RijndaelDecryptGivesTheEncryptedTextBack()
        {
            byte[] key1, key2;
            // The text includes non-ASCII characters, so the round trip also covers their
            // encoding. The two keys from encryption are exactly what decryption needs.
            string cipher = MdeServiceCryptography.RijndaelEncrypt("Mandant-Passwort äöü", out key1, out key2);

            Assert.NotEqual("Mandant-Passwort äöü", cipher);
            Assert.Equal("Mandant-Passwort äöü", MdeServiceCryptography.RijndaelDecrypt(cipher, key1, key2));
        }

        [Fact]
        public void DsaVerifyAcceptsTheSignedTextOnly()
        {
            using (var dsa = new DSACryptoServiceProvider())
            {
                // ToXmlString(true) includes the private key for signing, while verification gets
                // only the public part from ToXmlString(false).
                string signature = MdeServiceCryptography.DsaSign("Lizenz 4711", dsa.ToXmlString(true));

                Assert.True(MdeServiceCryptography.DsaVerify("Lizenz 4711", dsa.ToXmlString(false), signature));
                Assert.False(MdeServiceCryptography.DsaVerify("Lizenz 4712", dsa.ToXmlString(false), signature));
                Assert.False(MdeServiceCryptography.DsaVerify(string.Empty, dsa.ToXmlString(false), signature));
            }
        }
    }

    public class LogmanagerTests : IDisposable
    {
        /// <summary>
        /// The folder the logger writes into, the same one the tests read and clear.
        /// </summary>
        private static readonly string Ordner = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// Yesterday as day, month and year joined by dots. The dots in the custom format are
        /// literal, so the current culture does not change them.
        /// </summary>
        private static readonly string Gestern = DateTime.Now.Date.AddDays(-1).ToString("dd.MM.yyyy");

        public LogmanagerTests()
        {
            // Starting from a clean folder removes logs left over from earlier tests or runs.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(Ordner, "MajestyMDE*"))
            {
                // Only .txt and .zip files are removed, so other files starting with MajestyMDE
                // stay.
                if (file.EndsWith(".txt") || file.EndsWith(".zip"))
                    File.Delete(file);
            }
        }

        private static string Datei(string xName)
        {
            return Path.Combine(Ordner, xName);
        }

        [Fact]
        public void LogAccessAppendsALine()
        {
            Logmanager.LogAccess("erste Zeile");
            Logmanager.LogAccess("zweite Zeile");

            string[] lines = File.ReadAllLines(Datei("MajestyMDEAccess.txt"));
            Assert.Equal(2, lines.Length);
            // Each line ends with "): " and the message, after a prefix the logger adds.
            Assert.EndsWith("): zweite Zeile", lines[1]);
        }

        [Fact]
        public void LogOfAnEarlierDayIsZippedAndANewOneBegun()
        {
            File.WriteAllText(Datei("MajestyMDEAccess.txt"), "alter Tag\n");
            // A last-write time from yesterday is what triggers the rollover on the next call.
            File.SetLastWriteTime(Datei("MajestyMDEAccess.txt"), DateTime.Now.AddDays(-1));

            Logmanager.LogAccess("neuer Tag");

            Assert.DoesNotContain("alter Tag", File.ReadAllText(Datei("MajestyMDEAccess.txt")));
            Assert.False(File.Exists(Datei("MajestyMDEAccess" + Gestern + ".txt")));
            using (var zip = ZipFile.Read(Datei("MajestyMDEAccess" + Gestern + ".zip")))
            {
                var text = new MemoryStream();
                Assert.Single(zip.Entries);
                foreach (ZipEntry entry in zip.Entries)
                    entry.Extract(text);
                // The zip holds exactly one entry, with yesterday's text unchanged.
                Assert.Equal("alter Tag\n", System.Text.Encoding.UTF8.GetString(text.ToArray()));
            }
        }

        [Fact]
        public void RolloverUnderACultureWithSlashesStaysInTheFolder()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under en-US the default date format uses slashes, which in a file name would point
            // into subfolders. The zip must still appear in this folder under the dotted name.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                File.WriteAllText(Datei("MajestyMDEAccess.txt"), "alter Tag\n");
                File.SetLastWriteTime(Datei("MajestyMDEAccess.txt"), DateTime.Now.AddDays(-1));

                Logmanager.LogAccess("neuer Tag");
            }
            finally
            {
                // Restored in finally so that a failure here does not leave the culture changed
                // for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.True(File.Exists(Datei("MajestyMDEAccess" + Gestern + ".zip")));
        }

        [Fact]
        public void ErrorLogOfAnEarlierDayIsRenamed()
        {
            File.WriteAllText(Datei("MajestyMDEError.txt"), "alter Fehler\n");
            File.SetLastWriteTime(Datei("MajestyMDEError.txt"), DateTime.Now.AddDays(-1));

            Logmanager.LogError("neuer Fehler");

            // Unlike the access log, yesterday's error log is renamed and not zipped.
            Assert.Equal("alter Fehler\n", File.ReadAllText(Datei("MajestyMDEError" + Gestern + ".txt")));
            Assert.Contains("neuer Fehler", File.ReadAllText(Datei("MajestyMDEError.txt")));
        }

        [Fact]
        public void RolloverRemovesZipsLastReadMoreThanAMonthAgo()
        {
            File.WriteAllText(Datei("MajestyMDEAccess01.01.2026.zip"), "alt");
            // Removal goes by last access time and not by the date in the name. This zip was last
            // read two months ago, while the next one has a current access time.
            File.SetLastAccessTime(Datei("MajestyMDEAccess01.01.2026.zip"), DateTime.Now.AddMonths(-2));
            File.WriteAllText(Datei("MajestyMDEAccess01.12.2026.zip"), "jung");
            File.WriteAllText(Datei("MajestyMDEAccess.txt"), "alter Tag\n");
            File.SetLastWriteTime(Datei("MajestyMDEAccess.txt"), DateTime.Now.AddDays(-1));

            Logmanager.LogAccess("neuer Tag");

            Assert.False(File.Exists(Datei("MajestyMDEAccess01.01.2026.zip")));
            Assert.True(File.Exists(Datei("MajestyMDEAccess01.12.2026.zip")));
            Assert.True(File.Exists(Datei("MajestyMDEAccess" + Gestern + ".zip")));
        }
    }
}
