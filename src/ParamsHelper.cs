/*
 * Turns the process's command-line arguments into actions on the main window and builds argument
 * strings in the same format. handleArguments reads flags such as -install or -delete with their
 * values and calls the matching MainWindow method. The getArgs methods produce these strings, and
 * restartWithAdminRights starts this executable again, elevated, with them and shuts the current
 * instance down, so the elevated instance repeats the action through handleArguments.
 * hasAdminRights lets callers decide whether that restart is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;

namespace lanvozo
{
    class ParamsHelper
    {
        /// <summary>
        /// These flags must match the literals written by the getArgs methods below, because those
        /// strings are parsed back here.
        /// </summary>
        private const string ARG_INSTALL = "-install";
        private const string ARG_DELETE = "-delete";
        private const string ARG_CERT_ID = "-cert-id";
        private const string ARG_CERT_PATH = "-cert-path";
        private const string ARG_CERT_PWD = "-cert-password";
        private const string ARG_CERT_THUMB = "-cert-thumbprint";
        private const string ARG_MACHINE = "-machine";

        private const string ARG_CREATE_CSR = "-create-csr";
        private const string ARG_ACCEPT_CSR = "-accept-csr";
        
        private const string ARG_REISSUE = "-reissue";
        private const string ARG_REISSUE_CANCEL = "-reissue-cancel";

        public static void handleArguments(MainWindow mainWindow)
        {
            string[] args = Environment.GetCommandLineArgs();

            var pairs = new Dictionary<string, string>();
            // Index 0 is skipped because GetCommandLineArgs puts the executable path there.
            for (int i = 1; i < args.Length; i++)
            {
                // A password or path is taken as it is, even when it begins with a dash
                if (args.Length == i + 1 || (args[i + 1].StartsWith("-") && args[i] != ARG_CERT_PWD && args[i] != ARG_CERT_PATH))
                {
                    // A flag that stands last, or is followed by another dash-prefixed flag, gets
                    // an empty value; for example "-install -cert-id 7 -machine" gives {-install:
                    // "", -cert-id: "7", -machine: ""}. The Length check comes first, so args[i +
                    // 1] is never read past the end.
                    pairs.Add(args[i], string.Empty);
                }
                else
                {
                    // The next argument is taken as this flag's value and skipped. Add throws if
                    // the same flag appears twice, and that exception leaves handleArguments.
                    pairs.Add(args[i], args[i + 1]);
                    i++;
                }
            }

            // Each section below runs on its own, in this order, so a command line carrying
            // several action flags performs all of them.
            if (pairs.ContainsKey(ARG_INSTALL))
            {
                bool machine = pairs.ContainsKey(ARG_MACHINE);
                
                // Install cert
                string certPwd;
                // certPwd stays null when no -cert-password was given; a -cert-password standing
                // last gives the empty string instead.
                pairs.TryGetValue(ARG_CERT_PWD, out certPwd);

                string certIdS;
                pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        // A non-numeric id makes int.Parse throw; that exception, and any
                        // exception from the MainWindow call, is dropped silently.
                        int certId = int.Parse(certIdS);
                        mainWindow.installOrderCert(certId, machine);
                    }
                    catch {
                        // Ignore
                    }
                }

                string certPath;
                pairs.TryGetValue(ARG_CERT_PATH, out certPath);
                // An id and a path can both be given, and then both installs run.
                if (certPath != null)
                {
                    mainWindow.handleSystemCertificateInstall(certPath, certPwd, machine);
                }
            }
            
            // Deletion can address a certificate by order id, by thumbprint, or by both.
            if (pairs.ContainsKey(ARG_DELETE))
            {
                bool machine = pairs.ContainsKey(ARG_MACHINE);
                
                // Delete cert
                string certIdS;
                pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        int certId = int.Parse(certIdS);
                        mainWindow.uninstallOrderCert(certId, machine);
                    }
                    catch
                    {
                        // Ignore
                    }
                }

                string certThumbprint;
                pairs.TryGetValue(ARG_CERT_THUMB, out certThumbprint);
                if (certThumbprint != null)
                {
                    mainWindow.handleSystemCertificateRemove(certThumbprint, machine);
                }
            }

            // Create CSR
            if (pairs.ContainsKey(ARG_CREATE_CSR))
            {
                string certIdS; pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        int certId = int.Parse(certIdS);
                        mainWindow.createCSR(certId);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }

            // Accept CSR
            if (pairs.ContainsKey(ARG_ACCEPT_CSR))
            {
                string certIdS; pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        int certId = int.Parse(certIdS);
                        mainWindow.acceptCSR(certId);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }

            // Reissue
            if (pairs.ContainsKey(ARG_REISSUE))
            {
                string certIdS; pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        int certId = int.Parse(certIdS);
                        mainWindow.reissueCert(certId);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }

            if (pairs.ContainsKey(ARG_REISSUE_CANCEL))
            {
                string certIdS; pairs.TryGetValue(ARG_CERT_ID, out certIdS);
                if (certIdS != null)
                {
                    try
                    {
                        int certId = int.Parse(certIdS);
                        mainWindow.cancelReissueCert(certId);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }

        /// <summary>
        /// Quotes a value so that Windows command-line parsing gives it back unchanged. Backslashes
        /// directly before a quote are doubled and the quote is escaped, so a\"b becomes "a\\\"b".
        /// Trailing backslashes are doubled so they do not escape the closing quote, so C:\dir\
        /// becomes "C:\dir\\". Null yields an empty string with no quotes.
        /// </summary>
        private static string quoteArg(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public static string getArgsInstallCertId(int certId, string certPwd, bool machine)
        {
            string args = "-install -cert-id " + certId;

            // The password is added only when it is given, so the restarted process sees null
            // again, while an empty password travels as "".
            if (certPwd != null)
            {
                args += " -cert-password " + quoteArg(certPwd);
            }

            if (machine)
            {
                args += " -machine";
            }

            return args;
        }

        public static string getArgsUninstallCertId(int certId, bool machine)
        {
            string args = "-delete -cert-id " + certId;

            if (machine)
            {
                args += " -machine";
            }

            return args;
        }

        public static string getArgsInstallCert(string certPath, string certPwd, bool machine)
        {
            string args = "-install -cert-path " + quoteArg(certPath);

            if (certPwd != null)
            {
                args += " -cert-password " + quoteArg(certPwd);
            }

            if (machine)
            {
                args += " -machine";
            }

            return args;
        }

        public static string getArgsDeleteCert(X509Certificate2 cert, bool machine)
        {
            // A thumbprint is a hex string with no spaces, so it goes in without quoting.
            string args = "-delete -cert-thumbprint " + cert.Thumbprint;

            if (machine)
            {
                args += " -machine";
            }

            return args;
        }

        public static string getArgsCSRCreate(int certId)
        {
            return "-create-csr -cert-id " + certId;
        }

        public static string getArgsCSRAccept(int certId)
        {
            return "-accept-csr -cert-id " + certId;
        }

        public static string getArgsReissue(int certId)
        {
            return "-reissue -cert-id " + certId;
        }

        public static string getArgsReissueCancel(int certId)
        {
            return "-reissue-cancel -cert-id " + certId;
        }

        /// <summary>
        /// True only when the current process token is in the Administrators role; under UAC, an
        /// administrator's unelevated process normally reports false.
        /// </summary>
        public static bool hasAdminRights()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool restartWithAdminRights(string args)
        {
            var startInfo = new ProcessStartInfo();
            // The "runas" verb asks Windows to start the program elevated, which brings up the
            // elevation prompt.
            startInfo.Verb = "runas";
            startInfo.FileName = Assembly.GetExecutingAssembly().Location;
            startInfo.Arguments = args;

            try
            {
                // The current application shuts down only after the elevated process has started.
                // If the prompt is refused or the start fails, the exception is swallowed, this
                // instance keeps running, and false is returned.
                Process.Start(startInfo);
                Application.Current.Shutdown();
                return true;
            }
            catch
            {
                // Ignored - probably the user denied administrator request dialog
            }

            return false;
        }
    }
}
