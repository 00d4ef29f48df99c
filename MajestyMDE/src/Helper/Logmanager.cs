/*
 * Appends timestamped lines to three log files in the entry assembly's directory, and rotates each
 * file once its creation date is no longer today. The access and ArbgangZustand logs are renamed
 * to a dated name, packed into a zip, and the text copy is deleted. The error log is only renamed.
 * After a rotation, RemoveOldLogfiles prunes that log's older files. Every entry has the form "
 * <timestamp> (V: <version>): <text>", with the version read from the entry assembly. A new file
 * gets today's creation time, because the next call compares against that time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Ionic.Zip;

namespace MajestyMDE.Helper
{
    public static class Logmanager
    {
        #region Methods (4) 

        // Public Methods (3) 

        public static void LogAccess(string xLogText)
        {
            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string logFileName = currentDirectory + "\\MajestyMDEAccess.txt";
            string version;

            #region File raus packen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde
            if (File.Exists(logFileName))
            {
                // Only the date parts are compared, so a file created earlier today keeps
                // receiving lines. The first call on any later day triggers rotation, even after
                // several days without calls.
                if (File.GetCreationTime(logFileName).Date != DateTime.Now.Date)
                {
                    // The suffix is the old file's creation date formatted as dd.MM.yyyy, so each
                    // rotated log carries the day it was started rather than the day it was
                    // rotated.
                    string txtFilename = currentDirectory + "\\MajestyMDEAccess" + File.GetCreationTime(logFileName).Date.ToString("dd.MM.yyyy") + ".txt";
                    string zipFileName = currentDirectory + "\\MajestyMDEAccess" + File.GetCreationTime(logFileName).Date.ToString("dd.MM.yyyy") + ".zip";

                    // Moving first frees the active name, so the write below starts a new file.
                    // The text copy is deleted only after zip.Save has written the archive.
                    File.Move(logFileName, txtFilename);

                    using (ZipFile zip = new ZipFile(zipFileName))
                    {
                        zip.AddFile(txtFilename);
                        zip.Save();
                    }
                    File.Delete(txtFilename);
                    // Pruning runs only when a rotation happens, not on every call.
                    Logmanager.RemoveOldLogfiles(currentDirectory, "MajestyMDEAccess", ".ZIP");
                }
            }
            #endregion File raus packen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde

            try
            {
                // Any exception while reading the version leaves it empty, so the entry is still
                // written.
                version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                version = string.Empty;
            }

            if (!File.Exists(logFileName))
            {
                File.Create(logFileName).Close();
                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
                // Stamping the creation time after the write makes the next call's date check
                // treat this file as today's, whatever creation time the file system assigned.
                File.SetCreationTime(logFileName, DateTime.Now);
            }
            else
            {
                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
            }
        }

        public static void LogArbgangZustand(string xLogText)
        {
            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string logFileName = currentDirectory + "\\MajestyMDEArbgangZustand.txt";
            string version;

            #region File raus packen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde
            if (File.Exists(logFileName))
            {
                // Same daily rotation as LogAccess, using the MajestyMDEArbgangZustand base name.
                if (File.GetCreationTime(logFileName).Date != DateTime.Now.Date)
                {
                    string txtFilename = currentDirectory + "\\MajestyMDEArbgangZustand" + File.GetCreationTime(logFileName).Date.ToString("dd.MM.yyyy") + ".txt";
                    string zipFileName = currentDirectory + "\\MajestyMDEArbgangZustand" + File.GetCreationTime(logFileName).Date.ToString("dd.MM.yyyy") + ".zip";

                    File.Move(logFileName, txtFilename);

                    using (ZipFile zip = new ZipFile(zipFileName))
                    {
                        zip.AddFile(txtFilename);
                        zip.Save();
                    }
                    File.Delete(txtFilename);
                    Logmanager.RemoveOldLogfiles(currentDirectory, "MajestyMDEArbgangZustand", ".ZIP");
                }
            }
            #endregion File raus packen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde

            try
            {
                version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                version = string.Empty;
            }

            if (!File.Exists(logFileName))
            {
                File.Create(logFileName).Close();
                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
                File.SetCreationTime(logFileName, DateTime.Now);
            }
            else
            {
                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
            }
        }

        public static void LogError(string xLogText)
        {

            string version;
            try
            {
                version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                version = string.Empty;
            }

            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string logFileName = currentDirectory + "\\MajestyMDEError.txt";

            #region File umbenennen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde
            if (File.Exists(logFileName))
            {
                if (File.GetCreationTime(logFileName).Date != DateTime.Now.Date)
                {
                    // Unlike the other two logs, the previous file is only renamed to a dated
                    // .txt, so the pruning below targets .TXT files instead of zip archives.
                    File.Move(logFileName, currentDirectory + "\\MajestyMDEError" + File.GetCreationTime(logFileName).Date.ToString("dd.MM.yyyy") + ".txt");
                    Logmanager.RemoveOldLogfiles(currentDirectory, "MajestyMDEError", ".TXT");
                }
            }
            #endregion File umbenennen wenn log-txt File schon vorhanden ist und am Vortag erstellt wurde

            if (!File.Exists(logFileName))
            {
                File.Create(logFileName).Close();
                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
                File.SetCreationTime(logFileName, DateTime.Now);
            }
            else
            {

                StreamWriter vWriter = new StreamWriter(logFileName, true);
                vWriter.WriteLine(" {0} (V: {1}): {2}", DateTime.Now, version, xLogText);
                vWriter.Close();
            }
        }

        // Private Methods (1) 

        private static void RemoveOldLogfiles(string xDirectoryname, string xFilename, string xFileExtension)
        {
            foreach (var filename in Directory.GetFiles(xDirectoryname))
            {
                FileInfo currentFile = new FileInfo(filename);
                // The name test is a case-insensitive substring match. Only the file's extension
                // is upper-cased, so xFileExtension must be passed in upper case, such as ".ZIP"
                // or ".TXT", to match at all.
                if (currentFile.Name.ToUpper().Contains(xFilename.ToUpper()) && currentFile.Extension.ToUpper() == xFileExtension)
                {
                    // Age is measured by last access time against one calendar month before now.
                    // Because AddMonths(-1) goes back at least 28 days, a file last accessed 27
                    // days ago always survives.
                    if (currentFile.LastAccessTime < DateTime.Now.AddMonths(-1))
                    {
                        currentFile.Delete();
                    }
                }
            }
        }

        #endregion Methods 
    }
}
