/*
 * Reads typed values from the application's appSettings configuration, falling back to the
 * caller's default when a key is absent or its text does not parse, and writes one setting back to
 * the executable's config file. The typed getters never throw, because each lookup and parse sits
 * inside a catch that returns the default. A second class reads the running program's file version
 * and finds a named file beside the program or beside this library.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using norlania.lib.log;
using System.Net;
using System.IO;

namespace norlania.lib.system
{
    public class AppConfig
    {
        /// <summary>
        /// Returns the raw text unchanged, so an empty value comes back as an empty string rather
        /// than the default.
        /// </summary>
        public static string GetString(string key, string defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];
                if (val == null) return defVal;
                return val;
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        /// <summary>
        /// A null pathIn takes def, which must then be non-null. For example, on Windows C:\data
        /// becomes C:\data\ while C:\data\ is returned as is.
        /// </summary>
        public static string CheckDirectoryPath(string pathIn, string def)
        {
            string v = pathIn;
            if (v == null) v = def;
            if (!v.EndsWith("" + Path.DirectorySeparatorChar)) v += Path.DirectorySeparatorChar;
            return v;
        }

        public static bool GetBool(string key, bool defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];

                // Any present value other than "true" in some casing, such as "yes" or "1", yields
                // false, not the default.
                if (val != null)
                    return val.ToUpper() == "TRUE";
            }
            catch { }
            return defVal;
        }

        public static int GetInt(string key, int defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];
                if (val == null) return defVal;
                // Only a lowercase "0x" prefix switches to hex: "0x1F" parses "1F" as 31, while
                // "0X1F" goes to decimal parsing, throws and returns the default.
                if (val.StartsWith("0x"))
                {
                    return int.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                return Int32.Parse(val);
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        public static double GetDouble(string key, double defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];
                // Parsing follows the current culture, so the accepted decimal separator depends
                // on the machine's locale.
                if (val != null && val != "")
                    return Double.Parse(val);
                else
                    return defVal;
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        public static ulong GetUlong(string key, ulong defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];
                if (val == null) return defVal;
                // Same prefix rule as GetInt, but hex digits are read as an unsigned value.
                if (val.StartsWith("0x"))
                {
                    return UInt64.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                return UInt64.Parse(val);
            }
            catch (Exception)
            {
                return defVal;
            }
        }

        public static void Save(string key, string value)
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AppSettingsSection appsettings =
                  cfg.AppSettings;
            // Removing first makes Add store only the new value for a key that already exists.
            appsettings.Settings.Remove(key);
            appsettings.Settings.Add(key, value);
            // Unlike the getters, failures here, such as an unwritable config file, propagate to
            // the caller.
            cfg.Save(ConfigurationSaveMode.Modified);
        }

        public static IPAddress GetIP(string key, IPAddress defVal)
        {
            try
            {
                string val = ConfigurationManager.AppSettings[key];
                if (val == null) return defVal;
                // Accepts IPv4 or IPv6 text; unparsable text yields the default.
                return IPAddress.Parse(val);
            }
            catch (Exception)
            {
                return defVal;
            }
        }
    }

    public class GetAppVersion
    {
        public static string GetVersion()
        {
            string fn = Assembly.GetEntryAssembly().Location;
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(fn);

            //FileVersion property is a string value 
            return fvi.FileVersion;
        }

        /// <summary>
        /// Looks beside the path in the first command-line argument, normally the program's own
        /// file, then beside this assembly's file; returns null when neither folder holds fn.
        /// </summary>
        public static string FindApplication(string fn)
        {
            string fullName = GetName(Environment.GetCommandLineArgs()[0], fn);
            if (fullName == null)
            {
                fullName = GetName(Assembly.GetExecutingAssembly().Location, fn);
            }
            return fullName;
        }

        private static string GetName(string path, string fname)
        {
            //get the folder that's in
            try
            {
                // Exceptions from path handling, such as an invalid path, are swallowed and
                // reported as not found.
                fname = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), fname);
                if (System.IO.File.Exists(fname)) 
                {
                    return fname;
                }
            }
            catch { }
            return null;
        }
    }
}
