/*
 * Defines how callers read and store the plugin configuration, and an event raised after a
 * successful save.
 */
using System;
using ViDiGoIntegrationBL.Config.Items;

namespace ViDiGoIntegrationBL.Config
{
    public interface IViDiGoConfigProvider
    {
        event EventHandler ConfigChanged;

        ViDiGoPluginConfig GetConfig();

        bool SaveConfig(ViDiGoPluginConfig config);
    }
}
