/*
 * Code-behind for the settings window: it loads the XAML layout, passes null to the BaseView
 * constructor and lets the Escape key close the window.
 */
using System.Windows;
using CommonUtils.Annotations;
using Solrovan.Sys;
using Microsoft.Win32;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Properties;
using WpfUtils.Windows.BaseViews;
using WpfUtils.Windows.BaseViews.Dialogs;
using WpfUtils.Windows.Helpers;

namespace ViDiGoIntegrationBL.UI.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : BaseView
    {
        public SettingsView() : base( null )
        {
            this.InitializeComponent();

            WindowsHelper.CloseWindowByEscape( this );
        }
    }
}
