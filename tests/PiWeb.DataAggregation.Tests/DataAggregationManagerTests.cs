/*
 * Checks the aggregation manager against a test server: settings and states go up and come back
 * through raw data on the target part, a state file of a newer version is refused while an
 * unreadable settings file gives null, and the newest aggregated time is looked up per source
 * part. Two tests use only the manager, and one writes raw data files directly beside the
 * manager's own. One runs a full aggregation first so that there are target measurements to find.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.Tests
{
	public class DataAggregationManagerTests
	{
		/// <summary>
		/// xUnit creates a new instance of the class for each test, so every test starts on its own
		/// empty server.
		/// </summary>
		private readonly TestServer _Server = new TestServer();

		[Fact]
		public async Task SettingsUploadedComeBackAndReplaceTheOldOnes()
		{
			var manager = _Server.Manager();
			// Before anything is uploaded, the manager has no settings to load and is expected to
			// give null rather than throw.
			Assert.Null( await manager.LoadSettingsAsync() );

			await manager.UploadSettingsAsync( TestServer.Settings() );
			var settings = RawDataFileTests.FullSettings();
			await manager.UploadSettingsAsync( settings );

			Assert.Equal( settings, await manager.LoadSettingsAsync() );
			// Exactly one raw data entry is expected on the target part after two uploads, so the
			// second upload replaces the first file instead of adding another.
			Assert.Single( await _Server.Model.RawDataModel.GetRawDataInfoAsync( RawDataTargetEntity.CreateForPart( _Server.Model[ TestServer.TargetPath ].Uuid ) ) );
		}

		[Fact]
		public async Task StateUploadedComesBackWithItsSettings()
		{
			var manager = _Server.Manager();
			var state = new DataAggregationState { Name = "Weekly", Settings = RawDataFileTests.FullSettings() };

			await manager.UploadStateAsync( state );

			// Only the settings are compared, so the test covers the settings nested in the state,
			// not just the state's own fields.
			Assert.Equal( state.Settings, ( await manager.LoadLastStateAsync() ).Settings );
		}

		/// <summary>
		/// Writes a raw data file with the given name and UTF-8 text on the target part without
		/// going through the manager, so a test can plant files the manager would not write itself.
		/// </summary>
		private Task WriteRawDataAsync( string fileName, string content )
		{
			var info = new RawDataInformation( RawDataTargetEntity.CreateForPart( _Server.Model[ TestServer.TargetPath ].Uuid ), -1 ) { FileName = fileName };
			return _Server.Model.RawDataModel.WriteRawDataAsync( new[] { RawDataHelper.CreateRawDataEntry( Encoding.UTF8.GetBytes( content ), info ) } );
		}

		[Fact]
		public async Task StateOfANewerVersionIsRefusedAndUnreadableSettingsGiveNull()
		{
			// The state file claims version 99.0, which loading is expected to refuse with
			// DataAggregationSettingsTooNewException.
			await WriteRawDataAsync( "Weekly" + DataAggregationState.Extension, "<DataAggregationState><Version>99.0</Version></DataAggregationState>" );
			// The settings XML is cut off before its closing tags; such a file is expected to load
			// as null, not to throw.
			await WriteRawDataAsync( "Weekly" + DataAggregationSettings.Extension, "<DataAggregationSettings><Version>1.0" );

			await Assert.ThrowsAsync<DataAggregationSettingsTooNewException>( () => _Server.Manager().LoadLastStateAsync() );
			Assert.Null( await _Server.Manager().LoadSettingsAsync() );
		}

		[Fact]
		public async Task CheckForMeasurementsGivesTheNewestAggregatedTimePerSourcePart()
		{
			var characteristic = _Server.AddCharacteristic( "C1" );
			_Server.AddMeasurement( TestServer.WeekStart( 3 ).AddDays( 1 ), null, ( characteristic, 0.0 ) );
			_Server.AddMeasurement( TestServer.WeekStart( 2 ).AddDays( 2 ), null, ( characteristic, 0.0 ) );
			_Server.AddMeasurement( TestServer.WeekStart( 2 ).AddDays( 1 ), null, ( characteristic, 0.0 ) );
			var other = TestServer.Path( "Other" );
			// The other source path has a matching part under the target but no aggregated
			// measurement, and the result is expected to have no entry for it.
			await _Server.Model.Add( new SimpleInspectionPlanEntity( TestServer.Path( "Target", "Other" ), InspectionPlanEntity.Part ) );
			await _Server.Aggregation( TestServer.Settings() ).StartAsync( new(), TestServer.Login );
			var manager = _Server.Manager();

			var result = await manager.CheckForMeasurementsAsync( new[] { TestServer.SourcePath, other }, TestServer.Login );

			// Of the two week-2 measurements, the later one, at two days after WeekStart(2), is
			// the expected newest time.
			Assert.Equal( TestServer.WeekStart( 2 ).AddDays( 2 ), result.Single().Value );
			// Keys are target-side paths: the target path combined with the source path.
			Assert.Equal( PathInformation.Combine( TestServer.TargetPath, TestServer.SourcePath ), result.Single().Key );
			// A null login is expected to throw ArgumentNullException.
			await Assert.ThrowsAsync<ArgumentNullException>( () => manager.CheckForMeasurementsAsync( new[] { TestServer.SourcePath }, null ) );
		}
	}
}
