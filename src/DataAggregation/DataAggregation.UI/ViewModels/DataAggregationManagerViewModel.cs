/*
 * Drives a data aggregation run from the UI on top of the DataAggregationManager model. On
 * construction it loads the stored settings through the model and wraps a clone in an editable
 * settings view model, keeping the loaded copy as a baseline for reset and for the unsaved-changes
 * prompt on closing. Starting a run reads the existing aggregated measurements and checks them
 * against the last stored state and an optional start date, asking the user where needed. It then
 * uploads the settings, runs a DataAggregation in the background with progress reporting and
 * uploads the resulting state. Every failure ends in HandleException, which logs it and shows a
 * sticky error with an action to open the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Zenlelio.WELVIREL.PiWeb.DataAggregation.Properties;
using Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.Infrastructure.LogSources.Factories;
using Zenlelio.WELVIREL.PiWeb.Logging.LogViewer.Common.UI.Messaging;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using Zenlelio.WELVIREL.PiWeb.UI.Commanding;
using Zenlelio.WELVIREL.PiWeb.UI.Controls.NotificationArea;
using Zenlelio.WELVIREL.PiWeb.UI.Controls.ProgressOverlay;
using Zenlelio.WELVIREL.PiWeb.UI.Messaging;
using Zenlelio.WELVIREL.PiWeb.UI.Mvvm;
using Zenlelio.WELVIREL.PiWeb.UI.Util;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.ViewModels
{
    public class DataAggregationManagerViewModel : ViewModelBase<DataAggregationManager>
    {
        private static readonly ILog Log = LogManager.GetLogger("DataAggregationManagerViewModel");

        /// <summary>
        /// Created from the messenger in the constructor and passed to every model and aggregation
        /// call that may need a login.
        /// </summary>
        private readonly ILoginRequestHandler _LoginRequestHandler;
        private readonly IQualityDatabaseFactory _QualityDatabaseFactory;

        /// <summary>
        /// Kept in a field so that each error notification built by HandleException can offer the
        /// same open-log action.
        /// </summary>
        private readonly ICommand _OpenLogCommand;

        /// <summary>
        /// Null until Initialize finishes, so every command that needs it uses HasSettings as its
        /// can-execute condition.
        /// </summary>
        private DataAggregationSettingsViewModel _Settings;
        /// <summary>
        /// Settings as last loaded via the model or last uploaded by a run, compared by Equals. It
        /// serves as the baseline for reset and as the reference for the unsaved-changes check on
        /// closing, so it must stay separate from the edited instance held by Settings.
        /// </summary>
        private DataAggregationSettings _LastFetchedSettings;

        /// <summary>
        /// Local time picked in the UI; ExecuteStartWithCustomStartDate converts it to UTC before
        /// use.
        /// </summary>
        private DateTime _CustomStartDate = DateTime.Now;

        public DataAggregationManagerViewModel(DataAggregationManager model, IQualityDatabaseFactory qualityDatabaseFactory) : base(model)
        {
            _QualityDatabaseFactory = qualityDatabaseFactory ?? throw new ArgumentNullException(nameof(qualityDatabaseFactory));

            // Built here rather than injected so that login requests travel over this view model's
            // own messenger.
            _LoginRequestHandler = LoginRequestHandlerFactory.CreateFromMessenger(Messenger);
            _OpenLogCommand = new AsyncCommand(ExecuteOpenLog);

            ImportSettingsCommand = new RelayCommand(ExecuteImportSettings, HasSettings);
            ExportSettingsCommand = new RelayCommand(ExecuteExportSettings, HasSettings);
            // Reset needs a baseline to clone, so it stays disabled until Initialize has set
            // _LastFetchedSettings.
            ResetSettingsCommand = new RelayCommand(ExecuteResetSettings, () => _LastFetchedSettings != null);
            StartCommand = new RelayCommand(ExecuteStart, HasSettings);
            StartWithCustomStartDateCommand = new RelayCommand(ExecuteStartWithCustomStartDate, HasSettings);
            RefreshLastMeasurementsEntryCommand = new RelayCommand(ExecuteRefreshLastMeasurementEntries);
            ClosingCommand = new RelayCommand<IClosingHandler>(ExecuteClosing);

            // Initialize is async void and returns at its first await, so Settings can still be
            // null when the constructor finishes.
            Initialize();
        }

        public NotificationCollection Notifications { get; } = new NotificationCollection();
        public ObservableCollection<MeasurentEntryViewModel> LastMeasurements { get; } = new ObservableCollection<MeasurentEntryViewModel>();
        public TaskManagerViewModel TaskManager { get; } = new TaskManagerViewModel();

        public ICommand ImportSettingsCommand { get; }
        public ICommand ExportSettingsCommand { get; }
        public ICommand ResetSettingsCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand StartWithCustomStartDateCommand { get; }
        public ICommand RefreshLastMeasurementsEntryCommand { get; }
        public ICommand ClosingCommand { get; }

        public IMessenger Messenger => MessengerInstance;

        public string TargetPath => Model.TargetPath.ToStringWithoutRoot();

        public DataAggregationSettingsViewModel Settings
        {
            get => _Settings;
            private set => Set(ref _Settings, value);
        }

        public DateTime CustomStartDate
        {
            get => _CustomStartDate;
            set => Set(ref _CustomStartDate, value);
        }

        /// <summary>
        /// Opens the configured log through a message when a log source can be created. Otherwise
        /// it shows a closable sticky error listing the file paths it tried, one per line, and
        /// completes at once.
        /// </summary>
        private Task ExecuteOpenLog()
        {
            if (LogSourceFactory.TryCreateConfigurationBasedLogSource(out var logSource, out var filePaths))
            {
                return Messenger.SendAsync<ShowLogWindowMessage, bool>(new ShowLogWindowMessage(logSource));
            }

            Notifications.StickyNotification(new NotificationViewModel
            {
                NotificationType = NotificationType.Error,
                Message = ResourceHelper.Format<DataAggregationManagerViewModel>("ErrorMessage_OpenLogFile", string.Join(Environment.NewLine, filePaths)),
                CanClose = true
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reloads the latest measurement time for each source part path of the current settings.
        /// The list is cleared first, so it stays empty if the model call fails.
        /// </summary>
        private async void ExecuteRefreshLastMeasurementEntries()
        {
            try
            {
                LastMeasurements.Clear();

                var result = await Model.CheckForMeasurementsAsync(Settings.Model.SourcePartPaths, _LoginRequestHandler);
                foreach (var pathInfo in result)
                {
                    LastMeasurements.Add(new MeasurentEntryViewModel(pathInfo.Key, pathInfo.Value));
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Asks the view, through a message, to show an open-file dialog that proposes the current
        /// settings name plus the settings extension. The result arrives later in
        /// OnSettingsSelected.
        /// </summary>
        private void ExecuteImportSettings()
        {
            if (Settings == null)
            {
                return;
            }

            var openFileMessage = new OpenFileDialogMessage(OnSettingsSelected)
            {
                DefaultFileName = Settings.Model.Name + DataAggregationSettings.Extension,
                Filters = OpenFileDialogMessage.ToFileExtensionFilters(ResourceHelper.Get<DataAggregationManagerViewModel>("FileFilter"), true),
                MultiSelect = false
            };

            Messenger.Send(openFileMessage);
        }

        /// <summary>
        /// A cancelled dialog, or one that returns no paths, leaves the settings unchanged.
        /// </summary>
        private void OnSettingsSelected(bool? success, string[] filePaths)
        {
            try
            {
                if (success == true && filePaths.Any())
                {
                    // Single suits MultiSelect being off; a file that loads as null is ignored
                    // without a notification.
                    var settings = DataAggregationRawDataFile.Load<DataAggregationSettings>(filePaths.Single());
                    if (settings == null)
                    {
                        return;
                    }

                    // Replaces the edited settings but not _LastFetchedSettings, so the imported
                    // values still count as unsaved changes when the window closes.
                    Settings = new DataAggregationSettingsViewModel(settings, Model.WritableInspectionPlanModel, Model.ToleranceLimitsConfiguration, _LoginRequestHandler, TaskManager, Notifications);

                    Notifications.Info(ResourceHelper.Get<DataAggregationManagerViewModel>("ImportSuccessful"));
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Mirrors the import path with a save dialog; the chosen file is written in
        /// OnSaveFilePicked.
        /// </summary>
        private void ExecuteExportSettings()
        {
            if (Settings == null)
            {
                return;
            }

            var saveFileMessage = new SaveFileDialogMessage(OnSaveFilePicked)
            {
                FileName = Settings.Model.Name + DataAggregationSettings.Extension,
                Filters = OpenFileDialogMessage.ToFileExtensionFilters(ResourceHelper.Get<DataAggregationManagerViewModel>("FileFilter"), true)
            };

            Messenger.Send(saveFileMessage);
        }

        private void OnSaveFilePicked(bool? success, string filePath)
        {
            try
            {
                if (success == true)
                {
                    Settings.Model.Save(filePath);
                    Notifications.Info(ResourceHelper.Get<DataAggregationManagerViewModel>("ExportSuccessful"));
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Discards edits by wrapping a fresh clone of the baseline, so later edits again leave
        /// _LastFetchedSettings untouched.
        /// </summary>
        private void ExecuteResetSettings()
        {
            Settings = new DataAggregationSettingsViewModel(_LastFetchedSettings.Clone<DataAggregationSettings>(), Model.WritableInspectionPlanModel, Model.ToleranceLimitsConfiguration, _LoginRequestHandler, TaskManager, Notifications);
        }

        private void ExecuteStart()
        {
            StartDataSummarization();
        }

        private void ExecuteStartWithCustomStartDate()
        {
            // The picked local time is converted to UTC, so the comparisons in
            // CheckForValidStateAsync and the run itself receive a UTC start time.
            StartDataSummarization(TimeZoneInfo.ConvertTimeToUtc(CustomStartDate));
        }

        /// <summary>
        /// Decides whether a run may go ahead, given the latest measurement time for each source
        /// path. If measurements exist and either no start date is given or some measurement is
        /// older than it, old results are kept, so the stored state must load and its settings must
        /// equal the current ones. If a start date is given and some measurement is newer than it,
        /// the user must confirm. Example: measurements at day 1 and day 10 with start day 5 run
        /// both checks; with start day 12 only the settings check runs.
        /// </summary>
        private async Task<bool> CheckForValidStateAsync(DateTime? customStartDate, Dictionary<PathInformation, DateTime> existingMeasurements)
        {
            if (existingMeasurements.Count > 0)
            {
                if (!customStartDate.HasValue || existingMeasurements.Values.Min() < customStartDate.Value)
                {
                    var lastState = await LoadLastStateAsync();
                    if (lastState == null)
                    {
                        return false;
                    }

                    if (!Equals(lastState.Settings, Settings.Model))
                    {
                        Notifications.Error(ResourceHelper.Get<DataAggregationManagerViewModel>("SettingsHaveChanged"));
                        Log.Error("There are aggregated measurements that were created with other settings.");
                        return false;
                    }
                }

                if (customStartDate.HasValue && existingMeasurements.Values.Max() > customStartDate.Value)
                {
                    if (Messenger.ShowDialog(ResourceHelper.Get<DataAggregationManagerViewModel>("Sure"), ResourceHelper.Get<DataAggregationManagerViewModel>("AggregationAskForDelete"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }
            else if (customStartDate == null)
            {
                if (Messenger.ShowDialog(ResourceHelper.Get<DataAggregationManagerViewModel>("Sure"), ResourceHelper.Get<DataAggregationManagerViewModel>("AggregationAskForContinue"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null both when no state is stored and when the stored state is too new. Each
        /// case shows its own error, so the caller only needs to stop.
        /// </summary>
        private async Task<DataAggregationState> LoadLastStateAsync()
        {
            try
            {
                var lastState = await Model.LoadLastStateAsync();
                if (lastState == null)
                {
                    Notifications.Error(ResourceHelper.Get<DataAggregationManagerViewModel>("LastStateMissing"));
                    Log.Error("Aggregated measurements but no status file '*.dslx' were found.");
                }
                return lastState;
            }
            catch (DataAggregationSettingsTooNewException)
            {
                Notifications.Error(ResourceHelper.Get<DataAggregationManagerViewModel>("LastStateVersionIsNewer"));
                Log.Error("The status file '*.dslx' was created with a newer PiWeb version.");
                return null;
            }
        }

        /// <summary>
        /// Takes an optional UTC start time; without one the run continues from the existing
        /// measurements. It is async void, so the catch block is the only place its exceptions are
        /// handled.
        /// </summary>
        private async void StartDataSummarization(DateTime? customStartTime = null)
        {
            try
            {
                if (Settings == null)
                {
                    return;
                }

                // Set only at the end of the task body, because an early return from the validity
                // check also completes the task without an error.
                var reportSuccess = false;
                await TaskManager.Run(async (notifier, cancellationToken) =>
                {
                    // The outer scope of 100 splits into 10 after uploading the settings, 80 for
                    // the aggregation's own scope and 10 at the end.
                    notifier.ProgressMode = ProgressMode.Steps;
                    using (notifier.PushScope(100))
                    {
                        var existingMeasurements = await Model.CheckForMeasurementsAsync(Settings.Model.SourcePartPaths, _LoginRequestHandler);
                        if (!await CheckForValidStateAsync(customStartTime, existingMeasurements))
                        {
                            return;
                        }

                        await Model.UploadSettingsAsync(Settings.Model);
                        // The baseline is only updated after a successful upload, so the closing
                        // prompt compares against what the model last stored.
                        _LastFetchedSettings = Settings.Model.Clone<DataAggregationSettings>();
                        notifier.SetProgress(10);

                        var dataAggregation = new DataAggregation(Model.WritableInspectionPlanModel, Model.TargetPath, Settings.Model, _QualityDatabaseFactory, Settings.ToleranceLimitsConfiguration);

                        using (notifier.PushScope(80))
                        {
                            // Runs the aggregation on a thread-pool thread, passing the
                            // measurements read earlier plus the cancellation token and notifier
                            // of the task manager.
                            await Task.Run(() => dataAggregation.StartAsync(existingMeasurements, _LoginRequestHandler, customStartTime, notifier, cancellationToken), cancellationToken);
                        }

                        // The state is uploaded only when the aggregation produced one.
                        if (dataAggregation.LastState != null)
                        {
                            await Model.UploadStateAsync(dataAggregation.LastState);
                        }

                        reportSuccess = true;
                        notifier.AddProgress(10);
                    }
                }, ResourceHelper.Get(typeof(DataAggregation), nameof(Resources.Info_AggregatingData)));

                if (reportSuccess)
                {
                    Notifications.Success(ResourceHelper.Get<DataAggregationManagerViewModel>("Success"));
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Prompts only when a baseline and settings both exist and differ. Yes uploads and then
        /// closes, No closes without saving, and Cancel matches no case, so the window stays open.
        /// </summary>
        private async void ExecuteClosing(IClosingHandler closingHandler)
        {
            try
            {
                if (_LastFetchedSettings != null && Settings != null && !Equals(_LastFetchedSettings, Settings.Model))
                {
                    switch (Messenger.ShowDialog(ResourceHelper.Get<DataAggregationManagerViewModel>("Sure"), ResourceHelper.Get<DataAggregationManagerViewModel>("SaveSettings"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                    {
                        case MessageBoxResult.Yes:
                            await Model.UploadSettingsAsync(Settings.Model).ConfigureAwait(false);
                            closingHandler.Close();
                            break;
                        case MessageBoxResult.No:
                            closingHandler.Close();
                            break;
                    }
                }
                else
                {
                    closingHandler.Close();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Shared can-execute condition for import, export and both start commands.
        /// </summary>
        private bool HasSettings()
        {
            return Settings != null;
        }

        /// <summary>
        /// Called once from the constructor. A null result falls back to default settings, which
        /// also become the baseline, so the reset and closing checks always have something to
        /// compare against.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                _LastFetchedSettings = await LoadDataAggregationSettingsAsync();
                if (_LastFetchedSettings == null)
                {
                    Log.Warn("No data aggregation settings found.");
                    Notifications.Error(ResourceHelper.Get<DataAggregationManagerViewModel>("SettingsNotFound"));
                    _LastFetchedSettings = new DataAggregationSettings();
                }

                Settings = new DataAggregationSettingsViewModel(_LastFetchedSettings.Clone<DataAggregationSettings>(), Model.WritableInspectionPlanModel, Model.ToleranceLimitsConfiguration, _LoginRequestHandler, TaskManager, Notifications);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// A settings version that is too new only gives a warning and yields default settings,
        /// while other exceptions reach Initialize's handler.
        /// </summary>
        private async Task<DataAggregationSettings> LoadDataAggregationSettingsAsync()
        {
            try
            {
                return await TaskManager.RunWithoutCancellation(_ => Model.LoadSettingsAsync(), ResourceHelper.Get<DataAggregationManagerViewModel>("Initialize"));
            }
            catch (DataAggregationSettingsTooNewException)
            {
                Notifications.Warning(ResourceHelper.Get<DataAggregationManagerViewModel>("SettingsVersionIsNewer"));
            }

            return new DataAggregationSettings();
        }

        /// <summary>
        /// Logs the innermost exception's message together with the full exception. It then shows a
        /// closable sticky error whose action runs the open-log command.
        /// </summary>
        private void HandleException(Exception ex)
        {
            Log.Error(ex.GetBaseException().Message, ex);

            var errorManagerNotification = new NotificationViewModel
            {
                NotificationType = NotificationType.Error,
                Message = ResourceHelper.Get<DataAggregationManagerViewModel>("ErrorOccurred"),
                CanClose = true
            };
            errorManagerNotification.AddAction(ResourceHelper.Get<DataAggregationManagerViewModel>("OpenLog"), _OpenLogCommand);

            Notifications.StickyNotification(errorManagerNotification);
        }
    }
}
