/*
 * Backs a WPF editor for a DataAggregationSettings model. Most properties read and write straight
 * through to the model. The source part tree, the filter condition editor and the write-attribute
 * editor are built asynchronously after the view model is attached, and their change events copy
 * edits back into the model. Conditions on attribute key 2006 are kept out of the filter editor
 * and exposed through IsDocumentationRequired, so UpdateConditions has to merge them back in.
 * OnDetached disposes the tree and removes the handlers that initialization added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using log4net;
using Zenlelio.WELVIREL.Collections;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls.Wpf.Viewmodels;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.Filter;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.ViewModels;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.UI.ViewModels;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using Zenlelio.WELVIREL.PiWeb.UI.Controls.NotificationArea;
using Zenlelio.WELVIREL.PiWeb.UI.Controls.ProgressOverlay;
using Zenlelio.WELVIREL.PiWeb.UI.Mvvm;
using Zenlelio.WELVIREL.PiWeb.UI.ViewModels;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.ViewModels
{
    public class DataAggregationSettingsViewModel : ViewModelBase
    {
        private readonly AbstractInspectionPlanModel _InspectionPlanModel;
        private static readonly ILog Log = LogManager.GetLogger(nameof(DataAggregationSettingsViewModel));
        private readonly ILoginRequestHandler _LoginRequestHandler;
        /// <summary>
        /// Holds the dispatcher of the thread that constructs this instance.
        /// InitializeDefinitionsAsync uses it to create the editor view models from its Task.Run
        /// worker.
        /// </summary>
        private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

        private FilterConditionEditorViewModel _FilterConditions;
        private AttributeDefinitionViewModel[] _AvailableCharacteristics;
        private bool _IsDocumentationRequiredAvailable;
        private bool _IsGroupByCharacteristicEnabled;
        private bool _IsSummarizeByCharacteristicEnabled;
        private WriteAttributeActionEditorViewModel _WriteAttributeEditor;
        private InspectionPlanViewModel _SourceTree;

        /// <summary>
        /// Builds one entry per system time zone for each instance. SelectedTimeZone finds its
        /// entry here by comparing each entry's Model with the model's time zone.
        /// </summary>
        public TimeZoneEntryViewModel[] AvailableTimeZones { get; } = TimeZoneInfo.GetSystemTimeZones()
            .Select(zone => new TimeZoneEntryViewModel(zone)).ToArray();

        /// <summary>
        /// Only stores dependencies; nothing is loaded until OnAttached calls Initialize. A null
        /// model, inspection plan model, tolerance configuration or login handler throws
        /// ArgumentNullException, while a missing task manager or notification collection is
        /// replaced by a new instance.
        /// </summary>
        public DataAggregationSettingsViewModel(DataAggregationSettings model,
            AbstractInspectionPlanModel inspectionPlanModel,
            ToleranceLimitsConfiguration toleranceLimitsConfiguration,
            ILoginRequestHandler loginRequestHandler,
            TaskManagerViewModel taskManager = null, NotificationCollection notifications = null)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            ToleranceLimitsConfiguration = toleranceLimitsConfiguration ?? throw new ArgumentNullException(nameof(toleranceLimitsConfiguration));
            _InspectionPlanModel = inspectionPlanModel ?? throw new ArgumentNullException(nameof(inspectionPlanModel));
            _LoginRequestHandler = loginRequestHandler ?? throw new ArgumentNullException(nameof(loginRequestHandler));
            TaskManager = taskManager ?? new TaskManagerViewModel();
            Notifications = notifications ?? new NotificationCollection();
        }

        public DataAggregationSettings Model { get; }
        public ToleranceLimitsConfiguration ToleranceLimitsConfiguration { get; }

        public InspectionPlanViewModel SourceTree
        {
            get => _SourceTree;
            private set => Set(ref _SourceTree, value);
        }

        public NotificationCollection Notifications { get; }
        public TaskManagerViewModel TaskManager { get; }


        public bool IsVersioningEnabled
        {
            get => Model.UseVersioning;
            set => Set(() => Model.UseVersioning, value);
        }

        public FilterConditionEditorViewModel FilterConditions
        {
            get => _FilterConditions;
            private set => Set(ref _FilterConditions, value);
        }

        public bool IsDocumentationRequiredAvailable
        {
            get => _IsDocumentationRequiredAvailable;
            private set => Set(ref _IsDocumentationRequiredAvailable, value);
        }

        /// <summary>
        /// Reads the first key-2006 characteristic criterion whose value is "0" or "1" and maps "1"
        /// to true, so a criterion with value "1" gives true and no such criterion gives false. The
        /// setter rebuilds the criteria from FilterConditions, so it needs initialization to have
        /// finished.
        /// </summary>
        public bool IsDocumentationRequired
        {
            get => Model.CharacteristicCriterias
                .Where(condition => condition.Definition?.Key == 2006 && (condition.Value == "0" || condition.Value == "1"))
                .Select(condition => condition.Value == "1")
                .FirstOrDefault();
            set
            {
                UpdateConditions(value);
                RaisePropertyChanged(nameof(IsDocumentationRequired));
            }
        }

        public AttributeDefinitionViewModel[] AvailableCharacteristics
        {
            get => _AvailableCharacteristics;
            private set
            {
                // Set returns false when the same array is assigned, and nothing further happens.
                // Otherwise both selection getters resolve against the new list, so both are
                // notified.
                if (!Set(ref _AvailableCharacteristics, value))
                    return;

                RaisePropertyChanged(nameof(SelectedGroupByCharacteristic));
                RaisePropertyChanged(nameof(SelectedSummarizeByCharacteristic));
            }
        }

        public bool IsGroupByCharacteristicEnabled
        {
            get => _IsGroupByCharacteristicEnabled;
            set
            {
                if (!Set(ref _IsGroupByCharacteristicEnabled, value))
                    return;

                // Turning grouping on with no attribute chosen preselects key 2571 when the
                // configuration has it as a characteristic key. Turning it on with an attribute
                // already set keeps that attribute.
                if (_IsGroupByCharacteristicEnabled
                    && Model.GroupByAttribute == null
                    && _InspectionPlanModel.Configuration.IsCharacteristicKey(2571))
                {
                    Model.GroupByAttribute = 2571;
                    RaisePropertyChanged(nameof(SelectedGroupByCharacteristic));
                    return;
                }

                // Turning grouping off clears the stored attribute, so a later re-enable starts
                // again from the 2571 default.
                if (!_IsGroupByCharacteristicEnabled)
                    Model.GroupByAttribute = null;
            }
        }

        public AttributeDefinitionViewModel SelectedGroupByCharacteristic
        {
            // Returns null while the list is not loaded yet, or when the stored key matches no
            // definition, for example a key missing from the configuration.
            get => AvailableCharacteristics?.FirstOrDefault(definition => definition.Key == Model.GroupByAttribute);
            // A null selection stores a null key, which the model treats the same as grouping
            // being off.
            set => Set(() => Model.GroupByAttribute, value?.Key);
        }

        public bool IsSummarizeByCharacteristicEnabled
        {
            get => _IsSummarizeByCharacteristicEnabled;
            set
            {
                if (!Set(ref _IsSummarizeByCharacteristicEnabled, value))
                    return;

                // Turning summarizing off clears the stored attribute. Turning it on leaves the
                // attribute unset until one is selected.
                if (!_IsSummarizeByCharacteristicEnabled)
                    Model.AggregateByAttribute = null;
            }
        }

        public AttributeDefinitionViewModel SelectedSummarizeByCharacteristic
        {
            get => AvailableCharacteristics?.FirstOrDefault(definition => definition.Key == Model.AggregateByAttribute);
            set => Set(() => Model.AggregateByAttribute, value?.Key);
        }

        public bool FullCalendarWeeks
        {
            get => Model.FullCalendarWeeks;
            set => Set(() => Model.FullCalendarWeeks, value);
        }

        public bool SkipEmptyCalendarWeeks
        {
            get => Model.SkipEmptyWeeks;
            set
            {
                // Adds the default write actions only when the value really changes to true.
                // Turning the option off keeps actions that were already added.
                if (Set(() => Model.SkipEmptyWeeks, value) && value)
                    SetupDefaultWriteActions();
            }
        }

        public WriteAttributeActionEditorViewModel WriteAttributeEditor
        {
            get => _WriteAttributeEditor;
            private set => Set(ref _WriteAttributeEditor, value);
        }

        public TimeZoneEntryViewModel SelectedTimeZone
        {
            // Returns null when the model's time zone equals none of the system zones.
            get => AvailableTimeZones.FirstOrDefault(zone => Equals(zone.Model, Model.TimeZone));
            // A null selection falls back to the local time zone, so the model never holds a null
            // zone from this setter.
            set => Set(() => Model.TimeZone, value?.Model ?? TimeZoneInfo.Local);
        }

        /// <summary>
        /// Runs fire-and-forget from OnAttached. It builds the tree first and then the definitions,
        /// one after the other. Any exception is logged and shown as a notification instead of
        /// being propagated.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                await TaskManager.RunWithoutCancellation(
                    async _ =>
                    {
                        await InitializeSourceInspectionPlanTreeAsync();
                        await InitializeDefinitionsAsync();
                    }, ResourceHelper.Get<DataAggregationManagerViewModel>(nameof(Initialize)));
            }
            catch (Exception ex)
            {
                Log.Error(ex.GetBaseException().Message, ex);
                Notifications.Error(ResourceHelper.Get<DataAggregationSettingsViewModel>("ErrorOccured"), true, false);
            }
        }

        private Task InitializeDefinitionsAsync()
        {
            return Task.Run(() =>
            {
                // Gives the filter editor every characteristic and measurement criterion except
                // key 2006. That key is edited through IsDocumentationRequired, and
                // UpdateConditions adds it back.
                ChangeableCollectionWrapper<ConditionDescription> conditions = new ChangeableCollectionWrapper<ConditionDescription>(Model.CharacteristicCriterias
                    .Concat(Model.MeasurementCriterias)
                    .Where(definition => definition.Definition.Key != 2006)
                    .ToArray());

                Configuration configuration = _InspectionPlanModel.Configuration;
                // Offers only characteristic attributes, sorted by description, to the group-by
                // and summarize selectors.
                AvailableCharacteristics = configuration.CharacteristicAttributes
                    .OrderBy(definition => definition.Description)
                    .Select(definition => new AttributeDefinitionViewModel(definition, Entity.Characteristic))
                    .ToArray();

                // Combines characteristic and measurement attributes, each tagged with the entity
                // type the configuration reports for its key. These decide what the filter editor
                // may show.
                AttributeDefinitionViewModel[] availableAttributes = configuration.CharacteristicAttributes
                    .Concat(configuration.MeasurementAttributes)
                    .OrderBy(definition => definition.Description)
                    .Select(definition => new AttributeDefinitionViewModel(definition, configuration.GetTypeForKey(definition.Key)))
                    .ToArray();

                Dictionary<FieldDefinition, Entity> fieldDefinitions = new Dictionary<FieldDefinition, Entity>();

                // Passes GetSearchParts as a callback, so the access service sees the source part
                // paths as they are when it calls it.
                InspectionPlanAccessService accessService = new InspectionPlanAccessService(_InspectionPlanModel, GetSearchParts);

                Dictionary<AbstractAttributeDefinition, Entity>
                    visibleAttributes = new Dictionary<AbstractAttributeDefinition, Entity>();

                bool documentationRequiredAvailable = false;
                // Key 2006 only marks the documentation flag as available and is never offered in
                // the filter. Attributes without an entity type are skipped too. A repeated
                // definition overwrites its earlier entry.
                foreach (AttributeDefinitionViewModel attribute in availableAttributes)
                {
                    if (attribute.Key == 2006)
                    {
                        documentationRequiredAvailable = true;
                    }
                    else if (attribute.EntityType != null)
                    {
                        visibleAttributes[attribute.Model] = attribute.EntityType.Value;
                    }
                }

                List<WriteAttributeAction> actions = new List<WriteAttributeAction>(Model.PredefinedAttributes);

                // Creates the editors and sets their grouping on the captured dispatcher, so these
                // view objects belong to the UI thread and not to the worker.
                _Dispatcher.Invoke(() =>
                {
                    FilterConditions = new FilterConditionEditorViewModel(conditions,
                        _InspectionPlanModel, visibleAttributes, fieldDefinitions,
                        accessService, null, true);

                    SeparateDefinitionEntities();

                    WriteAttributeEditor = new WriteAttributeActionEditorViewModel(actions,
                        configuration.MeasurementAttributes,
                        _InspectionPlanModel.Catalogs, new DataAggregationContext(_InspectionPlanModel));
                });

                // Subscribes only after the editors exist. OnDetached removes these handlers
                // again.
                FilterConditions.Model.Changed += ConditionsChanged;
                WriteAttributeEditor.ActionsChanged += WriteAttributeEditorOnActionsChanged;

                IsDocumentationRequiredAvailable = documentationRequiredAvailable;
                // With a stored group-by key the setter sees a non-null attribute and keeps it, so
                // the 2571 default is never applied here. Without one the value stays false and
                // Set does nothing.
                IsGroupByCharacteristicEnabled = Model.GroupByAttribute != null;
                IsSummarizeByCharacteristicEnabled = Model.AggregateByAttribute != null;
            });
        }

        private void WriteAttributeEditorOnActionsChanged(object sender, EventArgs e)
        {
            // Replaces the model's array with a snapshot of the editor's actions on every change.
            Model.PredefinedAttributes = WriteAttributeEditor.Model.ToArray();
        }

        private async Task InitializeSourceInspectionPlanTreeAsync()
        {
            // Wraps the inspection plan in a filtering model that shows parts only. OnDetached
            // disposes this model through SourceTree.Model.
            FilteringInspectionPlanModel model = new FilteringInspectionPlanModel(_InspectionPlanModel,
                new Filter())
            {
                ShowPartsOnly = true
            };

            SourceTree = new InspectionPlanViewModel(model, _LoginRequestHandler, Notifications)
            {
                MultiSelect = false,
                ShowCheckBoxes = true,
                CheckRekursive = false,
                InitialChecked = false
            };

            // Expands the parent of each saved path first, so the saved nodes exist in the tree
            // before CheckNodes marks them.
            await SourceTree.ExpandPathsAsync(Model.SourcePartPaths.Select(path => path.ParentPath),
                false, true);

            SourceTree.CheckNodes(Model.SourcePartPaths);
            SourceTree.ScrollIntoView(Model.SourcePartPaths.FirstOrDefault());

            // Subscribes only after the saved paths are checked, so events raised while they are
            // restored cannot write back into the model.
            SourceTree.CheckedStateChanged += SourceTreeOnCheckedStateChanged;

            // Saved paths that match no item of the loaded tree are reported together in one
            // warning, one path per line.
            HashSet<PathInformation> existingPaths = new HashSet<PathInformation>(SourceTree.AllItems.Select(item => item.Path));

            List<PathInformation> missingPaths = Model.SourcePartPaths.Where(path => !existingPaths.Contains(path)).ToList();
            if (missingPaths.Any())
                Notifications.Warning(ResourceHelper.Get<DataAggregationManagerViewModel>("PathsNotFound") + Environment.NewLine
                                      + string.Join(Environment.NewLine, missingPaths), true, false);
        }

        private void SourceTreeOnCheckedStateChanged(object sender, CheckedChangedEventArgs e)
        {
            // Replaces the stored list with all currently checked paths, not just the node that
            // changed.
            Model.SourcePartPaths = SourceTree.CheckedPaths;
        }

        private void ConditionsChanged(object sender, Globals.ChangeRaisedEventArgs e)
        {
            // Passes no documentation flag, so the existing key-2006 criteria are kept. Grouping
            // is then set again on every condition view model, including any the edit added.
            UpdateConditions();
            SeparateDefinitionEntities();
        }

        private void SeparateDefinitionEntities()
        {
            foreach (FilterConditionViewModel conditionViewModel in FilterConditions.ConditionViewModels)
            {
                // Clears the grouping first so that repeated calls do not stack a second Entity
                // grouping.
                conditionViewModel.AvailableDefinitionsView.GroupDescriptions.Clear();
                conditionViewModel.AvailableDefinitionsView.GroupDescriptions.Add(new PropertyGroupDescription("Entity"));
            }
        }

        /// <summary>
        /// With true, one Equal "1" criterion for key 2006 is added. With null, the model's
        /// existing key-2006 criteria are kept. With false, none are added, so the criterion
        /// disappears and IsDocumentationRequired then reads false.
        /// </summary>
        private void UpdateConditions(bool? documentationRequired = null)
        {
            Configuration configuration = _InspectionPlanModel.Configuration;

            List<AttributeConditionDescription> characteristicCriterias = new List<AttributeConditionDescription>();
            List<AttributeConditionDescription> measurementCriterias = new List<AttributeConditionDescription>();

            // Conditions that are not attribute conditions are dropped by OfType. Attribute
            // conditions are sorted by the entity type of their key, and any type other than
            // characteristic or value throws.
            foreach (AttributeConditionDescription condition in FilterConditions.Model.Collection.OfType<AttributeConditionDescription>())
            {
                switch (configuration.GetTypeForKey(condition.Definition.Key))
                {
                    case Entity.Characteristic:
                        characteristicCriterias.Add(condition);
                        break;
                    case Entity.Value:
                        measurementCriterias.Add(condition);
                        break;
                    default:
                        throw new NotSupportedException($"Unexpected entity type: {configuration.GetTypeForKey(condition.Definition.Key)}");
                }
            }

            if (documentationRequired == true)
            {
                characteristicCriterias.Add(new AttributeConditionDescription(_InspectionPlanModel.Configuration.GetDefinition(2006),
                    Operation.Equal, "1"));
            }
            else if (documentationRequired == null)
            {
                characteristicCriterias.AddRange(Model.CharacteristicCriterias.Where(condition => condition.Definition.Key == 2006));
            }

            // Replaces both arrays with new ones instead of changing the existing ones.
            Model.CharacteristicCriterias = characteristicCriterias.ToArray();
            Model.MeasurementCriterias = measurementCriterias.ToArray();
        }

        private Guid[] GetSearchParts()
        {
            // Skips null paths and collects the UUID of every part found below each saved source
            // path.
            return Model.SourcePartPaths
                .FilterNull()
                .SelectMany(path => _InspectionPlanModel.EnumerateDescendants(path, EnumerationMode.Parts, false, false))
                .Select(entity => entity.Uuid)
                .ToArray();
        }

        /// <summary>
        /// Adds defaults for keys 4, 6 and 844, each only when no action with that key exists yet.
        /// </summary>
        private void SetupDefaultWriteActions()
        {
            List<WriteAttributeAction> predefinedAttributes = Model.PredefinedAttributes.ToList();

            if (predefinedAttributes.All(attribute => attribute.Key != 4))
                predefinedAttributes.Add(new WriteAttributeAction(4,
                    true, "${CurrentMeasurementAttribute(4)+OriginalMeasurementDateDifference}"));

            // The formula for key 6 changes the current value by fixed suffix rules. "A Kopie"
            // becomes "A Kopie (2)", "A Kopie (2)" becomes "A Kopie (3)", an empty value becomes
            // "Kopie", and any other value gets " Kopie" appended.
            if (predefinedAttributes.All(attribute => attribute.Key != 6))
                predefinedAttributes.Add(new WriteAttributeAction(6, true, string.Join(Environment.NewLine,
                    "${",
                    @"if RegEx.Match( 'Kopie$', CurrentMeasurementAttribute(6) ) then CurrentMeasurementAttribute(6) + ' (2)'",
                    @"else if RegEx.Match( 'Kopie \(\d+\)$', CurrentMeasurementAttribute(6) ) then RegEx.ExtractMatch( '^(.*Kopie )\(\d+\)$', CurrentMeasurementAttribute(6), 1 ) + '(' + ( ToInt( RegEx.ExtractMatch( 'Kopie \((\d+)\)$', CurrentMeasurementAttribute(6), 1 ) ) + 1 ) + ')'",
                    @"else if String.IsEmpty( CurrentMeasurementAttribute(6) ) then 'Kopie'",
                    @"else CurrentMeasurementAttribute(6) + ' Kopie'",
                    "}")));

            if (predefinedAttributes.All(attribute => attribute.Key != 844))
            {
                // Key 844 is added only when its catalog exists and has an entry whose text equals
                // the fixed name. The action stores that entry's key and passes false, unlike the
                // other two defaults.
                CatalogEntry specialType = _InspectionPlanModel.Catalogs.GetCatalogue(844, _InspectionPlanModel.Configuration)
                    ?.CatalogEntries.FirstOrDefault(e => e.ToString() == "Sondermessung");
                if (specialType != null)
                    predefinedAttributes.Add(new WriteAttributeAction(844, false, specialType.Key));
            }

            // The list is longer only if a default was added, so the model and the editor stay
            // untouched otherwise.
            if (predefinedAttributes.Count > Model.PredefinedAttributes.Length)
            {
                Model.PredefinedAttributes = predefinedAttributes.ToArray();

                // Moves the handler from the old editor to the rebuilt one, so only the editor
                // that shows the new list writes back to the model.
                WriteAttributeEditor.ActionsChanged -= WriteAttributeEditorOnActionsChanged;
                WriteAttributeEditor = new WriteAttributeActionEditorViewModel(predefinedAttributes,
                    _InspectionPlanModel.Configuration.MeasurementAttributes,
                    _InspectionPlanModel.Catalogs, new DataAggregationContext(_InspectionPlanModel));
                WriteAttributeEditor.ActionsChanged += WriteAttributeEditorOnActionsChanged;
            }
        }

        protected override void OnAttached()
        {
            Initialize();
        }

        protected override void OnDetached()
        {
            // Uses null checks because detach can happen before initialization has created the
            // tree or the editors.
            SourceTree?.Model.Dispose();
            SourceTree?.Dispose();

            if (FilterConditions != null)
            {
                FilterConditions.Model.Changed -= ConditionsChanged;
                FilterConditions.Cleanup();
            }

            if (WriteAttributeEditor != null)
            {
                WriteAttributeEditor.ActionsChanged -= WriteAttributeEditorOnActionsChanged;
            }

            if (SourceTree != null)
            {
                SourceTree.CheckedStateChanged -= SourceTreeOnCheckedStateChanged;
            }
        }
    }
}
