// Stand-in for the maker's WPF library (WpfUtils), which no registry serves: the base view, view
// models, dialog manager and command that the settings dialog is built on. WPF runs on Windows
// only; ApplicationHelper is the one member here that is called off the dialog's path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace WpfUtils.Windows.Helpers
{
    public static class ApplicationHelper
    {
        /// <summary>
        /// Creates the WPF Application that dialogs need, when there is none. Where WPF can't be
        /// loaded (Mono), there is none to create and nothing is done.
        /// </summary>
        public static void CreateIfNotExist()
        {
            try
            {
                CreateApplication();
            }
            catch ( FileNotFoundException )
            {
            }
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        private static void CreateApplication()
        {
            if ( Application.Current == null )
            {
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            }
        }
    }

    public static class WindowsHelper
    {
        public static void CloseWindowByEscape( Window window )
        {
            window.PreviewKeyDown += ( sender, args ) => {
                                         if ( args.Key == Key.Escape )
                                         {
                                             window.Close();
                                         }
                                     };
        }
    }
}

namespace WpfUtils.Windows.BaseViews
{
    public class BaseView : Window
    {
        public BaseView( object data_context )
        {
            this.DataContext = data_context;
        }
    }
}

namespace WpfUtils.Windows.Utils
{
    public enum DialogType
    {
        Dialog
    }

    public class DialogInfo
    {
        public Func<Window> CreateView { get; }

        public DialogInfo( DialogType type, Func<Window> create_view )
        {
            this.CreateView = create_view;
        }
    }
}

namespace WpfUtils.Windows.BaseViews.Dialogs
{
    using WpfUtils.Windows.BaseViewModels.Dialogs;
    using WpfUtils.Windows.Utils;

    public abstract class BaseDialogManager
    {
        public abstract Dictionary<Type, DialogInfo> ViewInfoDictionary { get; }

        /// <summary>
        /// Makes the view registered for the view model's type, owned by owner_window, and shows it
        /// modally; the view model is disposed after it closes when dispose_view_model is set.
        /// </summary>
        public bool? ShowDialog( object view_model, IntPtr owner_window, bool dispose_view_model )
        {
            var view = this.ViewInfoDictionary[view_model.GetType()].CreateView();
            new WindowInteropHelper( view ).Owner = owner_window;
            view.DataContext = view_model;

            if ( view_model is BaseEditorDialogViewModel editor )
            {
                editor.CloseRequested += result => view.DialogResult = result;
            }

            try
            {
                return view.ShowDialog();
            }
            finally
            {
                if ( dispose_view_model )
                {
                    ( view_model as IDisposable )?.Dispose();
                }
            }
        }
    }
}

namespace WpfUtils.Windows.BaseViewModels
{
    public abstract class BaseWindowViewModel : IDisposable
    {
        public abstract string WindowTitle { get; set; }

        public void Dispose()
        {
            this.Dispose( true );
        }

        protected virtual void Dispose( bool disposing )
        {
        }
    }
}

namespace WpfUtils.Windows.BaseViewModels.Dialogs
{
    using System.Windows.Input;
    using WpfUtils.Notifiers;

    /// <summary>
    /// OK checks the view model, writes it back to the model and closes the dialog with true;
    /// Cancel closes it with false.
    /// </summary>
    public abstract class BaseEditorDialogViewModel : BaseWindowViewModel
    {
        public event Action<bool> CloseRequested;

        public ICommand OkCommand { get; }

        public ICommand CancelCommand { get; }

        protected BaseEditorDialogViewModel()
        {
            this.OkCommand = new RelayCommand( () => {
                                                   if ( this.CheckViewModel() && this.ViewModelToModel() )
                                                   {
                                                       this.CloseRequested?.Invoke( true );
                                                   }
                                               }
                                             );
            this.CancelCommand = new RelayCommand( () => this.CloseRequested?.Invoke( false ) );
        }

        protected abstract void ModelToViewModel();

        protected abstract bool CheckViewModel();

        protected abstract bool ViewModelToModel();
    }
}

namespace WpfUtils.Notifiers
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public RelayCommand( Action execute )
        {
            _execute = execute;
        }

        public bool CanExecute( object parameter )
        {
            return true;
        }

        public void Execute( object parameter )
        {
            _execute();
        }
    }
}
