/*
 * Keeps the plugin configuration as one JSON string under the 'config' value of the settings node
 * keyed by the config type and 'root'. Reading never returns null. A missing node, an empty value
 * or a parse failure falls back to a default config, and parse failures are logged with the raw
 * JSON. Saving serializes and writes the config, then raises ConfigChanged, so subscribers that
 * call GetConfig see the new value.
 */
using System;
using CommonUtils.Annotations;
using Solrovan;
using Solrovan.Sys;
using NetHelpers;
using Newtonsoft.Json;
using ViDiGoIntegrationBL.Config.Items;

namespace ViDiGoIntegrationBL.Config
{
    public class ViDiGoConfigProvider : IViDiGoConfigProvider
    {
        public event EventHandler ConfigChanged;

        [NotNull]
        private readonly D2LogStream _debugLog;

        public ViDiGoConfigProvider([NotNull] D2LogStream debug_log)
        {
            _debugLog = debug_log;
        }

        [NotNull]
        public ViDiGoPluginConfig GetConfig()
        {
            // Returns null on every failure path so the caller needs only one fallback.
            ViDiGoPluginConfig GetFromSettings()
            {
                var config_json = string.Empty;
                try
                {
                    config_json = SolrovanEnvironment.ConfigurationImpl?.GetSettingsNode(typeof(ViDiGoPluginConfig), "root")?.GetValue("config") as string;
                    if (string.IsNullOrEmpty(config_json))
                    {
                        return null;
                    }

                    var result = JsonConvert.DeserializeObject<ViDiGoPluginConfig>(config_json);

                    // note hard-code values
                    result.LogFolderPath = "ViDiGo_LOG";

                    return result;
                }
                catch (Exception e)
                {
                    _debugLog.Error("Failed to read ViDiGo settings", config_json + "\r\n" + ExceptionExpander.Expand(e));
                    return null;
                }
            }

            // Both paths set the same fixed log folder, so callers get it whether or not stored
            // settings exist.
            return GetFromSettings() ?? new ViDiGoPluginConfig { LogFolderPath = "ViDiGo_LOG" };
        }

        public bool SaveConfig(ViDiGoPluginConfig config)
        {
            try
            {
                var config_json = JsonConvert.SerializeObject(config);

                // ConfigurationImpl is dereferenced directly here; if it is null the exception is
                // caught below and the save reports false.
                var config_node = SolrovanEnvironment.ConfigurationImpl.GetSettingsNode(typeof(ViDiGoPluginConfig), "root");
                if (config_node == null)
                {
                    return false;
                }

                config_node.SetValue("config", config_json);

                // Raised only after the value is written; any failure before this point returns
                // false without notifying.
                ConfigChanged?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch (Exception e)
            {
                _debugLog.Error("Failed to store ViDiGo settings", ExceptionExpander.Expand(e));
                return false;
            }

        }
    }
}
