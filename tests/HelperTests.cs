/*
 * Tests the program's helpers that need no server: argument quoting for certificate installation,
 * Outlook signing registry keys, the API key and language settings, and plural forms of day
 * counts. Tests that change the UI culture save it first and restore it in a finally block, so the
 * culture does not leak into other tests on the same thread.
 */
using System;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace lanvozo.Tests
{
    public class HelperTests
    {
        private const string OUTLOOK_16 = @"SOFTWARE\Microsoft\Office\16.0\Outlook";

        [Fact]
        public void installArgumentsQuotePathAndPassword()
        {
            string args = ParamsHelper.getArgsInstallCert(@"C:\My Certs\", "pa\"ss", true);

            // The path's trailing backslash is doubled, so it does not escape the closing quote.
            // The quote inside the password is escaped, and passing true adds -machine.
            Assert.Equal("-install -cert-path \"C:\\My Certs\\\\\" -cert-password \"pa\\\"ss\" -machine", args);
        }

        [Fact]
        public void outlookSigningIsTurnedOnForTheDefaultProfile()
        {
            // Deletes Outlook's keys, so it runs only on Mono's emulated registry.
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }

            // Passing false lets the delete succeed when the key does not exist, so the test
            // starts with no Outlook key.
            Registry.CurrentUser.DeleteSubKeyTree(OUTLOOK_16, false);
            Assert.False(RegHelper.isOutlookAvailable());

            using (var key = Registry.CurrentUser.CreateSubKey(OUTLOOK_16))
            {
                // With only a DefaultProfile value present, Outlook counts as available but
                // signing as off.
                key.SetValue("DefaultProfile", "Outlook");
            }
            try
            {
                Assert.True(RegHelper.isOutlookAvailable());
                Assert.False(RegHelper.isOutlookSigningOn());

                Assert.True(RegHelper.setupOutlookSigning());
                Assert.True(RegHelper.isOutlookSigningOn());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(OUTLOOK_16, false);
            }
        }

        [Fact]
        public void settingsKeepTheKeyAndSelectTheLanguage()
        {
            string key = new string('k', 100);
            // Round trip of a 100-character key through the registry setting.
            Assert.True(RegHelper.setApiKey(key));
            Assert.Equal(key, RegHelper.getApiKey());

            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                RegHelper.setLanguage("de-DE");
                // init is expected to pick the language saved just before and to switch the
                // thread's UI culture to it, which the finally block undoes.
                LangHelper.init();

                Assert.Equal("Deutsch", LangHelper.list[LangHelper.currentLanguage].name);
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void dayCountsTakeTheFormOfTheirLanguage()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("1 day", PluralHelper.getPluralString("detail_days", 1));
                Assert.Equal("3 days", PluralHelper.getPluralString("detail_days", 3));
                Assert.Equal("12 days", PluralHelper.getPluralString("detail_days", 12));

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("cs-CZ");
                // Czech uses one plural form for counts of 2 to 4 and another for 5 and up, so 4
                // and 5 test both forms.
                Assert.Equal("4 dny", PluralHelper.getPluralString("detail_days", 4));
                Assert.Equal("5 dní", PluralHelper.getPluralString("detail_days", 5));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
