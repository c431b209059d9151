/*
 * Reads and writes the aggregation settings and state files kept as raw data on the target part,
 * and looks up the newest measurement time under given source paths. Each public load and upload
 * method resolves TargetPath in the writable inspection plan model and hands that part to one of
 * two generic helpers. The helpers find a raw data file by extension, convert it through
 * DataAggregationRawDataFile, and log failures. Loading turns most errors into null, while
 * uploading rethrows them. CheckForMeasurementsAsync opens a quality database connection per part
 * and asks only for the time of the latest measurement.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using Zenlelio.WELVIREL.QdbInterfaces;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	public class DataAggregationManager
	{
		private static readonly ILog Log = LogManager.GetLogger("DataAggregationManager");

		/// <summary>
		/// Attribute key used both to sort measurements by time and as the only attribute requested
		/// in CheckForMeasurementsAsync.
		/// </summary>
		private const ushort MeasurementTimeKey = 4;

		public DataAggregationManager(WritableInspectionPlanModel writableInspectionPlanModel, ToleranceLimitsConfiguration toleranceLimitsConfiguration, PathInformation targetPath)
		{
			WritableInspectionPlanModel = writableInspectionPlanModel ?? throw new ArgumentNullException(nameof(writableInspectionPlanModel));
			ToleranceLimitsConfiguration = toleranceLimitsConfiguration ?? throw new ArgumentNullException(nameof(toleranceLimitsConfiguration));
			TargetPath = targetPath ?? throw new ArgumentNullException(nameof(targetPath));
		}

		public WritableInspectionPlanModel WritableInspectionPlanModel { get; }

		public ToleranceLimitsConfiguration ToleranceLimitsConfiguration { get; }

		public PathInformation TargetPath { get; }

		public Task<DataAggregationSettings> LoadSettingsAsync()
		{
			// The indexer result is not checked here; if it is null, the returned task faults with
			// ArgumentNullException from the helper.
			var targetPart = WritableInspectionPlanModel[TargetPath];
			return LoadDataAggregationRawDataAsync<DataAggregationSettings>( WritableInspectionPlanModel, targetPart, DataAggregationSettings.Extension );
		}

		public Task<DataAggregationState> LoadLastStateAsync()
		{
			var targetPart = WritableInspectionPlanModel[ TargetPath ];
			return LoadDataAggregationRawDataAsync<DataAggregationState>(WritableInspectionPlanModel, targetPart, DataAggregationState.Extension);
		}

		public Task UploadSettingsAsync(DataAggregationSettings settings)
		{
			var targetPart = WritableInspectionPlanModel[ TargetPath ];
			return UploadDataAggregationRawDataAsync(WritableInspectionPlanModel, targetPart, settings);
		}

		public Task UploadStateAsync(DataAggregationState state)
		{
			var targetPart = WritableInspectionPlanModel[ TargetPath ];
			return UploadDataAggregationRawDataAsync(WritableInspectionPlanModel, targetPart, state);
		}

		/// <summary>
		/// Yields the first raw data file on the part whose extension matches, parsed as T. It
		/// yields null when there is no raw data model, no match or no data, and on any error other
		/// than a too-new file.
		/// </summary>
		private static async Task<T> LoadDataAggregationRawDataAsync<T>(AbstractInspectionPlanModel inspectionPlanModel, IInspectionPlanEntity targetPart, string extension)
			where T : DataAggregationRawDataFile
		{
			if (inspectionPlanModel == null)
				throw new ArgumentNullException(nameof(inspectionPlanModel));
			if (targetPart == null)
				throw new ArgumentNullException(nameof(targetPart));
			if (extension == null)
				throw new ArgumentNullException(nameof(extension));

			try
			{
				if (inspectionPlanModel.RawDataModel == null)
					throw new NotSupportedException("No RawDataModel available");

				var rawDataInformation = await inspectionPlanModel.RawDataModel.GetRawDataInfoAsync(RawDataHelper.GetRawDataTargetEntity(targetPart)).ConfigureAwait(false);
				// The extension comparison ignores case, so a file whose extension differs only in
				// letter case still matches; if several files match, the first one listed is used.
				var normalizedInfo = rawDataInformation.FirstOrDefault(i => string.Equals(System.IO.Path.GetExtension(i.FileName), extension, StringComparison.OrdinalIgnoreCase));
				if (normalizedInfo != null)
				{
					var rawData = await inspectionPlanModel.RawDataModel.GetRawDataAsync(normalizedInfo).ConfigureAwait(false);
					if (rawData != null)
						return DataAggregationRawDataFile.Load<T>(new MemoryStream(rawData.Data), normalizedInfo.FileName);
				}
			}
			catch (DataAggregationSettingsTooNewException)
			{
				// A file written by a newer version has to reach the caller instead of being
				// turned into null like the other failures.
				throw;
			}
			catch (Exception ex)
			{
				Log.Error($"Error reading raw data for path: {targetPart}", ex);
			}

			return null;
		}

		private static async Task UploadDataAggregationRawDataAsync<T>(AbstractInspectionPlanModel inspectionPlanModel, IInspectionPlanEntity targetPart, T file)
			where T : DataAggregationRawDataFile
		{
			if (inspectionPlanModel == null)
				throw new ArgumentNullException(nameof(inspectionPlanModel));
			if (targetPart == null)
				throw new ArgumentNullException(nameof(targetPart));
			if (file == null)
				throw new ArgumentNullException(nameof(file));

			// With a null or empty Name the file name is just the extension.
			var fileName = file.Name + file.FileExtension;
			try
			{
				if (inspectionPlanModel.RawDataModel == null)
					throw new NotSupportedException("No RawDataModel available");

				// Reuses the raw data info the model returns for this file name, or creates a new
				// info for the part under that name.
				var info = (await inspectionPlanModel.RawDataModel.GetRawDataInfoAsync(RawDataTargetEntity.CreateForPart(targetPart.Uuid), fileName).ConfigureAwait(false))
					?? new RawDataInformation(RawDataTargetEntity.CreateForPart(targetPart.Uuid), -1) { FileName = fileName };

				// The whole file is serialized into memory first and then written as a single raw
				// data entry.
				var memoryStream = new MemoryStream();
				file.Save(memoryStream);
				await inspectionPlanModel.RawDataModel.WriteRawDataAsync(new[] { RawDataHelper.CreateRawDataEntry(memoryStream.ToArray(), info) }).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.Error($"Error uploading {fileName} for path: {targetPart.Path}", ex);
				// Unlike loading, upload failures are rethrown after logging, so the returned task
				// faults.
				throw;
			}
		}

		/// <summary>
		/// Maps each existing part under TargetPath to the time of its newest measurement; parts
		/// without measurements are left out.
		/// </summary>
		public async Task<Dictionary<PathInformation, DateTime>> CheckForMeasurementsAsync(IEnumerable<PathInformation> sourcePaths, Api.Common.Client.ILoginRequestHandler loginRequestHandler)
		{
			if (loginRequestHandler == null)
				throw new ArgumentNullException(nameof(loginRequestHandler));

			// Each source path is combined with TargetPath, and paths with no entity in the model
			// are dropped.
			var targetParts = sourcePaths
				.Select(p => PathInformation.Combine(TargetPath, p))
				.Select(p => WritableInspectionPlanModel[p])
				.FilterNull()
				.ToArray();

			var resultDict = new Dictionary<PathInformation, DateTime>( targetParts.Length );
			foreach ( var targetPart in targetParts )
			{
				Log.Info($"Reading measurements for path '{targetPart.Path}'...");

				try
				{
					// A new quality database connection is created and disposed for every part.
					using (var qualityDatabase = await WritableInspectionPlanModel.QualityDatabaseFactory.CreateQualityDatabaseAsync(WritableInspectionPlanModel.Connection, loginRequestHandler))
					{
						var dataServiceRestClient = qualityDatabase.DataServiceRest;
						// Sorting by measurement time descending with a limit of one returns only
						// the newest measurement at the part (and, with Deep set, below it), and
						// it carries only the time attribute.
						var latestMeasurementFilter = new MeasurementFilterAttributes
						{
							OrderBy = new[] { new Order(MeasurementTimeKey, OrderDirection.Desc, Entity.Measurement) },
							RequestedMeasurementAttributes = new AttributeSelector(MeasurementTimeKey),
							Deep = true,
							LimitResult = 1
						};

						var measurement = (await dataServiceRestClient.GetMeasurements(targetPart.Path, latestMeasurementFilter)).FirstOrDefault();
						if ( measurement != null )
						{
							// The key is the combined target path, not the source path passed in.
							// A repeated source path makes Add throw, and the catch below handles
							// that like any other failure.
							resultDict.Add( targetPart.Path, measurement.TimeOrMinDate );
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error($"Error reading measurements for path: {targetPart.Path}", ex);
					// Any failure discards the results already collected and stops the loop, so
					// the caller gets an empty dictionary instead of a partial one.
					resultDict.Clear();
					break;
				}
			}

			return resultDict;
		}
	}
}
