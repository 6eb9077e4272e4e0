/*
 * Starts the certificate store's stand-in (stubs/CertStore) on a free loopback port, points the
 * program at it through the api_url setting before ApiHelper is first used, sets the account's
 * key as the welcome screen does, and stops the stand-in afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using lanvozo.api;
using Microsoft.Win32;
using Xunit;

namespace lanvozo.Tests
{
    public class CertStoreFixture : IDisposable
    {
        public readonly string apiKey;
        private readonly Process _stub;

        public CertStoreFixture()
        {
            string stubDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/CertStore"));
            // Reads api_key from the text of data.json. This works only while the file writes that
            // member as "api_key": followed by a single space and a quoted run of word characters.
            apiKey = Regex.Match(File.ReadAllText(Path.Combine(stubDir, "data.json")), "\"api_key\": \"(\\w+)\"").Groups[1].Value;

            Process build = start(stubDir, "build");
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _stub = start(stubDir, "bin/Debug/net10.0/CertStore.dll --urls " + url);
            waitForAnswer(url + "/api/app-info");

            using (var key = Registry.CurrentUser.CreateSubKey(RegHelper.REG_PATH))
            {
                key.SetValue("api_url", url + "/api");
            }
            ApiHelper.setApiKeyAsync(apiKey).Wait();
        }

        public void Dispose()
        {
            _stub.Kill();
            _stub.WaitForExit();
            using (var key = Registry.CurrentUser.CreateSubKey(RegHelper.REG_PATH))
            {
                // Passing false means a value that is already gone raises no error.
                key.DeleteValue("api_url", false);
            }
        }

        private static Process start(string dir, string args)
        {
            return Process.Start(new ProcessStartInfo("dotnet", args) { WorkingDirectory = dir, UseShellExecute = false });
        }

        // Any HTTP answer, 401 included, means the stand-in is up.
        private void waitForAnswer(string url)
        {
            // Polls at most 120 times, 500 ms apart, which is about a minute. After that it
            // returns without an error.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    new WebClient().DownloadString(url);
                    return;
                }
                catch (WebException e) when (e.Response == null && !_stub.HasExited)
                {
                    Thread.Sleep(500);
                }
                catch (WebException)
                {
                    return;
                }
            }
        }
    }
}
