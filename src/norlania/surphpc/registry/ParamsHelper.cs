/*
 * Builds the path of Preferences.xml inside the registry folder of the environment held in
 * SEnvironment, and reads or writes that file's raw bytes. The path is rebuilt from SEnvironment
 * on every access, so it must be set before either call. Both methods catch any exception,
 * including the one thrown when SEnvironment is null, log its message to the optional writer and
 * return false instead of throwing.
 */
using System;
using System.IO;

namespace norlania.surphpc.registry
{
    /// <summary>
    /// Environment of the application and its preferences file in the registry folder.
    /// </summary>
    public static class ParamsHelper
    {
        public const string PreferencesFileName = "Preferences.xml";

        public static EnvironmentDescriptionSurphaserBase SEnvironment { get; set; }

        private static string PreferencesPath
        {
            get { return Path.Combine(SEnvironment.RegistryFolderPath, PreferencesFileName); }
        }

        /// <summary>
        /// Reads the stored preferences; null and false when there are none.
        /// </summary>
        public static bool LoadPrefs(TextWriter _log, out byte[] _prefs)
        {
            _prefs = null;
            try
            {
                if (!File.Exists(PreferencesPath))
                    return false;
                _prefs = File.ReadAllBytes(PreferencesPath);
                return true;
            }
            catch (Exception e)
            {
                _log?.WriteLine("Error loading preferences: {0}", e.Message);
                return false;
            }
        }

        public static bool SavePreferences(TextWriter _log, byte[] _prefs)
        {
            try
            {
                // Overwrites any existing file; a null array makes the call throw, which is caught
                // and reported as a failure.
                File.WriteAllBytes(PreferencesPath, _prefs);
                return true;
            }
            catch (Exception e)
            {
                _log?.WriteLine("Error saving preferences: {0}", e.Message);
                return false;
            }
        }
    }
}
