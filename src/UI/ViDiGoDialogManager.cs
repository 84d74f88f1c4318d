/*
 * Shows the plugin's settings dialog for a native owner window handle. ShowSettingsWindow builds a
 * SettingsViewModel from the config provider and log manager and hands it to a lazily created
 * DialogManager. That manager's view table maps the view-model type to a factory that produces
 * SettingsView. Any exception from building or showing the dialog is written to the debug log and
 * is not passed on to the caller.
 */
using System;
using System.Collections.Generic;
using WpfUtils.Windows.BaseViewModels;
using WpfUtils.Windows.BaseViews;
using WpfUtils.Windows.BaseViews.Dialogs;
using Solrovan.Sys;
using System.Windows;
using CommonUtils.Log.Helpers;
using ViDiGoIntegrationBL.Config;
using ViDiGoIntegrationBL.UI.ViewModels;
using ViDiGoIntegrationBL.UI.Views;
using ViDiGoIntegrationBL.Utils;
using WpfUtils.Windows.BaseViewModels.Dialogs;
using WpfUtils.Windows.Utils;

namespace ViDiGoIntegrationBL.UI
{
    public static class ViDiGoDialogManager
    {
        #region Class Methods

        public static void ShowSettingsWindow( IntPtr owner_window, IViDiGoConfigProvider config_provider, D2LogStream debug_log, ViDiGoLogManager viDiGo_log )
        {
            try
            {
                SettingsViewModel vm = new SettingsViewModel( config_provider, viDiGo_log );
                _instance.Value.ShowDialog( vm, owner_window, true );
            }
            catch ( Exception ex )
            {
                debug_log.Error( "ShowSettingsWindow fault", ExceptionExpander.Expand( ex ) );
            }
        }

        #endregion

        #region Inner Classes

        /// <summary>
        /// Maps each view-model type to the view opened for it; SettingsViewModel is the only
        /// entry, so no other view-model type has a view here.
        /// </summary>
        private class DialogManager : BaseDialogManager
        {
            #region Properties

            public override Dictionary<Type, WpfUtils.Windows.Utils.DialogInfo> ViewInfoDictionary
            { get; } =
                new Dictionary<Type, WpfUtils.Windows.Utils.DialogInfo>
                {
                    { typeof( SettingsViewModel ), new WpfUtils.Windows.Utils.DialogInfo( DialogType.Dialog, () => new SettingsView() ) },
                };

            #endregion
        }

        #endregion

        #region Fields

        private static readonly Lazy<DialogManager> _instance = new Lazy<DialogManager>( () => new DialogManager() );

        #endregion
    }
}
