/*
 * Plugin entry point exported as IViDiGoPluginManager. The constructor registers a
 * "ViDiGoIntegration" debug-log channel, builds the file log manager and config provider on it,
 * and calls ApplicationHelper.CreateIfNotExist before creating the provider. ShowConfigDialog
 * opens the settings dialog with these shared objects for the given owner window handle.
 */
using System;
using CommonUtils.Annotations;
using Solrovan;
using Solrovan.Plugins;
using Solrovan.Sys;
using D23API.ViDiGo;
using ViDiGoIntegrationBL.Config;
using ViDiGoIntegrationBL.UI;
using ViDiGoIntegrationBL.Utils;
using WpfUtils.Windows.Helpers;

namespace ViDiGoIntegrationBL
{
    [Exporting( typeof( IViDiGoPluginManager ) )]
    public class ViDiGoPluginManager : IViDiGoPluginManager
    {
        public D2LogStream DebugLog { get; }
        public ViDiGoLogManager LogManager { get; }

        public IViDiGoConfigProvider ConfigProvider { get; }

        public ViDiGoPluginManager()
        {
            var debug_log_impl = D23Environment.DebugLogImpl;
            debug_log_impl.Register( "ViDiGoIntegration", string.Empty, true );
            DebugLog = new D2LogStream( debug_log_impl, "ViDiGoIntegration" );

            LogManager = new ViDiGoLogManager( DebugLog );

            ApplicationHelper.CreateIfNotExist();
            ConfigProvider = new ViDiGoConfigProvider( DebugLog );
        }

        #region Implementation of IViDiGoPluginManager

        public void ShowConfigDialog( IntPtr owner_window )
        {
            ViDiGoDialogManager.ShowSettingsWindow( owner_window, ConfigProvider, DebugLog, LogManager );
        }

        #endregion
    }
}
