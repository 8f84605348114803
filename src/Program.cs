/*
 * Checks a remote version file and, when it lists a newer version than the one recorded in the
 * registry, downloads the installer into the Public known folder. It then sets the installer to
 * run at the next logon through a batch file registered under the current user's RunOnce key.
 * Control runs from Main through CheckIfNewVersion, GetInstaller, SaveBytes2File, PrepareInstall,
 * WriteBatchFile and WriteRunOnceValue, and each step returns a bool that decides whether the next
 * one runs. All logging goes through one Logger and the "Updater" TraceSwitch, which defaults to
 * Warning, so WarnIf and ErrorIf lines appear and DebugIf and InfoIf lines do not unless
 * configuration raises the switch.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace _3dSolarSystemUpdaterN
{
    class Program
    {
        /// <summary>
        /// Joined with VERSIONTXT into a plain http URL in Main.
        /// </summary>
        public const string WWW_SERVERNAME = "www.downloads.example";
        public const string VERSIONTXT = "/install/version.txt";
        public const string BATCHFILENAME = "3dsolar.bat";
        private static Logger log = new Logger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The third argument is the default level, "Warning". A switch entry named "Updater" in
        /// the application configuration can override it.
        /// </summary>
        private static TraceSwitch ts = new TraceSwitch("Updater", string.Empty, TraceLevel.Warning.ToString());

        static void Main(string[] args)
        {
            log.WarnIf(ts, "Check to see if 3dSolarSystem needs to be updated...");
            int installerSize = 0;
            string url = string.Empty;
            string request = string.Format("http://{0}{1}", WWW_SERVERNAME, VERSIONTXT);
            string result = HttpRequestUtil.GetRequest(request, string.Empty, string.Empty);

            bool newVersionAvailable = CheckIfNewVersion(result, out installerSize, out url);

            if (newVersionAvailable)
            {
                // The bool result is not used. Nothing is installed now; the installer runs only
                // at logon through RunOnce.
                GetInstaller(installerSize, url);
            }
        }

        /// <summary>
        /// Get this from the server and store it in the public folder.
        /// 
        /// if it matches the predicted filesize then run that version
        /// </summary>
        /// <param name="size"></param>
        /// <param name="url"></param>
        private static bool GetInstaller(int size, string url)
        {
            // The whole installer is downloaded into memory. Its length must equal the size from
            // the version file, so a download of any other length is dropped and false is
            // returned. The saved file takes the last segment of the URL path as its name, for
            // example Setup.exe.
            bool result = false;
            log.WarnIf(ts, "GetInstaller( size={0}, url='{1}' );", size, url);
            var uri = new Uri(url);

            string dir = KnownFolderPaths.KnownFolders.GetPath(KnownFolderPaths.KnownFolder.Public);
            // The path is built with a backslash, which ties it to Windows paths.
            string batfile = string.Format("{0}\\{1}", dir, BATCHFILENAME);
            string storeFilename = string.Empty;

            byte[] installer = HttpRequestUtil.GetBytesFromUrl(url);

            if (installer.Length == size)
            {
                string nameFile = Path.GetFileName(uri.AbsolutePath);
                storeFilename = string.Format("{0}\\{1}", dir, nameFile);

                bool saved = SaveBytes2File(installer, storeFilename);

                if (saved)
                {
                    result = PrepareInstall(batfile, storeFilename);
                }
            }
            return result;
        }

        /// <summary>
        /// File.Create replaces any existing file of the same name.
        /// </summary>
        private static bool SaveBytes2File(byte[] installer, string filename)
        {
            bool result = false;
            try
            {
                using (Stream destination = File.Create(filename))
                {
                    destination.Write(installer, 0, installer.Length);
                }
                result =  true;
            }
            catch (Exception ex)
            {
                log.WarnIf(ts, "****EXCEPTION {0}", ex);
            }
            return result;
        }
        private static bool PrepareInstall(string batchFilePath, string storeFilename)
        {
            bool result = false;
            log.WarnIf(ts, "PrepareInstall( batchFilePath='{0}', storeFilename='{1}' );", batchFilePath, storeFilename);
            try
            {
                // The batch file is written before the registry value that points at it, so the
                // RunOnce value is never set without a batch file there.
                bool batchWritten = WriteBatchFile(batchFilePath, storeFilename);
                if (batchWritten)
                {
                    bool done = WriteRunOnceValue(@"3dsolar", batchFilePath);
                    if (done)
                    {
                        log.WarnIf(ts, @"RunOnce key set");
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnIf(ts, "****EXCEPTION {0}", ex);
            }
            return result;
        }

        /// <summary>
        /// This is trying to write out the bat file
        /// </summary>
        /// <param name="batchfilepath"></param>
        /// <param name="storeFilename"></param>
        private static bool WriteBatchFile(string batchfilepath, string storeFilename)
        {
            // Writes three lines: run the installer by its full path, delete the installer once it
            // returns, then delete the batch file itself.
            bool result = false;
            log.WarnIf(ts, @"WriteBatchFile( '{0}', '{1}' );", batchfilepath, storeFilename);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(storeFilename);
            sb.AppendLine(string.Format(@"DEL {0}", storeFilename));
            // %~f0 expands to the batch file's own full path, and "(goto) 2>nul" lets cmd delete
            // the running script without reporting it as missing.
            sb.AppendLine("(goto) 2>nul & del \"%~f0\"");

            try
            {
                File.WriteAllText(batchfilepath, sb.ToString());
                result = true;
            }
            catch (Exception ex)
            {
                log.WarnIf(ts, "****EXCEPTION {0}", ex);
            }
            return result;
        }

        /// <summary>
        /// Check the version.txt on the localhost
        /// </summary>
        /// <param name="versionTxt"></param>
        /// <param name="downloadSize"></param>
        /// <param name="url"></param>
        private static bool CheckIfNewVersion(string versionTxt, out int downloadSize, out string url)
        {
            // Expects three lines: version, size in bytes and download URL, with a newline after
            // the first two. Because "." does not match "\n" but does match "\r", Trim strips CRLF
            // endings. Each match overwrites the outputs, so the last triple wins, and a value
            // that fails to parse leaves 0.
            bool result = false;

            log.WarnIf(ts, "CheckIfNewVersion( versionTxt='{0}', out downloadSize, out url );", versionTxt.Replace("\r", "\\r").Replace("\n", "\\n"));

            downloadSize = 0;
            url = string.Empty;
            double versioncontent = 0.0;
            Single runningVersionContent = Version.VersionContent;

            if (!string.IsNullOrEmpty(versionTxt))
            {
                MatchCollection matches = Regex.Matches(versionTxt, @"(?<version>.*)\n(?<size>.*)\n(?<filename>.*)");

                foreach (Match m in matches)
                {
                    try
                    {
                        string val = m.Groups["version"].Value.Trim();
                        double.TryParse(val, out versioncontent);
                        val = m.Groups["size"].Value.Trim();
                        int.TryParse(val, out downloadSize);

                        url = m.Groups["filename"].Value.Trim();

                        log.DebugIf(ts, "version: {0}", versioncontent);
                        log.DebugIf(ts, @"size: {0}", downloadSize);
                        log.DebugIf(ts, @"filename: {0}", url);
                    }
                    catch (Exception ex)
                    {
                        log.ErrorIf(ts, "****Exception:\n{0}\n", ex.ToString());
                    }
                }
                // Example: registry major 1, minor 4 gives the float 1.0004f, which is about
                // 1.00039995 as a double, and rounding gives 1.0004. A file version of 1.0005 is
                // then newer. When nothing matched, the version stays 0.0 and the result is false.
                result = versioncontent > Math.Round(runningVersionContent, 4);
                log.WarnIf(ts, "if( versionContent({0}) > runningVersionContent({1}) ) : {2}", versioncontent, runningVersionContent, result);
            }

            log.DebugIf(ts, "versioncontent={0};\t downloadSize={1};\t url='{2}';\t result={3};\t VERSIONCONTENT={4};", versioncontent, downloadSize, url, result, runningVersionContent);
            log.InfoIf(ts, "downloadSize={0}", downloadSize);
            log.InfoIf(ts, "url='{0}'", url);

            log.WarnIf(ts, "...CheckIfNewVersion() returning( {0} );", result );

            return result;
        }

        /// <summary>
        /// Registry.SetValue creates the key if it is missing and stores the value as a string.
        /// Windows runs each RunOnce value once at the next logon and removes it. Exceptions are
        /// logged, and false is returned.
        /// </summary>
        public static bool WriteRunOnceValue(string valueName, string value)
        {
            log.WarnIf(ts, "WriteRunOnceValue( valueName='{0}', value='{1}' );", valueName, value);
            bool result = false;
            try
            {
                string keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\RunOnce";
                log.WarnIf(ts, "Registry.SetValue( keyName='{0}', valueName='{1}', value='{2}' );", keyName, valueName, value);
                Registry.SetValue(keyName, valueName, value);
                result = true;
            }
            catch (Exception ex)
            {
                log.ErrorIf(ts, "****Exception:\n{0}\n", ex.ToString());
            }
            return result;
        }
    }
}
