// Stand-in for the host program's SDK: the WPF side of add-timeline wizards.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>A view of the host's windows; its data context is its view model.</summary>
    public class ViewControl : UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>A page of a wizard; the host shows it in a window and moves on when CanMoveToNextPage says so.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; }

        /// <summary>The window that shows the page.</summary>
        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set
            {
                showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        /// <summary>The timeline being edited, or null when one is added.</summary>
        public Timeline EditedTimeline { get; set; }

        public Action<Timeline> AddTimeline { get; set; }

        public Action<Timeline> UpdateTimeline { get; set; }
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string message, string caption, Main.Views.MessageButtons buttons) =>
            MessageBox.Show(owner, message, caption, buttons == Main.Views.MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, error.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>Help pages of the host's web site.</summary>
    public static class WebTopics
    {
        public const string AuthenticationIssues = "authentication-issues";
        public const string HelpAddExchangeTimeline = "add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "add-google-timeline";
        public const string HelpAddOutlookTimeline = "add-outlook-timeline";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    /// <summary>A command that runs an action while CanExecute is set.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The current language's texts; a text without a translation is its key.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }

    public static class TranslationKeys
    {
        public const string ExchangeCalendarShortName = "ExchangeCalendarShortName";
        public const string NoCalendarsSelected = "NoCalendarsSelected";
        public const string Timelines = "Timelines";
    }
}
