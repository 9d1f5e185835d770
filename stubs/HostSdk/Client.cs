// Host SDK stand-in: the client's wizard base, views, commands, translation, colours and timeline saving.
using System.ComponentModel;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host's translations are not here: a key stands for its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        /// <summary>
        /// In this stub every key returns itself, as Translator does, so callers get the key text
        /// where the host would show a translated string.
        /// </summary>
        public string this[string key] => key;
    }

    public static class Translations
    {
        public const string AddExchangeCalendarTimelineTitle = "AddExchangeCalendarTimelineTitle";
        public const string Every30Minutes = "1800";
        public const string PleaseSelectTheCalendarsToShowInTimeline = "PleaseSelectTheCalendarsToShowInTimeline";
        public const string MessageComponentTitle = "MessageComponentTitle";
    }

    public static class TranslationKey
    {
        public const string Connect = "Connect";
        public const string Timeline = "Timeline";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute) => this.execute = execute;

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

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        OkCancel,
        Cancel
    }

    /// <summary>The host's message boxes; here they go to the log.</summary>
    public static class ViewHelper
    {
        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }

        /// <summary>
        /// In this stub the owner and buttons are ignored: no box is shown and no button choice
        /// comes back, and only the title and message reach the log.
        /// </summary>
        public static void ShowMessage(object owner, string message, string title, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("{0}: {1}", title, message);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>One page of a wizard: the host shows its view and asks it whether it may go on.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public virtual bool IsLastPage => false;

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

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public object Timestamp { get; set; }
    }

    /// <summary>Saves a timeline's settings to the host; each save gives a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        /// <summary>
        /// In this stub the timeline and token are ignored and nothing is saved. The task is
        /// already complete and carries the next counter value (1, 2, 3 and so on) as its
        /// timestamp.
        /// </summary>
        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            return Task.FromResult(new SaveTimelineResult { Timestamp = Interlocked.Increment(ref lastTimestamp) });
        }
    }
}
