/*
 * Reads config.xml once, on first access, and keeps it in memory for the rest of the process.
 * Every getter goes through GetValue and every setter through SetValue, and both hold the same
 * lock. Reads, edits and saves therefore never interleave across threads. A missing element yields
 * null, which the typed properties turn into their defaults. A file that cannot be read is
 * replaced by an empty document.
 */
using System;
using System.IO;
using System.Xml.Linq;
using log4net;

namespace FaxAssistManager.AppSettings
{
    /// <summary>
    /// The Manager's own settings for the current user, kept in config.xml under the user's application data
    /// folder; each value is written to the file as soon as it is set.
    /// </summary>
    public static class ConfigSettings
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ConfigSettings));

        /// <summary>
        /// Resolved once, when the class is first used; the folder may not exist until the first
        /// save creates it.
        /// </summary>
        private static readonly string configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FaxAssistManager", "config.xml");

        /// <summary>
        /// Guards both the lazy creation of settings and each save; Load itself takes no lock and
        /// relies on its callers holding this one.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Null until the first Load. After that it is the only copy the getters read, so later
        /// changes made to the file by another process are not seen.
        /// </summary>
        private static XElement settings;

        public static string AccountSortState
        {
            get { return GetValue("AccountSortState") ?? "Asc"; }
            set { SetValue("AccountSortState", value); }
        }

        public static string HomePageBounds
        {
            get { return GetValue("HomePageBounds"); }
            set { SetValue("HomePageBounds", value); }
        }

        public static string HomePageState
        {
            get { return GetValue("HomePageState"); }
            set { SetValue("HomePageState", value); }
        }

        public static string AutoDiscoverBounds
        {
            get { return GetValue("AutoDiscoverBounds"); }
            set { SetValue("AutoDiscoverBounds", value); }
        }

        public static string AutoDiscoverState
        {
            get { return GetValue("AutoDiscoverState"); }
            set { SetValue("AutoDiscoverState", value); }
        }

        public static string ValidateMailBoxBounds
        {
            get { return GetValue("ValidateMailBoxBounds"); }
            set { SetValue("ValidateMailBoxBounds", value); }
        }

        public static string ValidateMailBoxState
        {
            get { return GetValue("ValidateMailBoxState"); }
            set { SetValue("ValidateMailBoxState", value); }
        }

        public static string ValidateOutputBounds
        {
            get { return GetValue("ValidateOutputBounds"); }
            set { SetValue("ValidateOutputBounds", value); }
        }

        public static string ValidateOutputState
        {
            get { return GetValue("ValidateOutputState"); }
            set { SetValue("ValidateOutputState", value); }
        }

        public static bool AgreeLicenseAgreement
        {
            // Only the exact text "True" counts, so a missing or unreadable value means not
            // agreed, and App shows the agreement again.
            get { return GetValue("AgreeLicenseAgreement") == bool.TrueString; }
            set { SetValue("AgreeLicenseAgreement", value.ToString()); }
        }

        /// <summary>True until the main window has loaded once.</summary>
        public static bool IsFirstRun
        {
            // Compares against "False" rather than "True", so a missing element reads as true: a
            // fresh or unreadable config.xml counts as a first run.
            get { return GetValue("IsFirstRun") != bool.FalseString; }
            set { SetValue("IsFirstRun", value.ToString()); }
        }

        /// <summary>True while the accounts taken over from an older installation wait to be validated.</summary>
        public static bool IsMigrated
        {
            get { return GetValue("IsMigrated") == bool.TrueString; }
            set { SetValue("IsMigrated", value.ToString()); }
        }

        /// <summary>The last registration sent for this installation (JSON).</summary>
        public static string Registration
        {
            get { return GetValue("Registration"); }
            set { SetValue("Registration", value); }
        }

        private static string GetValue(string name)
        {
            lock (sync)
            {
                return Load().Element(name)?.Value;
            }
        }

        private static void SetValue(string name, string value)
        {
            lock (sync)
            {
                Load().SetElementValue(name, value);
                // A failed save is only logged. The new value stays in the cached document and is
                // returned for the rest of the process, but it is gone after a restart.
                try
                {
                    // Creates the FaxAssistManager folder on the first save and does nothing if it
                    // already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(configFile));
                    settings.Save(configFile);
                }
                catch (Exception ex)
                {
                    log.Error("Error while saving " + configFile, ex);
                }
            }
        }

        private static XElement Load()
        {
            if (settings == null)
            {
                try
                {
                    settings = File.Exists(configFile) ? XElement.Load(configFile) : new XElement("ConfigSettings");
                }
                catch (Exception ex)
                {
                    log.Error("Error while reading " + configFile, ex);
                    // Falls back to an empty root, so every getter returns its default; the next
                    // SetValue saves this document over the unreadable file.
                    settings = new XElement("ConfigSettings");
                }
            }

            return settings;
        }
    }
}
