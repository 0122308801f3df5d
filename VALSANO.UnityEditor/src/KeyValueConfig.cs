using System;
using System.Collections.Generic;
using System.IO;
using VALSANO.Reactor;

namespace VALSANO.Unity.Editor
{
    /// <summary>
    /// Stores a key-value config that is stored as a JSON file
    /// </summary>
    internal class KeyValueConfig
    {
        /// <summary>
        /// The path to the config
        /// </summary>
        public string Path
        {
            get { return m_path; }
        }

        /// <summary>
        /// Gets a config from a file, creating it if it does not exist
        /// </summary>
        /// <param name="path">The path of the config file</param>
        /// <param name="warnMissingFile">Whether to warn if the file is missing</param>
        /// <returns>The parsed config object</returns>
        public static KeyValueConfig Get(string path, bool warnMissingFile = true)
        {
            KeyValueConfig config;
            // Configs are cached per path string, so two different spellings of the same file give
            // two separate instances that do not see each other's unsaved edits.
            if (!m_configs.TryGetValue(path, out config))
            {
                // Create new config
                config = new KeyValueConfig(path);
                // Load runs before the config is cached, so a missing or unreadable file still
                // caches an empty object config rather than null.
                config.Load(warnMissingFile);
                m_configs[path] = config;
            }
            else
            {
                // Attempt to reload existing config if stale
                config.ReloadIfStale();
            }

            return config;
        }

        private KeyValueConfig(string path)
        {
            m_path = path;
        }

        /// <summary>
        /// Accesses the value of a key
        /// </summary>
        /// <param name="key">The key to get or set</param>
        public ksJSON this[string key]
        {
            get
            {
                try
                {
                    // Any exception from the indexer, including a missing key, is turned into a
                    // warning and a fresh empty value instead of propagating.
                    return m_json[key];
                }
                catch (Exception)
                {
                    ksLog.Warning(this, "Key " + key + " is not in the config at " + m_path);
                    return new ksJSON();
                }
            }
            set
            {
                // Assigning null removes the key entirely rather than storing a JSON null.
                if (value == null)
                {
                    m_json.RemoveField(key);
                }
                else
                {
                    m_json[key] = value;
                }
            }
        }

        /// <summary>
        /// Gets the value of a key, or returns a default value if it is missing
        /// </summary>
        /// <param name="key">The key to get</param>
        /// <param name="defaultValue">The value to use if the key is absent or null</param>
        /// <returns>The value of the key, or default value</returns>
        public ksJSON GetValue(string key, ksJSON defaultValue)
        {
            ksJSON value = new ksJSON();
            // A key holding an explicit JSON null is treated the same as an absent key and yields
            // the default.
            if (!m_json.GetField(key, ref value) || value.IsNull)
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Reloads the config from its file if it has been updated since it was loaded
        /// </summary>
        public void ReloadIfStale()
        {
            try
            {
                if (File.Exists(m_path))
                {
                    long fileWriteTime = File.GetLastWriteTimeUtc(m_path).Ticks;
                    // Any change in write time, earlier or later, triggers a reload; in-memory
                    // edits not yet saved are lost when that happens.
                    if (fileWriteTime != m_lastWriteTime)
                    {
                        Load(false);
                    }
                }
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error reloading config from " + m_path, e);
            }
        }

        /// <summary>
        /// Saves the config to its file
        /// </summary>
        public void Save()
        {
            // Save gives up silently when the path cannot be created; failures are reported
            // through the logging flags instead.
            if (!ksPathUtils.Create(m_path, false, ksPathUtils.LoggingFlags.EXCEPTIONS))
            {
                return;
            }

            try
            {
                using (StreamWriter writer = new StreamWriter(m_path))
                {
                    writer.Write(m_json.Print(true, true));
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error writing config to " + m_path, e);
            }
        }

        private void Load(bool warnMissingFile)
        {
            // The config is reset to an empty object first, so a missing file or a parse failure
            // leaves an empty config rather than stale data.
            m_json = new ksJSON(ksJSON.Types.OBJECT);
            try
            {
                if (!File.Exists(m_path))
                {
                    if (warnMissingFile)
                    {
                        ksLog.Warning(this, "Could not find config file " + m_path);
                    }
                    return;
                }

                using (StreamReader reader = new StreamReader(m_path))
                {
                    m_json = ksJSON.Parse(reader.ReadToEnd());
                    reader.Close();
                }

                // The write time is recorded only after a successful read, so a failed load leaves
                // the previous stamp and a later ReloadIfStale retries.
                m_lastWriteTime = File.GetLastWriteTimeUtc(m_path).Ticks;
            }
            catch (Exception e)
            {
                ksLog.Error(this, "Error loading config from " + m_path, e);
            }
        }

        private string m_path;                                              // The path of the config, including its name
        private long m_lastWriteTime;                                       // The time the config was last written
        private ksJSON m_json;                                              // The JSON that makes up the config
        private static Dictionary<string, KeyValueConfig> m_configs = new Dictionary<string, KeyValueConfig>(); // The loaded configs
    }
}
