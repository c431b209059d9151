/*
 * Aggregates measurements of several source parts in an inspection plan into counter
 * characteristics mirrored beneath one target part, and writes the results back to the PiWeb
 * server. StartAsync handles each source part in a fixed order. It picks a start time, deletes
 * target measurements newer than that time, reads the source measurements and their values, and
 * filters the characteristics. It then creates the missing target entities, aggregates each
 * measurement through AggregatedCharacteristic and writes the results. Where the settings ask for
 * it, empty calendar weeks are then filled with copies of earlier weeks. All methods share the
 * writable inspection plan model, whose UseHistory flag is switched per part and restored
 * afterwards. Server access goes through quality database instances that are created from the
 * factory and disposed after use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.DataSource;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService.DataSourceIntegration;
using Zenlelio.WELVIREL.PiWeb.Api;
using Zenlelio.WELVIREL.PiWeb.Api.Backend.Internal.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.Common.DateTime;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.CategorySelectionService;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls.Wpf.Viewmodels;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.Filter;
using Zenlelio.WELVIREL.Globals.SystemExpressions;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.Evaluation;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables;

using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;
using QdbInterfaces = Zenlelio.WELVIREL.NGPS.Data.Qdb.QdbInterfaces.V9_64_0;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
    /// <summary>
    /// Bound to one target part, which is resolved in the constructor. Apart from LastState, every
    /// field and the Settings reference are fixed for the life of the instance.
    /// </summary>
    public class DataAggregation
    {
        private static readonly ILog Log = LogManager.GetLogger("DataAggregationHelper");
        /// <summary>
        /// The order of this list matters: CreateInspectionPlanAsync stores each entry's 1-based
        /// position as the characteristic ID of a newly created default characteristic, so OK gets
        /// "1", OutOfScrap gets "4" and Count gets "10". Reordering changes the IDs of
        /// characteristics created afterwards, but not of those that already exist. The constants
        /// used here are compile-time values, so declaring them after this field is fine.
        /// </summary>
        public static readonly ImmutableList<string> CharacteristicPathNameList = ImmutableList.Create(OkPathName,
            OutOfWarningPathName, OutOfTolerancePathName, OutOfScrapPathName, LessTolerancePlus05PathName, LessTolerancePlus10PathName,
            LessTolerancePlus15PathName, LessTolerancePlus20PathName, GreaterTolerancePlus20PathName, CountPathName);

        /// <summary>
        /// These names are used as path elements for the default characteristics created beneath
        /// each target part or group characteristic; AggregateMeasurements relies on finding them
        /// there.
        /// </summary>
        public const string OkPathName = "OK";
        public const string OutOfWarningPathName = "OutOfWarning";
        public const string OutOfTolerancePathName = "OutOfTolerance";
        public const string OutOfScrapPathName = "OutOfScrap";
        public const string CountPathName = "Count";
        public const string LessTolerancePlus05PathName = "LessTolPlus05";
        public const string LessTolerancePlus10PathName = "LessTolPlus10";
        public const string LessTolerancePlus15PathName = "LessTolPlus15";
        public const string LessTolerancePlus20PathName = "LessTolPlus20";
        public const string GreaterTolerancePlus20PathName = "GreaterTolPlus20";

        /// <summary>
        /// Attribute keys that are written only when the model configuration declares them as
        /// characteristic keys; otherwise CreateInspectionPlanAsync logs a warning and leaves them
        /// out.
        /// </summary>
        private const ushort CharacteristicIdAttributeKey = 2001;
        private const ushort CharacteristicTypeAttributeKey = 12004;
        /// <summary>
        /// Written under CharacteristicTypeAttributeKey on every newly created default
        /// characteristic.
        /// </summary>
        private const string CounterCharacteristicTypeValue = "2";

        /// <summary>
        /// Shared model used for all lookups, entity creation and history switching; its Connection
        /// is also passed to the database factory.
        /// </summary>
        private readonly WritableInspectionPlanModel _InspectionPlanModel;
        private readonly IQualityDatabaseFactory _QualityDatabaseFactory;
        /// <summary>
        /// Handed to AggregatedCharacteristic.Aggregate for each aggregated measurement.
        /// </summary>
        private readonly ToleranceLimitsConfiguration _ToleranceLimitsConfiguration;

        /// <summary>
        /// Root under which every source part path is mirrored, for example in StartAsync and
        /// CreateInspectionPlanAsync.
        /// </summary>
        private readonly IInspectionPlanEntity _TargetPart;

        /// <summary>
        /// Validates the arguments in order: model, factory, tolerance configuration, then
        /// settings, and finally whether the target path exists. An unknown target path raises
        /// InvalidOperationException, but a null settings argument is reported first.
        /// </summary>
        public DataAggregation(WritableInspectionPlanModel model, PathInformation targetPath,
            DataAggregationSettings settings, IQualityDatabaseFactory qualityDatabaseFactory,
            ToleranceLimitsConfiguration toleranceLimitsConfiguration)
        {
            // The model must be checked before it is indexed below to resolve the target path.
            _InspectionPlanModel = model ?? throw new ArgumentNullException(nameof(model));
            _QualityDatabaseFactory = qualityDatabaseFactory ?? throw new ArgumentNullException(nameof(qualityDatabaseFactory));
            _ToleranceLimitsConfiguration = toleranceLimitsConfiguration ?? throw new ArgumentNullException(nameof(toleranceLimitsConfiguration));
            
            _TargetPart = _InspectionPlanModel[targetPath];
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));

            if (_TargetPart == null)
            {
                throw new InvalidOperationException(string.Format("Target part '{0}' was not found in database.",
                    targetPath));
            }
        }

        /// <summary>
        /// Read throughout a run: source paths, grouping attributes, criteria, calendar options,
        /// culture, time zone and predefined attributes.
        /// </summary>
        public DataAggregationSettings Settings { get; }

        /// <summary>
        /// Null until a run of StartAsync completes without cancellation; it then holds a clone of
        /// the settings and their name.
        /// </summary>
        public DataAggregationState LastState { get; private set; }

        /// <summary>
        /// Runs the whole aggregation. existingMeasurements maps each mirrored target path to the
        /// time up to which it was already aggregated. startTime, when given, can only move that
        /// point earlier. Exceptions are logged with the target path and rethrown; a cancellation
        /// ends the loop quietly and leaves LastState unchanged.
        /// </summary>
        public async Task StartAsync(Dictionary<PathInformation, DateTime> existingMeasurements,
            ILoginRequestHandler loginRequestHandler, DateTime? startTime = null, INotifier notifier = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (existingMeasurements == null)
            {
                throw new ArgumentNullException(nameof(existingMeasurements));
            }

            if (loginRequestHandler == null)
            {
                throw new ArgumentNullException(nameof(loginRequestHandler));
            }

            // A missing notifier is replaced so that the rest of the method can report progress
            // and messages without null checks.
            if (notifier == null)
            {
                notifier = new Notifier();
            }

            try
            {
                // Source paths that the model cannot resolve are dropped here, so the progress
                // range and the log count only cover parts that exist.
                var allSourceParts = Settings.SourcePartPaths.Select(p => _InspectionPlanModel[p]).FilterNull().ToArray();
                
                // Each part reports seven progress steps: after the delete, after the fetch, after
                // the filtering, after creating entities, after aggregating, after writing, and
                // one at the end (inside FillEmptyCalendarWeeksAsync or directly). That is why the
                // range scales with seven per part.
                using (notifier.PushScope(100, 0, allSourceParts.Length * 7))
                {
                    Log.Info($@"Start aggregation of {allSourceParts.Length} parts...");
                    
                    foreach (var sourcePart in allSourceParts)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // The mirrored path of this source part under the target part. It is the
                        // same path that CreateInspectionPlanAsync builds, and it is the key used
                        // in existingMeasurements.
                        var targetPath = PathInformation.Combine(_TargetPart.Path, sourcePart.Path);

                        DateTime? nextStartTime = null;
                        // The effective start is the earlier of startTime and the existing state.
                        // Example: with startTime on the 10th and existing data up to the 3rd,
                        // aggregation restarts at the 3rd; with existing data up to the 20th it
                        // restarts at the 10th. With neither value it stays null, so all
                        // measurements are read and nothing is deleted.
                        if (startTime != null)
                        {
                            nextStartTime = startTime.Value;
                            
                            if (existingMeasurements.ContainsKey(targetPath))
                            {
                                // compare start times to check if startTime is after existing aggregation state for source part
                                if (nextStartTime > existingMeasurements[targetPath])
                                {
                                    nextStartTime = existingMeasurements[targetPath];
                                }
                            }
                        }
                        else if (existingMeasurements.ContainsKey(targetPath))
                        {
                            nextStartTime = existingMeasurements[targetPath];
                        }

                        // Clear existing measurement values before writing to avoid duplicate entries
                        if (nextStartTime != null)
                        {
                            // Deletes target measurements strictly after nextStartTime.
                            // FetchMeasurementsAsync uses the same strict comparison on the source
                            // side, so the deleted range and the re-read range line up.
                            await DeleteExistingMeasurementsAsync(targetPath, nextStartTime.Value, loginRequestHandler, notifier, cancellationToken);
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        notifier.SetProgress();

                        // Fetch measurements
                        var measurements = await FetchMeasurementsAsync(sourcePart, nextStartTime, loginRequestHandler, notifier, cancellationToken);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        notifier.SetProgress();

                        // Fetch measurement values
                        var useHistory = _InspectionPlanModel.UseHistory;
                        try
                        {
                            _InspectionPlanModel.UseHistory = Settings.UseVersioning;
                            
                            // Find relevant characteristics within part
                            var characteristics = FilterCharacteristics(sourcePart, notifier);
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            notifier.SetProgress();

                            // Create target inspection plan directory hierarchy if not exists
                            var currentTargetPart = await CreateInspectionPlanAsync(sourcePart, characteristics);

                            notifier.SetProgress();

                            // With no source measurements, the aggregate and write steps are
                            // skipped; AddProgress(2) accounts for their two progress steps.
                            if (measurements.Length > 0)
                            {
                                var dataMeasurements = await FetchMeasuredValuesAsync(sourcePart.Path, characteristics,
                                    measurements, loginRequestHandler, notifier, cancellationToken);

                                if (dataMeasurements.Count > 0)
                                {
                                    // Aggregate measurements
                                    var targetMeasurements = AggregateMeasurements(dataMeasurements, sourcePart, characteristics, currentTargetPart, notifier, cancellationToken);
                                    // Checked before writing, so a cancelled aggregation never
                                    // stores the partial list it returns.
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    notifier.SetProgress();

                                    // Write measurement values for every week
                                    await WriteMeasurementValues(loginRequestHandler, cancellationToken, targetMeasurements);
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    notifier.SetProgress();
                                }
                            }
                            else
                            {
                                notifier.AddProgress(2);
                            }
                        }
                        finally
                        {
                            _InspectionPlanModel.UseHistory = useHistory;
                        }

                        // Week filling runs only when complete calendar weeks are aggregated and
                        // empty weeks should be padded; otherwise the seventh progress step is
                        // reported here.
                        if (Settings.FullCalendarWeeks && Settings.SkipEmptyWeeks)
                        {
                            await FillEmptyCalendarWeeksAsync(targetPath, nextStartTime, loginRequestHandler, notifier,
                                cancellationToken);
                        }
                        else
                        {
                            notifier.SetProgress();
                        }
                    }

                    // Only a run that was not cancelled records its state, so callers can tell a
                    // completed aggregation by LastState.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        LastState = new DataAggregationState
                        {
                            Settings = InMemorySnapshot.Clone(Settings),
                            Name = Settings.Name
                        };
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error aggregating data for path: " + _TargetPart.Path, exception);
                // Rethrows with the original stack trace after logging, so callers see the
                // original failure.
                throw;
            }
        }

        /// <summary>
        /// Writes the aggregated measurements in a single server call. Measurements whose
        /// Characteristics array is null or empty are dropped first; if none remain, no database
        /// connection is opened at all.
        /// </summary>
        private async Task WriteMeasurementValues(ILoginRequestHandler loginRequestHandler, CancellationToken cancellationToken,
            IEnumerable<DataMeasurement> targetMeasurements)
        {
            // Write measurement values to PiWeb for each week
            var measurementValues = targetMeasurements.Where(meas => meas.Characteristics != null && meas.Characteristics.Length != 0).ToArray();
            if (measurementValues.Length == 0)
            {
                return;
            }

            using (var ds = await _QualityDatabaseFactory.CreateQualityDatabaseAsync(_InspectionPlanModel.Connection, loginRequestHandler))
            {
                Log.Debug(@"Writing " + measurementValues.Length + @" aggregated measurements to PiWeb Server");
                await ds.DataServiceRest.CreateMeasurementValues(measurementValues, cancellationToken);
            }
        }

        /// <summary>
        /// Creates a missing part and, recursively, any missing ancestors first, so folders are
        /// added from the top down. The recursion stops at the first ancestor that already exists
        /// in the model.
        /// </summary>
        private async Task CreatePartAsync(PathInformation path)
        {
            if (_InspectionPlanModel[path] == null)
            {
                if (_InspectionPlanModel[path.ParentPath] == null)
                {
                    // create parent path if not exists
                    await CreatePartAsync(path.ParentPath);
                }

                await _InspectionPlanModel.Add(new SimpleInspectionPlanEntity(path, InspectionPlanEntity.Folder));
            }
        }

        /// <summary>
        /// Builds one AggregatedCharacteristic for the given target entity. The divisor comes from
        /// the plan characteristics and not from those that carry values. Without
        /// AggregateByAttribute, each data characteristic forms its own group and the divisor is
        /// the number of plan characteristics; for example, 5 plan characteristics with 3 measured
        /// values give 3 groups and a divisor of 5.
        /// </summary>
        private AggregatedCharacteristic AggregateCharacteristic(DataCharacteristic[] dataCharacteristics,
            IInspectionPlanEntity[] characteristics, IInspectionPlanEntity currentTargetPart)
        {
            int divisor;
            List<IEnumerable<DataCharacteristic>> groupedCharacteristics;

            // With an aggregate attribute, characteristics that share a value form one group.
            // Blank values fall back to the characteristic's own Uuid, so those stay single.
            // Example: A and B with value "X" and C with no value give the keys {X, C.Uuid}, so
            // the divisor is 2.
            if (Settings.AggregateByAttribute != null)
            {
                groupedCharacteristics = new List<IEnumerable<DataCharacteristic>>();

                divisor = characteristics.GroupBy(ch => AggregateGroupKeySelector(ch.Uuid, ch[Settings.AggregateByAttribute.Value])).Count();

                // The lookup by Uuid relies on AggregateMeasurements having kept only data
                // characteristics that the model can resolve.
                foreach (var group in dataCharacteristics.GroupBy(ch => AggregateGroupKeySelector(ch.Uuid, _InspectionPlanModel[ch.Uuid][Settings.AggregateByAttribute.Value])))
                {
                    groupedCharacteristics.Add(group);
                }
            }
            else
            {
                divisor = characteristics.Length;
                groupedCharacteristics =
                    dataCharacteristics.Select(ch =>
                            new List<DataCharacteristic>() {ch}.AsEnumerable())
                        .ToList();
            }

            return new AggregatedCharacteristic(currentTargetPart, groupedCharacteristics, divisor);
        }

        /// <summary>
        /// Turns each source measurement into at most one target measurement. Values are kept only
        /// for the selected characteristics that the model knows. They are aggregated either into
        /// the part's default characteristics or, with GroupByAttribute, into each existing group
        /// characteristic. On cancellation it stops early and returns the measurements built so
        /// far.
        /// </summary>
        private IEnumerable<DataMeasurement> AggregateMeasurements(List<DataMeasurement> dataMeasurements,
            IInspectionPlanEntity sourcePart, IInspectionPlanEntity[] characteristics,
            IInspectionPlanEntity currentTargetPart, INotifier notifier, CancellationToken cancellationToken)
        {
            Log.Info(string.Format(@"Aggregating {0} measurements for part '{1}'...", dataMeasurements.Count, sourcePart.Path.Name));
            notifier.SendMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_Aggregating", dataMeasurements.Count.ToString(), sourcePart.Path.Name));
            var aggregatedMeasurements = new List<DataMeasurement>();

            // A hash set gives constant-time membership checks for every value of every
            // measurement.
            HashSet<Guid> characteristicGuids = new HashSet<Guid>(characteristics.Select(ch => ch.Uuid));

            foreach (var dataMeasurement in dataMeasurements)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var filteredCharacteristics = dataMeasurement.Characteristics.Where(ch =>
                    characteristicGuids.Contains(ch.Uuid) &&
                    _InspectionPlanModel[ch.Uuid] != null).ToArray();

                List<AggregatedCharacteristic> aggregatedCharacteristics = new List<AggregatedCharacteristic>();

                // Without a group attribute, all filtered values of the measurement go into a
                // single aggregate under the mirrored part itself.
                if (Settings.GroupByAttribute == null)
                {
                    // Create list with all characteristics in the same group
                    var aggregatedCharacteristic = AggregateCharacteristic(filteredCharacteristics, characteristics,
                        currentTargetPart);
                    aggregatedCharacteristics.Add(aggregatedCharacteristic);
                }
                else
                {
                    // Group characteristics by attribute like configured in settings
                    foreach (var group in characteristics.GroupBy(ch => CharacteristicGroupKeySelector(ch[Settings.GroupByAttribute.Value])))
                    {
                        // A null key (missing, empty or catalog key 0) maps to the invariant
                        // "undefined" category name, matching the path that
                        // CreateInspectionPlanAsync builds.
                        string pathName = group.Key != null ? Convert.ToString(group.Key) : CategorySelectionService.Category.InvariantUndefined.Value;

                        var targetPath = PathInformation.Combine(currentTargetPart.Path, new PathElement(InspectionPlanEntity.Characteristic, pathName));

                        // Groups without a target characteristic are skipped. This includes groups
                        // whose name was empty, because CreateInspectionPlanAsync never creates
                        // those.
                        if (_InspectionPlanModel[targetPath] != null)
                        {
                            // The static Equals compares the keys, so a null group key matches
                            // values that CharacteristicGroupKeySelector also maps to null.
                            var tmpCharacteristics = filteredCharacteristics.Where(ch => Equals(CharacteristicGroupKeySelector(_InspectionPlanModel[ch.Uuid][Settings.GroupByAttribute.Value]), group.Key))
                                .ToArray();
                            var aggregatedCharacteristic = AggregateCharacteristic(
                                tmpCharacteristics,
                                group.ToArray(), _InspectionPlanModel[targetPath]);
                            aggregatedCharacteristics.Add(aggregatedCharacteristic);
                        }
                    }
                }

                // If no group yields a result, mergedMeasurement stays null and the measurement
                // produces no output.
                DataMeasurement mergedMeasurement = null;
                var tempMeasurements = new List<DataMeasurement>();
                foreach (var characteristic in aggregatedCharacteristics)
                {
                    characteristic.Aggregate(_InspectionPlanModel, _ToleranceLimitsConfiguration, dataMeasurement);
                    tempMeasurements.Add(characteristic.ToDataMeasurement(dataMeasurement, _InspectionPlanModel));
                }

                if (tempMeasurements.Count > 0)
                {
                    // The first result supplies the measurement identity and attributes. Its
                    // Characteristics array is replaced by the concatenation of all group results,
                    // so one target measurement carries every group's counters.
                    mergedMeasurement = tempMeasurements.First();
                    mergedMeasurement.Characteristics = tempMeasurements.SelectMany(tm => tm.Characteristics).ToArray();
                }

                if (mergedMeasurement != null)
                {
                    aggregatedMeasurements.Add(mergedMeasurement);
                }
            }

            return aggregatedMeasurements;
        }

        /// <summary>
        /// Reads the source part's own measurements (Deep is false) that match every condition:
        /// after nextStartTime when it is set, before now, optionally before the start of the
        /// current week, and the configured measurement criteria.
        /// </summary>
        private async Task<SimpleMeasurement[]> FetchMeasurementsAsync(IInspectionPlanEntity sourcePart, DateTime? nextStartTime,
            ILoginRequestHandler loginRequestHandler, INotifier notifier, CancellationToken cancellationToken)
        {
            Log.Info(@"Reading measurements for part '" + sourcePart.Path.Name + @"'...");
            using (notifier.PushMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_ReadingMeasurements", sourcePart.Path.Name)))
            {
                var conditions = new List<GenericSearchCondition>();
                if (nextStartTime != null)
                {
                    conditions.Add(new GenericSearchAttributeCondition
                    {
                        Operation = Operation.GreaterThan,
                        Value = XmlConvert.ToString(nextStartTime.Value, XmlDateTimeSerializationMode.RoundtripKind),
                        Attribute = SimpleMeasurementQdbConstants.TimeAttributeId,
                    });
                }

                // The upper bound of now keeps future-dated measurements out of the aggregation.
                conditions.Add(new GenericSearchAttributeCondition
                {
                    Operation = Operation.LessThan,
                    Value = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.RoundtripKind),
                    Attribute = SimpleMeasurementQdbConstants.TimeAttributeId
                });

                // Cuts at the first day of the current week in the configured culture and time
                // zone, so only completed weeks are aggregated; the running week is picked up by a
                // later run.
                if (Settings.FullCalendarWeeks)
                {
                    var lastCompleteWeek = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfWeek, DateTime.Now,
                        Settings.Culture, Settings.TimeZone);
                    conditions.Add(new GenericSearchAttributeCondition
                    {
                        Operation = Operation.LessThan,
                        Value = XmlConvert.ToString(lastCompleteWeek, XmlDateTimeSerializationMode.RoundtripKind),
                        Attribute = SimpleMeasurementQdbConstants.TimeAttributeId
                    });
                }

                // Criteria without a definition are ignored. The value format depends on whether
                // the server edition is Enterprise.
                foreach (var condition in Settings.MeasurementCriterias.Where(c => c.Definition != null))
                {
                    try
                    {
                        conditions.Add(new GenericSearchAttributeCondition()
                        {
                            Attribute = condition.Definition.Key,
                            Operation = condition.Operation,
                            Value = condition.GetValue2QdbQuery(_InspectionPlanModel.ServiceInformation.Edition != Backend.Internal.Common.DataService.Rest.Edition.Enterprise),
                        });
                    }
                    catch (Exception exception)
                    {
                        // A criterion that cannot be turned into a query condition is logged with
                        // its attribute key and rethrown, which aborts the whole run through
                        // StartAsync.
                        Log.Error($"The measurement criterion for attribute {condition.Definition.Key} cannot be used in the query.", exception);
                        throw;
                    }
                }

                using (var ds = await _QualityDatabaseFactory.CreateQualityDatabaseAsync(_InspectionPlanModel.Connection, loginRequestHandler))
                {
                    var measurements = (await ds.DataServiceRest.GetMeasurements(sourcePart.Path, new MeasurementFilterAttributes
                    {
                        SearchCondition = new GenericSearchAnd(conditions.ToArray()),
                        Deep = false
                    }, cancellationToken)).ToArray();

                    Log.Info($@"{measurements.Length} measurements for part '{sourcePart.Path.Name}' found");
                    notifier.SendMessage(ResourceHelper.Format<DataAggregation>("Status_MeasurementsCount", measurements.Length.ToString(), sourcePart.Path.Name));

                    return measurements;
                }
            }
        }

        /// <summary>
        /// Makes sure the mirrored part and its counter characteristics exist, and returns the
        /// mirrored part. Missing entities are collected first and added in one AddRange call.
        /// Characteristics that already exist are left untouched, so repeated runs add nothing new.
        /// </summary>
        private async Task<IInspectionPlanEntity> CreateInspectionPlanAsync(IInspectionPlanEntity sourcePart, IInspectionPlanEntity[] characteristics)
        {
            Log.Info("Creating target inspection plan entities for '" + sourcePart.Path.Name + "'...");
            var currentTargetPartPath = PathInformation.Combine(_TargetPart.Path, sourcePart.Path);
            var currentTargetPart = _InspectionPlanModel[currentTargetPartPath];
            // The part is read again after creation, because CreatePartAsync adds it to the model
            // without returning it.
            if (currentTargetPart == null)
            {
                await CreatePartAsync(currentTargetPartPath);
                currentTargetPart = _InspectionPlanModel[currentTargetPartPath];
            }

            var addEntities = new List<InspectionPlanBase>();
            // Without a group attribute, the ten default characteristics go directly beneath the
            // part.
            if (Settings.GroupByAttribute == null)
            {
                foreach (var characteristicPathName in CharacteristicPathNameList)
                {
                    var characteristicPath = PathInformation.Combine(currentTargetPartPath,
                        new PathElement(InspectionPlanEntity.Characteristic, characteristicPathName));

                    // check if characteristic exists already and add if not
                    if (_InspectionPlanModel[characteristicPath] == null)
                    {
                        addEntities.Add(new InspectionPlanCharacteristic
                        {
                            Path = characteristicPath,
                            Uuid = Guid.NewGuid()
                        });
                    }
                }
            }
            else
            {
                // With a group attribute, one characteristic is created per distinct key, using
                // the undefined category name for null keys. Each group characteristic gets the
                // ten defaults beneath it.
                foreach (var group in characteristics.GroupBy(en => CharacteristicGroupKeySelector(en[Settings.GroupByAttribute.Value])))
                {
                    var pathName = group.Key != null ? Convert.ToString(group.Key) : CategorySelectionService.Category.InvariantUndefined.Value;
                    // An empty name cannot form a path element, so such a group gets no target and
                    // is later skipped during aggregation.
                    if (string.IsNullOrEmpty(pathName))
                    {
                        continue;
                    }

                    var newTargetPartPath = PathInformation.Combine(currentTargetPartPath,
                        new PathElement(InspectionPlanEntity.Characteristic, pathName));

                    if (_InspectionPlanModel[newTargetPartPath] == null)
                    {
                        addEntities.Add(new InspectionPlanCharacteristic()
                        {
                            Path = newTargetPartPath,
                            Uuid = Guid.NewGuid()
                        });
                    }

                    // add all default characteristic if not exists
                    foreach (var characteristicPathName in CharacteristicPathNameList)
                    {
                        var characteristicPath = PathInformation.Combine(newTargetPartPath,
                            new PathElement(InspectionPlanEntity.Characteristic, characteristicPathName));

                        if (_InspectionPlanModel[characteristicPath] == null)
                        {
                            addEntities.Add(new InspectionPlanCharacteristic()
                            {
                                Path = characteristicPath,
                                Uuid = Guid.NewGuid()
                            });
                        }
                    }
                }
            }

            if (addEntities.Count > 0)
            {
                var isCharacteristicType =
                    _InspectionPlanModel
                        .Configuration
                        .IsCharacteristicKey(CharacteristicTypeAttributeKey);

                if (!isCharacteristicType)
                {
                    Log.Warn($"Can't set characteristic type to 'counter characteristic', because characteristic key '{CharacteristicTypeAttributeKey}' is missing in configuration.");
                }

                var isCharacteristicIdInConfiguration =
                    _InspectionPlanModel
                        .Configuration
                        .IsCharacteristicKey(CharacteristicIdAttributeKey);

                if (!isCharacteristicIdInConfiguration)
                {
                    Log.Warn($"Can't set characteristic ID, because characteristic key '{CharacteristicIdAttributeKey}' is missing in configuration.");
                }

                // The filter is by path name only, so group nodes receive no ID or type attributes
                // unless their name equals one of the default names.
                List<string> characteristicPathNameList = CharacteristicPathNameList.ToList();
                foreach (var entityToAdd in
                    addEntities.OfType<InspectionPlanCharacteristic>()
                        .Where(c => characteristicPathNameList.Contains(c.Path.Name)))
                {
                    if (isCharacteristicIdInConfiguration)
                    {
                        // Example: "OutOfScrap" sits at index 3, so its ID becomes "4"; the
                        // invariant culture keeps the digits independent of the UI culture.
                        entityToAdd[CharacteristicIdAttributeKey] = (Array.IndexOf(characteristicPathNameList.ToArray(), entityToAdd.Path.Name) + 1).ToString(CultureInfo.InvariantCulture);
                    }
                    if (isCharacteristicType)
                    {
                        entityToAdd[CharacteristicTypeAttributeKey] = CounterCharacteristicTypeValue;
                    }
                }

                // Entities are converted with the model's configuration and catalogs before they
                // are added in one batch.
                await _InspectionPlanModel.AddRange(addEntities.Select(en =>
                    en.ToSimpleInspectionPlanEntity(_InspectionPlanModel.Configuration,
                        _InspectionPlanModel.Catalogs)));
            }

            return currentTargetPart;
        }

        /// <summary>
        /// Returns the characteristics beneath the source part at any depth, narrowed by the
        /// characteristic criteria when there are any. History is fetched for all candidates before
        /// filtering.
        /// </summary>
        private IInspectionPlanEntity[] FilterCharacteristics(IInspectionPlanEntity sourcePart, INotifier notifier)
        {
            Log.Info(@"Reading attributes for characteristic '" + sourcePart.Path.Name + @"'...");
            using (notifier.PushMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_ReadingCharacteristicAttributes", sourcePart.Path.Name)))
            {
                // Materialized once because the array is used both for fetching history and for
                // filtering.
                var childrenAndCharacteristics = GetCharacteristicsOf(sourcePart, true).ToArray();

                // read history
                _InspectionPlanModel.FetchHistory(childrenAndCharacteristics.Select(ch => ch.Path));

                // All criteria are combined into one AND chain, so a characteristic must pass
                // every filter entry.
                if (Settings.CharacteristicCriterias.Length > 0)
                {
                    var filter = new AndFilterChain<IInspectionPlanEntity>();

                    foreach (var filterDescription in Settings.CharacteristicCriterias)
                    {
                        filter.Entries.AddRange(FilterChainHelper.BuildAttributeConditionFilterChain(filterDescription));
                    }

                    // ToArray forces the lazy Where to run between BeginFilterOperation and
                    // EndFilterOperation; a deferred query would only be evaluated after the
                    // operation had ended.
                    filter.BeginFilterOperation();
                    var filteredCharacteristic =
                        childrenAndCharacteristics.Where(filter.IsValid).ToArray();
                    filter.EndFilterOperation();

                    return filteredCharacteristic;
                }

                return childrenAndCharacteristics;
            }
        }

        /// <summary>
        /// Loads measured values for the given measurements and returns one DataMeasurement per
        /// source measurement, including those without values, followed by calculated values.
        /// Characteristics that calculated characteristics depend on are fetched as well. If no
        /// characteristic is selected, nothing is fetched and the result is empty.
        /// </summary>
        private async Task<List<DataMeasurement>> FetchMeasuredValuesAsync(PathInformation sourcePartPath,
            IInspectionPlanEntity[] characteristics, SimpleMeasurement[] measurements,
            ILoginRequestHandler loginRequestHandler, INotifier notifier, CancellationToken cancellationToken)
        {
            var result = new List<DataMeasurement>();

            Log.Info(@"Reading measured values for part '" + sourcePartPath.Name + @"'...");
            using (notifier.PushMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_ReadingMeasurementValues", sourcePartPath.Name)))
            {
                var lookupService = LookupServiceAdapter.CreateLookupService(_InspectionPlanModel);

                var characteristicsToFetch = new HashSet<Guid>();
                characteristicsToFetch.UnionWith(characteristics.Select(ch => ch.Uuid));
                // Fetch measured values for dependent characteristics for calculated characteristics
                characteristicsToFetch.UnionWith(characteristics.Where(ch => ch.IsCalculatedCharacteristic())
                    .ToArray().SelectMany(ch => lookupService.GetDependentCharacteristics(ch)).Select(ch => ch.Uuid));

                if (characteristicsToFetch.Count > 0)
                {
                    // Above the configured maximum, the characteristic list is omitted and values
                    // of all characteristics are requested. Example: with a maximum of 100 and 150
                    // UUIDs, a full fetch is used.
                    var fullFetch = characteristicsToFetch.Count > QdbConfiguration.Configuration.MaximumTargetPathForDataSearch;
                    var filter = new MeasurementValueFilterAttributes()
                    {
                        RequestedMeasurementAttributes = new AttributeSelector(AllAttributeSelection.All),
                        RequestedValueAttributes = new AttributeSelector(AllAttributeSelection.None),
                        MeasurementUuids = measurements.Select(m => m.Uuid).ToArray(),
                        CharacteristicsUuidList = fullFetch ? null : characteristicsToFetch.ToArray(),
                    };

                    var measValues = new Dictionary<Guid, DataMeasurement>();
                    var time = Stopwatch.StartNew();
                    using (var ds = await _QualityDatabaseFactory.CreateQualityDatabaseAsync(_InspectionPlanModel.Connection, loginRequestHandler))
                    {
                        foreach (var measVal in await ds.DataServiceRest.GetMeasurementValues(null, filter, cancellationToken))
                        {
                            // Dictionary.Add throws if the server returns the same measurement
                            // UUID twice.
                            measValues.Add(measVal.Uuid, measVal);
                        }
                    }


                    if (fullFetch)
                    {
                        Log.InfoFormat("Read measurement values for {0} measurements with full fetch in {1} ms.", measurements.Length, time.ElapsedMilliseconds);
                    }
                    else
                    {
                        Log.InfoFormat("Read measurement values for {0} measurements and {1} paths in {2} ms.", measurements.Length, characteristicsToFetch.Count, time.ElapsedMilliseconds);
                    }

                    foreach (var measurement in measurements)
                    {
                        // A measurement without values still gets an empty entry, so the result
                        // count matches the measurement count and time, UUID and attributes always
                        // come from the SimpleMeasurement.
                        if (!measValues.TryGetValue(measurement.Uuid, out var measurementValues))
                        {
                            measurementValues = new DataMeasurement();
                        }

                        measurementValues.Time = measurement.Time;
                        measurementValues.Uuid = measurement.Uuid;
                        measurementValues.Attributes = measurement.Attributes;

                        result.Add(measurementValues);
                    }

                    // Calculated values are added after the real values are in place, because they
                    // are derived from them.
                    MeasurementValuesViewModel.AddCalculatedValues(result, _InspectionPlanModel, true);
                }
            }

            Log.Info(string.Format(@"Read {0} measured values for {1} characteristics", result.Count, characteristics.Length));
            notifier.SendMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_MeasurementValuesCount", characteristics.Length.ToString()));
            return result;
        }

        /// <summary>
        /// Deletes all measurements stored directly on the path (Deep is false) whose time is
        /// strictly after startTime, in a single call by UUID. If none match, nothing is deleted.
        /// </summary>
        public async Task DeleteExistingMeasurementsAsync(PathInformation path, DateTime startTime,
            ILoginRequestHandler loginRequestHandler, INotifier notifier, CancellationToken cancellationToken)
        {
            Log.Info(@"Reading of aggregated measurements for part '" + path.Name + @"'...");
            using (notifier.PushMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_ReadExistingMeasurements", path.Name)))
            {
                using (var ds =
                    await _QualityDatabaseFactory.CreateQualityDatabaseAsync(_InspectionPlanModel.Connection, loginRequestHandler))
                {
                    var existingMeasurements = (await ds.DataServiceRest.GetMeasurements(path,
                        new MeasurementFilterAttributes
                        {
                            Deep = false,
                            SearchCondition = new GenericSearchAttributeCondition
                            {
                                Operation = Operation.GreaterThan,
                                Value = XmlConvert.ToString(startTime, XmlDateTimeSerializationMode.RoundtripKind),
                                Attribute = SimpleMeasurementQdbConstants.TimeAttributeId,
                            }
                        }, cancellationToken)).ToArray();

                    if (existingMeasurements.Length > 0)
                    {
                        Log.Info(string.Format(@"Deleting {0} measurements for part '{1}'...",
                            existingMeasurements.Length, path.Name));
                        notifier.SendMessage(ResourceHelper.Format(typeof(DataAggregation), "Status_DeleteMeasurements",
                            existingMeasurements.Length.ToString(), path.Name));
                        await ds.DataServiceRest.DeleteMeasurementsByUuid(
                            existingMeasurements.Select(m => m.Uuid).ToArray(), cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Maps blank attribute values (catalog key 0 or an empty string) to null, so they fall
        /// into the undefined group together with missing values. Because &amp;&amp; binds tighter
        /// than ||, the check is (catalog and key 0) or (string and empty).
        /// </summary>
        private static object CharacteristicGroupKeySelector(object attributeValue)
        {
            if (attributeValue is CatalogEntry catalogEntry && catalogEntry.Key == 0 || attributeValue is string textValue && string.IsNullOrEmpty(textValue))
            {
                return null;
            }

            return attributeValue;
        }

        /// <summary>
        /// Blank or missing values return the characteristic's own Uuid, so such characteristics
        /// never merge with others when aggregating. Any other value is returned unchanged as the
        /// group key.
        /// </summary>
        private static object AggregateGroupKeySelector(Guid ch, object attributeValue)
        {
            return attributeValue == null || (attributeValue is CatalogEntry catEntry && catEntry.Key == 0)
                   || (attributeValue is string text && string.IsNullOrEmpty(text)) ? ch : attributeValue;
        }

        /// <summary>
        /// Lazily yields characteristic children in pre-order. With deep set, it recurses only
        /// through characteristic children, not through sub-parts. It yields nothing when the
        /// entity is null.
        /// </summary>
        private IEnumerable<IInspectionPlanEntity> GetCharacteristicsOf(IInspectionPlanEntity entity, bool deep)
        {
            if (entity != null && _InspectionPlanModel != null)
            {
                foreach (var child in _InspectionPlanModel.GetChildren(entity.Path)
                    .Where(e => e.Type == InspectionPlanEntity.Characteristic))
                {
                    yield return child;
                    if (deep)
                    {
                        foreach (var characteristic in GetCharacteristicsOf(child, true))
                        {
                            yield return characteristic;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills calendar weeks without measurements with copies of the measurements of the previous week.
        /// </summary>
        /// <param name="targetPartPath">Path of aggregation target in inspection plan.</param>
        /// <param name="originalStartTime">Start time of aggregation.</param>
        /// <param name="loginRequestHandler">Used to log in into the server.</param>
        /// <param name="notifier">Progress bar indicator.</param>
        /// <param name="cancellationToken">Cancellation which cancels the aggregation.</param>
        private async Task FillEmptyCalendarWeeksAsync(PathInformation targetPartPath, DateTime? originalStartTime,
            ILoginRequestHandler loginRequestHandler, INotifier notifier, CancellationToken cancellationToken)
        {
            // One database instance serves every query and the final write of this method.
            using (var ds = await _QualityDatabaseFactory.CreateQualityDatabaseAsync(_InspectionPlanModel.Connection, loginRequestHandler))
            {
                Log.Info($"Filling empty calendar weeks for part '{targetPartPath.Name}'...");
                notifier.SendMessage(ResourceHelper.Format<DataAggregation>("Status_FillEmptyCalendarWeeks", targetPartPath.Name));

                // Weeks are filled up to, but not including, the current week, matching the cut in
                // FetchMeasurementsAsync.
                var lastPossibleEndDate = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfWeek, DateTime.Now,
                    Settings.Culture, Settings.TimeZone);

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                DateTime? startDate = null;
                if (originalStartTime != null)
                {
                    startDate = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfWeek, originalStartTime.Value,
                        Settings.Culture, Settings.TimeZone);
                }

                // The earliest measurement anywhere beneath the target (ascending time, limit one)
                // moves the start forward. Weeks before the first aggregated data are therefore
                // never filled.
                var firstMeasurement = (await ds.DataServiceRest.GetMeasurements(targetPartPath,
                    new MeasurementFilterAttributes
                    {
                        Deep = true,
                        LimitResult = 1,
                        OrderBy = new[]{new Order(SimpleMeasurementQdbConstants.TimeAttributeId, OrderDirection.Asc, Entity.Value)}
                    }, cancellationToken)).FirstOrDefault();

                if (firstMeasurement?.Time != null && (startDate == null || startDate < firstMeasurement.Time))
                {
                    startDate = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfWeek, firstMeasurement.Time.Value,
                        Settings.Culture, Settings.TimeZone);
                }

                // Reached when there is neither a start time nor any target measurement, so there
                // is nothing to fill.
                if (startDate == null)
                {
                    return;
                }

                // All target values in the range are loaded once and then split per week in
                // memory, instead of one query per week.
                var allMeasurements = await GetMeasurementValuesAsync(targetPartPath, startDate, lastPossibleEndDate, ds,
                    cancellationToken);

                var targetMeasurements = new List<DataMeasurement>();
                DataMeasurement[] generatedMeasurements = null;
                var systemVariables = new DataAggregationContext(_InspectionPlanModel).SystemVariables;
                // Walks week by week from startDate. An empty week receives clones of the previous
                // week's data, whether that data was real or generated. Example: week 1 has 3
                // measurements and weeks 2 and 3 are empty; week 2 gets 3 clones of week 1, and
                // week 3 gets 3 clones of week 2's clones.
                while (startDate < lastPossibleEndDate)
                {
                    var endDate = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfNextWeek, startDate.Value,
                        Settings.Culture, Settings.TimeZone);

                    var measurements = allMeasurements.Where(m => m.Time >= startDate && m.Time < endDate).ToArray();

                    if (measurements.IsEmpty())
                    {
                        // No measurements for this week, find some measurements before

                        generatedMeasurements = generatedMeasurements ?? await FindMeasurementsBeforeAsync(targetPartPath, startDate.Value, ds, cancellationToken);
                        measurements = generatedMeasurements;
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (!measurements.IsEmpty())
                        {
                            // Each clone gets a new UUID and has its predefined attributes
                            // evaluated against the week start, time zone and culture of the week
                            // being filled.
                            measurements = measurements.Select(CloneDataMeasurement)
                                .Select(m => EvaluateAttributeActionsForGeneratedMeasurement(m, systemVariables, new MeasurementUserData(m, _InspectionPlanModel, startDate.Value, Settings.TimeZone, Settings.Culture))).ToArray();
                            targetMeasurements.AddRange(measurements);
                        }
                    }

                    // Carries this week's data, real or generated, forward as the source for the
                    // next empty week.
                    generatedMeasurements = measurements;
                    startDate = endDate;
                }

                // Write measurement values to PiWeb for each week
                if (!targetMeasurements.IsEmpty())
                {
                    Log.Debug(@"Writing " + targetMeasurements.Count + @" aggregated measurements to PiWeb Server for calendar weeks without measurements generated from previous weeks");
                    await ds.DataServiceRest.CreateMeasurementValues(targetMeasurements.ToArray(),
                        cancellationToken);
                }
                notifier.SetProgress();
            }
        }

        /// <summary>
        /// Reads values beneath the target path with exclusive time bounds, newest first, and deep.
        /// Without startDate, everything before endDate is returned.
        /// </summary>
        private static Task<DataMeasurement[]> GetMeasurementValuesAsync(PathInformation targetPartPath, DateTime? startDate,
            DateTime endDate, QdbInterfaces.IQualityDatabase service, CancellationToken cancellationToken)
        {
            var conditions = new List<GenericSearchCondition>();
            if (startDate != null)
            {
                conditions.Add(new GenericSearchAttributeCondition
                {
                    Operation = Operation.GreaterThan,
                    Value = XmlConvert.ToString(startDate.Value, XmlDateTimeSerializationMode.RoundtripKind),
                    Attribute = SimpleMeasurementQdbConstants.TimeAttributeId,
                });
            }

            conditions.Add(new GenericSearchAttributeCondition
            {
                Operation = Operation.LessThan,
                Value = XmlConvert.ToString(endDate, XmlDateTimeSerializationMode.RoundtripKind),
                Attribute = SimpleMeasurementQdbConstants.TimeAttributeId
            });

            return service.DataServiceRest.GetMeasurementValues(targetPartPath,
                new MeasurementValueFilterAttributes
                {
                    SearchCondition = new GenericSearchAnd(conditions.ToArray()),
                    OrderBy = new[] { new Order(SimpleMeasurementQdbConstants.TimeAttributeId, OrderDirection.Desc, Entity.Value) },
                    Deep = true
                }, cancellationToken);
        }

        /// <summary>
        /// Searches a measurement whose time is next to a calendar week. Searching starts at startTime and goes back week by week till it finds some values.
        /// </summary>
        private async Task<DataMeasurement[]> FindMeasurementsBeforeAsync(PathInformation targetPartPath,
            DateTime startTime, QdbInterfaces.IQualityDatabase service, CancellationToken cancellationToken)
        {
            /* To increase performance only 1 week is searched each time and going until the startTime. 
             * (Reading all from the beginning would actually be more easy, but would fail or be really slow for data which don't have id.)
             */
            var currentStartTime = startTime;
            while (true)
            {
                var currentEndTime = currentStartTime + TimeSpan.FromDays(7);

                var conditions = new[]
                {
                    new GenericSearchAttributeCondition
                    {
                        Operation = Operation.GreaterThan,
                        Value = XmlConvert.ToString(currentStartTime, XmlDateTimeSerializationMode.RoundtripKind),
                        Attribute = SimpleMeasurementQdbConstants.TimeAttributeId,
                    },
                    new GenericSearchAttributeCondition
                    {
                        Operation = Operation.LessThan,
                        Value = XmlConvert.ToString(currentEndTime, XmlDateTimeSerializationMode.RoundtripKind),
                        Attribute = SimpleMeasurementQdbConstants.TimeAttributeId
                    }
                };

                var measurementValues = await service.DataServiceRest.GetMeasurementValues(targetPartPath,
                    new MeasurementValueFilterAttributes
                    {
                        SearchCondition = new GenericSearchAnd(conditions),
                        OrderBy = new[] { new Order(SimpleMeasurementQdbConstants.TimeAttributeId, OrderDirection.Desc, Entity.Value) },
                        Deep = true
                    }, cancellationToken);

                // The first non-empty window wins and is returned newest first.
                if (!measurementValues.IsEmpty())
                {
                    return measurementValues;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // too much time passed, no data available
                if (startTime - currentStartTime > TimeSpan.FromDays(365))
                {
                    break;
                }

                // AddWeeks comes from the configured culture's calendar. The original Kind is
                // reapplied so that the round-trip serialization in the next query treats the time
                // the same way.
                currentStartTime = DateTime.SpecifyKind(Settings.Culture.Calendar.AddWeeks(currentStartTime, -1), currentStartTime.Kind);
            }

            Log.Warn($"No measurements found before {startTime}, cannot fill empty calendar weeks");

            // An empty result tells the caller that no week can be filled from this point.
            return new DataMeasurement[0];
        }

        /// <summary>
        /// Copies the listed members and assigns a new UUID so that the copy is stored as a
        /// separate measurement. The attribute array is shallow-copied, while the Characteristics
        /// array is shared with the source measurement.
        /// </summary>
        private static DataMeasurement CloneDataMeasurement(DataMeasurement measurement)
        {
            if (measurement == null)
            {
                throw new ArgumentNullException(nameof(measurement));
            }

            return new DataMeasurement
            {
                Attributes = (Attribute[]) measurement.Attributes.Clone(),
                Characteristics = measurement.Characteristics,
                PartUuid = measurement.PartUuid,
                Status = measurement.Status,
                Uuid = Guid.NewGuid()
            };
        }

        /// <summary>
        /// Applies every predefined attribute to the measurement in place and returns the same
        /// instance. Expressions are evaluated per measurement; other values are stored as their
        /// string form.
        /// </summary>
        private DataMeasurement EvaluateAttributeActionsForGeneratedMeasurement(DataMeasurement measurement, ISystemVarCollection systemVariables, MeasurementUserData measurementData)
        {
            foreach (var attributeAction in Settings.PredefinedAttributes)
            {
                string value = attributeAction.Value.ToString();
                if (attributeAction.IsExpression)
                {
                    object result = EvaluateExpression(value, systemVariables, measurementData);
                    measurement.SetAttribute(new Attribute(attributeAction.Key, result));
                }
                else
                {
                    measurement.SetAttribute(attributeAction.Key, value);
                }
            }

            return measurement;
        }

        /// <summary>
        /// Evaluates with invariant culture formatting, so the results do not depend on the current
        /// culture.
        /// </summary>
        private static object EvaluateExpression(string expression, ISystemVarCollection systemVariables,
            MeasurementUserData measurementData)
        {
            return SystemExpressionEngine.ThreadInstance.ParseAndEval(systemVariables,
                measurementData, expression, new FormatInformations(CultureInfo.InvariantCulture));
        }
    }
}
