/*
 * Checks the server for a newer app version and replaces the running executable with a downloaded
 * one. checkForUpdateAsync stores the server's AppInfo in a static field. isUpdateAvailable,
 * getAvailableVersion and the download read that field, so the check must run before them.
 * updateAsync chains the check, a download to lanvozo.upd next to the program, a file swap that
 * keeps a lanvozo.bak backup, and a restart.
 */
using lanvozo.api;
using static lanvozo.api.Json;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace lanvozo
{
    class UpdateHelper
    {
        /// <summary>
        /// Both files sit in the application's base directory, so updating needs write access
        /// there.
        /// </summary>
        private static readonly string UPDATE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanvozo.upd");
        private static readonly string BACKUP_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lanvozo.bak");

        private static AppInfo _appInfo;

        public static async Task<bool> checkForUpdateAsync()
        {
            _appInfo = await ApiHelper.getAppInfo();
            return isUpdateAvailable();
        }

        public static bool isUpdateAvailable()
        {
            if (_appInfo == null || _appInfo.version == null || _appInfo.version.Length == 0)
            {
                return false;
            }

            try
            {
                var thisVersion = Assembly.GetExecutingAssembly().GetName().Version;
                
                // The server version needs at least three dot-separated integers. For example,
                // "2.4.1" against a running 2.3.9 is newer through the minor part. Fewer parts or
                // a non-number throw and give false. Any fourth part is ignored, and so is the
                // assembly's revision.
                var newVersion = _appInfo.version.Split('.');
                var newVersionMajor = int.Parse(newVersion[0]);
                var newVersionMinor = int.Parse(newVersion[1]);
                var newVersionBuild = int.Parse(newVersion[2]);

                return (newVersionMajor > thisVersion.Major) ||
                    (newVersionMajor == thisVersion.Major && newVersionMinor > thisVersion.Minor) ||
                    (newVersionMajor == thisVersion.Major && newVersionMinor == thisVersion.Minor && newVersionBuild > thisVersion.Build);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string getAvailableVersion()
        {
            if (_appInfo == null || _appInfo.version == null || _appInfo.version.Length == 0)
            {
                return null;
            }

            return _appInfo.version;
        }

        // Returns error message, or null when no update is available or the software was updated
        public static async Task<string> updateAsync()
        {
            if (!await checkForUpdateAsync())
            {
                return null;
            }

            // Download
            var result = await downloadUpdateAsync();
            if (result != null)
            {
                return result;
            }

            // Replace
            var thisAppFile = Assembly.GetExecutingAssembly().Location;
            // The current file moves to the backup name first, which frees its path for the
            // downloaded file. A stale backup is deleted beforehand because File.Move does not
            // overwrite.
            try
            {
                if (File.Exists(BACKUP_PATH))
                {
                    File.Delete(BACKUP_PATH);
                }

                File.Move(thisAppFile, BACKUP_PATH);
                File.Move(UPDATE_PATH, thisAppFile);
            }
            catch (Exception e)
            {
                // Put the application back when the new file could not take its place
                if (File.Exists(BACKUP_PATH) && !File.Exists(thisAppFile))
                {
                    // The original is restored only when its path is empty and a backup exists,
                    // which is the case where the second move failed after the first one
                    // succeeded.
                    File.Move(BACKUP_PATH, thisAppFile);
                }

                LogHelper.e("Update replacement error: " + e.Message);
                return "(R) " + e.Message;
            }

            // Restart
            System.Diagnostics.Process.Start(thisAppFile);
            Application.Current.Shutdown();

            return null;
        }

        private static async Task<string> downloadUpdateAsync()
        {
            try
            {
                var client = new WebClient();
                await client.DownloadFileTaskAsync(_appInfo.url, UPDATE_PATH);
                return null;
            }
            catch (Exception e)
            {
                string message;
                // A protocol error with a response yields "(StatusCode) description", for example
                // "(NotFound) Not Found". Other web errors prefer the inner exception's message.
                // Each result gets the "(D)" prefix, while replacement errors get "(R)".
                if (e is WebException)
                {
                    var webEx = (WebException)e;
                    if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                    {
                        var response = (HttpWebResponse)webEx.Response;
                        message = "(" + response.StatusCode + ") " + response.StatusDescription;
                    }
                    else if (webEx.InnerException != null)
                    {
                        message = webEx.InnerException.Message;
                    }
                    else
                    {
                        message = webEx.Message;
                    }
                }
                else
                {
                    message = e.Message;
                }

                LogHelper.e("Update download error: " + message);
                return "(D) " + message;
            }
        }
    }
}
