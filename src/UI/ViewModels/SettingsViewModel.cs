/*
 * Backs the settings dialog by copying the plugin configuration into bindable flags and lists,
 * then writing the edits back through the config provider on save. The constructor loads the model
 * at once and subscribes to the log manager's MessageAdded event, which feeds a live, bounded list
 * of log lines; Dispose removes that subscription. Log events arrive on whatever thread wrote the
 * message, so they are marshalled onto the UI dispatcher captured at construction. The block-type
 * checkboxes are decoded from, and re-encoded into, the single BlackListTypes bit mask.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommonUtils.Annotations;
using Solrovan;
using Solrovan.AirSchedule;
using ViDiGoIntegrationBL.Config;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Logic.Utils;
using ViDiGoIntegrationBL.Properties;
using ViDiGoIntegrationBL.Utils;
using WpfUtils.Notifiers;
using WpfUtils.Windows.BaseViewModels.Dialogs;

namespace ViDiGoIntegrationBL.UI.ViewModels
{
    public class SettingsViewModel : BaseEditorDialogViewModel
    {
        #region Fields

        /// <summary>
        /// Captured from the current WPF application, so the view model must be created while
        /// Application.Current is set; it is used to add log lines on the UI thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        private readonly IViDiGoConfigProvider _configProvider;
        private readonly ViDiGoLogManager _viDiGoLog;

        #endregion

        #region Properties

        public sealed override string WindowTitle { get; set; }

        /// <summary>
        /// Holds the config instance read in ModelToViewModel; ViewModelToModel mutates and saves
        /// this same object.
        /// </summary>
        public ViDiGoPluginConfig Config { get; private set; }

        /// <summary>
        /// Each of these flags mirrors one BlockType bit of Config.BlackListTypes.
        /// </summary>
        public bool CommercialInBlackList { get; set; }
        public bool NewsInBlackList { get; set; }
        public bool BroadcastInBlackList { get; set; }
        public bool MusicInBlackList { get; set; }
        public bool UndefinedInBlackList { get; set; }

        /// <summary>
        /// Holds one entry per MediaType except UnDef, in enum declaration order, taken from the
        /// loaded config.
        /// </summary>
        public ObservableCollection<ReplacementAttributesItem> ReplacementAttributes { get; } = new ObservableCollection<ReplacementAttributesItem>();

        public ICommand ClearLogMessagesCommand { get; }

        /// <summary>
        /// Formatted log lines received while the dialog is open, kept to at most 99 entries.
        /// </summary>
        public ObservableCollection<string> LogMessages { get; } = new ObservableCollection<string>();
        public ICommand OpenLogFolderCommand { get; }

        public bool WriteType { get; set; }
        public bool WriteCategory { get; set; }
        public bool WriteArtistAndTitleWhenNonTitle { get; set; }

        #endregion

        #region Class Methods

        public SettingsViewModel( [NotNull] IViDiGoConfigProvider config_provider, [NotNull] ViDiGoLogManager viDiGo_log )
        {
            this._dispatcher = System.Windows.Application.Current.Dispatcher;

            this._configProvider = config_provider;
            _viDiGoLog = viDiGo_log;
            _viDiGoLog.MessageAdded += ViDiGoLogOnMessageAdded;

            // Clears only the list the dialog displays; the log files on disk are untouched.
            this.ClearLogMessagesCommand = new RelayCommand( () => {
                                                                 this.LogMessages.Clear();
                                                             }
                                                           );
            this.OpenLogFolderCommand = new RelayCommand( () => {
                                                              try
                                                              {
                                                                  // Opens the log folder through the shell; any
                                                                  // exception is reported in a message box that names
                                                                  // the path.
                                                                  Process.Start( _viDiGoLog.LogFolderPath );
                                                              }
                                                              catch
                                                              {
                                                                  MessageBox.Show( $"{Resources.FailedToOpenLogFolderPathDD} {_viDiGoLog.LogFolderPath}", 
                                                                                   Resources.Error,
                                                                                   MessageBoxButton.OK,
                                                                                   MessageBoxImage.Error);
                                                              }
                                                          }
                                                        );

            this.WindowTitle = Resources.SettingWindowTitile;
            this.ModelToViewModel();
        }

        private void ViDiGoLogOnMessageAdded( string message )
        {
            _ = this._dispatcher.InvokeAsync( () => {
                                                  this.LogMessages.Add( message );

                                                  // The check runs after the add: with 99 lines,
                                                  // adding one makes 100 and the oldest is removed,
                                                  // which leaves 99.
                                                  if ( this.LogMessages.Count >= 100 )
                                                  {
                                                      this.LogMessages.RemoveAt( 0 );
                                                  }
                                              }
                                            );
        }

        protected override sealed void ModelToViewModel()
        {
            // Reads the current config and fills every bound property from it; the constructor
            // calls this once.
            this.Config = this._configProvider.GetConfig();
            // Bit test: if BlackListTypes holds Commercial|Music, only CommercialInBlackList and
            // MusicInBlackList become true.
            this.CommercialInBlackList = (this.Config.BlackListTypes & (int) BlockType.Commercial) != 0;
            this.NewsInBlackList = (this.Config.BlackListTypes & (int) BlockType.News) != 0;
            this.MusicInBlackList = (this.Config.BlackListTypes & (int) BlockType.Music) != 0;
            this.BroadcastInBlackList = (this.Config.BlackListTypes & (int) BlockType.Broadcast) != 0;
            this.UndefinedInBlackList = (this.Config.BlackListTypes & (int) BlockType.Undefined) != 0;

            // UnDef is excluded, so no replacement row is offered for it.
            var mediaTypes = Enum.GetValues( typeof( MediaType ) ).Cast<MediaType>().Where( x => x != MediaType.UnDef );
            foreach ( var type in mediaTypes )
            {
                this.ReplacementAttributes.Add( this.Config.ReplacementAttributes.GetReplacementAttribute( type ) );
            }

            this.WriteType = this.Config.BroadcastItemSerializationOptions.WriteType;
            this.WriteCategory = this.Config.BroadcastItemSerializationOptions.WriteCategory;
            this.WriteArtistAndTitleWhenNonTitle = this.Config.BroadcastItemSerializationOptions.WriteArtistAndTitleWhenNonTitle;

        }

        #region Implementation of BaseViewModel

        /// <summary>
        /// No validation is done, so every edit is accepted.
        /// </summary>
        protected override bool CheckViewModel()
        {
            return true;
        }

        protected override bool ViewModelToModel()
        {
            // The mask is rebuilt from zero so that cleared checkboxes drop their bits; for
            // example, only News and Undefined checked gives News|Undefined.
            this.Config.BlackListTypes = 0;

            if ( this.CommercialInBlackList )
            {
                this.Config.BlackListTypes |= (int) BlockType.Commercial;
            }
            if ( this.NewsInBlackList )
            {
                this.Config.BlackListTypes |= (int) BlockType.News;
            }
            if ( this.BroadcastInBlackList )
            {
                this.Config.BlackListTypes |= (int) BlockType.Broadcast;
            }
            if ( this.MusicInBlackList )
            {
                this.Config.BlackListTypes |= (int) BlockType.Music;
            }
            if ( this.UndefinedInBlackList )
            {
                this.Config.BlackListTypes |= (int) BlockType.Undefined;
            }
            
            // Replaces the config's list with a new list holding the edited items in the order
            // they were shown.
            this.Config.ReplacementAttributes = this.ReplacementAttributes.ToList();

            this.Config.BroadcastItemSerializationOptions.WriteType = this.WriteType;
            this.Config.BroadcastItemSerializationOptions.WriteCategory = this.WriteCategory;
            this.Config.BroadcastItemSerializationOptions.WriteArtistAndTitleWhenNonTitle = this.WriteArtistAndTitleWhenNonTitle;

            // The provider's save result becomes the result of applying the dialog.
            return this._configProvider.SaveConfig( this.Config );
        }

        protected override void Dispose( bool disposing )
        {
            // Unsubscribing stops the log manager from holding this view model and calling into it
            // after the dialog closes.
            _viDiGoLog.MessageAdded -= ViDiGoLogOnMessageAdded;
        }

        #endregion

        #endregion
    }
}
