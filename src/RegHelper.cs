/*
 * Reads and writes the app's settings under HKEY_CURRENT_USER, and checks or turns on default
 * message signing in Outlook profiles. getValue and setValue open the app's key on each call and
 * turn any failure into null or false; the typed getters and setters sit on top of them. The
 * Outlook part treats three registry layouts the same way. It reads the default profile name from
 * each layout and formats it into that layout's security key path. There it checks or sets a flag
 * byte and a second binary value.
 */
using Microsoft.Win32;
using System;

namespace lanvozo
{
    class RegHelper
    {
        /// <summary>
        /// Every path in this class is opened under the current user's hive.
        /// </summary>
        private static RegistryKey mHKCU = Registry.CurrentUser;

        private const string KEY_API_KEY = "api_key";         // REG_SZ
        private const string KEY_LANGUAGE = "language";       // REG_SZ
        private const string KEY_DEBUG = "debug";             // REG_DWORD
        private const string KEY_API_URL = "api_url";         // REG_SZ
        public const string REG_PATH = @"Software\QUARETIX\LanvoZo\";

        // Outlook signing, S/MIME
        private const string OUTLOOK_PATH_DEFAULT_PROFILE_16 = @"SOFTWARE\Microsoft\Office\16.0\Outlook"; // Office 2016
        private const string OUTLOOK_PATH_DEFAULT_PROFILE_15 = @"SOFTWARE\Microsoft\Office\15.0\Outlook"; // Office 2013
        private const string OUTLOOK_PATH_DEFAULT_PROFILE_14 = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles"; // Office 2010, 2007    

        private const string OUTLOOK_KEY_DEFAULT_PROFILE = "DefaultProfile"; // REG_SZ

        private const string OUTLOOK_PATH_SECURITY_16 = @"SOFTWARE\Microsoft\Office\16.0\Outlook\Profiles\{0}\c02ebc5353d9cd11975200aa004ae40e"; // Office 2016
        private const string OUTLOOK_PATH_SECURITY_15 = @"SOFTWARE\Microsoft\Office\15.0\Outlook\Profiles\{0}\c02ebc5353d9cd11975200aa004ae40e"; // Office 2013
        private const string OUTLOOK_PATH_SECURITY_14 = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}\c02ebc5353d9cd11975200aa004ae40e"; // Office 2010, 2007

        private const string OUTLOOK_KEY_SECURITY_SETTINGS = "00030354"; // REG_BINARY
        private const string OUTLOOK_KEY_SECURITY_PROFILES = "11020355"; // REG_BINARY

        /// <summary>
        /// The bit tested in byte 0 of the settings value and set by setupOutlookSigningVersion;
        /// the other bits of that byte are kept as stored.
        /// </summary>
        private static byte OUTLOOK_FLAG_SIGN_BY_DEFAULT = 0x02;

        /// <summary>
        /// Written whole only when no settings value exists yet.
        /// </summary>
        private static byte[] OUTLOOK_VALUE_SETTINGS = new byte[]{
            OUTLOOK_FLAG_SIGN_BY_DEFAULT,
            0x00,
            0x00,
            0x00
        };

        /// <summary>
        /// Written only when the profiles value is missing, so an existing value is never
        /// overwritten.
        /// </summary>
        private static byte[] OUTLOOK_VALUE_PROFILES = new byte[]
        {
            0x00,
            0x00,
            0x00,
            0x00
        };

        /// <summary>
        /// Each call opens and closes the key, and any registry exception, such as denied access,
        /// yields null just like a missing value.
        /// </summary>
        private static object getValue(string keyName)
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when it is absent, so before
                // the first save every setting reads as null.
                using (var key = mHKCU.OpenSubKey(REG_PATH))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    return key.GetValue(keyName);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool setValue(string keyName, object keyValue)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it, along with any missing
                // parents, when it is absent.
                using (var key = mHKCU.CreateSubKey(REG_PATH))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    key.SetValue(keyName, keyValue);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string getApiKey()
        {
            return (string) getValue(KEY_API_KEY);
        }

        public static bool setApiKey(string apiKey)
        {
            return setValue(KEY_API_KEY, apiKey);
        }

        public static string getLanguage()
        {
            return (string) getValue(KEY_LANGUAGE);
        }

        public static bool setLanguage(string language)
        {
            return setValue(KEY_LANGUAGE, language);
        }

        public static string getApiUrl()
        {
            return (string) getValue(KEY_API_URL);
        }

        /// <summary>
        /// A REG_DWORD comes back as an int. Any non-zero value turns debug on, and a missing value
        /// means false.
        /// </summary>
        public static bool getDebug()
        {
            var value = getValue(KEY_DEBUG);
            if (value == null)
            {
                return false;
            }

            return ((int)value != 0);
        }

        private static string getOutlookDefaultProfile(string defaultProfilePath)
        {
            try
            {
                using (var defaultProfileKey = mHKCU.OpenSubKey(defaultProfilePath))
                {
                    if (defaultProfileKey == null)
                    {
                        return null;
                    }

                    return (string) defaultProfileKey.GetValue(OUTLOOK_KEY_DEFAULT_PROFILE);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when at least one of the three layouts has a default profile name; the profile's
        /// security settings are not checked here.
        /// </summary>
        public static bool isOutlookAvailable()
        {
            bool v16 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_16) != null;
            bool v15 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_15) != null;
            bool v14 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_14) != null;
            return v16 || v15 || v14;
        }

        private static bool isOutlookSigningOnVersion(string defaultProfile, string securityPath)
        {
            try
            {
                if (defaultProfile == null)
                {
                    return false; // Outlook not available on Windows
                }

                // The default profile name becomes a path segment at {0}.
                var profilePath = String.Format(securityPath, defaultProfile);
                using (var securityKey = mHKCU.OpenSubKey(profilePath))
                {
                    if (securityKey == null)
                    {
                        return false;
                    }

                    // An empty stored array makes settings[0] throw, and the catch turns that into
                    // false.
                    var settings = (byte[]) securityKey.GetValue(OUTLOOK_KEY_SECURITY_SETTINGS);
                    if (settings == null || (settings[0] & OUTLOOK_FLAG_SIGN_BY_DEFAULT) == 0)
                    {
                        return false;
                    }

                    // Only the presence of this value is checked, not its contents.
                    var profiles = (byte[]) securityKey.GetValue(OUTLOOK_KEY_SECURITY_PROFILES);
                    if (profiles == null)
                    {
                        return false;
                    }

                    securityKey.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A layout with no default profile counts as signing on. The result is false only when
        /// some present profile lacks signing, and with no profile in any layout it is true. Pair
        /// this with isOutlookAvailable to tell "on" apart from "no Outlook".
        /// </summary>
        public static bool isOutlookSigningOn()
        {
            var actualProfile16 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_16);
            var isSigningOn16 = actualProfile16 == null || isOutlookSigningOnVersion(actualProfile16, OUTLOOK_PATH_SECURITY_16);

            var actualProfile15 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_15);
            var isSigningOn15 = actualProfile15 == null || isOutlookSigningOnVersion(actualProfile15, OUTLOOK_PATH_SECURITY_15);

            var actualProfile14 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_14);
            var isSigningOn14 = actualProfile14 == null || isOutlookSigningOnVersion(actualProfile14, OUTLOOK_PATH_SECURITY_14);

            return isSigningOn16 && isSigningOn15 && isSigningOn14;
        }

        private static bool setupOutlookSigningVersion(string defaultProfile, string securityPath)
        {
            try
            {
                if (defaultProfile == null)
                {
                    return false; // Outlook not available on Windows
                }

                var profilePath = String.Format(securityPath, defaultProfile);
                // Unlike the check, this uses CreateSubKey, which creates the profile's security
                // key if it does not exist yet.
                var securityKey = mHKCU.CreateSubKey(profilePath);
                if (securityKey == null)
                {
                    return false;
                }

                var settings = (byte[]) securityKey.GetValue(OUTLOOK_KEY_SECURITY_SETTINGS);
                if (settings == null)
                {
                    settings = OUTLOOK_VALUE_SETTINGS;
                }
                else
                {
                    // Only the sign-by-default bit is added; for example, a stored first byte 0x01
                    // becomes 0x03, and the other bytes are written back unchanged.
                    settings[0] |= OUTLOOK_FLAG_SIGN_BY_DEFAULT;
                }

                securityKey.SetValue(OUTLOOK_KEY_SECURITY_SETTINGS, settings);

                var profiles = (byte[]) securityKey.GetValue(OUTLOOK_KEY_SECURITY_PROFILES);
                if (profiles == null)
                {
                    securityKey.SetValue(OUTLOOK_KEY_SECURITY_PROFILES, OUTLOOK_VALUE_PROFILES);
                }

                securityKey.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the setting to each layout that has a default profile. Layouts without one are
        /// skipped and count as success, and the result is false if any present layout failed. All
        /// three layouts are attempted, because each step runs before the final &amp;&amp;.
        /// </summary>
        public static bool setupOutlookSigning()
        {
            var actualProfile16 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_16);
            var isSigningOn16 = actualProfile16 == null || setupOutlookSigningVersion(actualProfile16, OUTLOOK_PATH_SECURITY_16);

            var actualProfile15 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_15);
            var isSigningOn15 = actualProfile15 == null || setupOutlookSigningVersion(actualProfile15, OUTLOOK_PATH_SECURITY_15);

            var actualProfile14 = getOutlookDefaultProfile(OUTLOOK_PATH_DEFAULT_PROFILE_14);
            var isSigningOn14 = actualProfile14 == null || setupOutlookSigningVersion(actualProfile14, OUTLOOK_PATH_SECURITY_14);

            return isSigningOn16 && isSigningOn15 && isSigningOn14;
        }
    }
}
