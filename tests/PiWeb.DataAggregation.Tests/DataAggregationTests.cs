/*
 * Runs whole aggregations on a test server and checks the measurements written to the target part.
 * The tests cover counting by limits, a natural boundary, grouping and aggregating by an
 * attribute, characteristic and measurement criteria, full calendar weeks and reruns, versioning,
 * filling empty weeks with copies, and the last state. Each test first adds characteristics and
 * measurements to its own server. It then runs the aggregation, mostly through RunAsync, reads the
 * target with ReadTarget, and reads single counts through _Server.Count, which gives null where a
 * count is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.Tests
{
	public class DataAggregationTests
	{
		private readonly TestServer _Server = new TestServer();

		/// <summary>
		/// One day after WeekStart(1), the measurement time most tests use.
		/// </summary>
		private static readonly DateTime LastWeek = TestServer.WeekStart( 1 ).AddDays( 1 );

		/// <summary>
		/// Starts with an empty map of already aggregated times, so every source measurement is
		/// treated as not yet aggregated.
		/// </summary>
		private async Task<DataMeasurement[]> RunAsync( DataAggregationSettings settings )
		{
			await _Server.Aggregation( settings ).StartAsync( new Dictionary<PathInformation, DateTime>(), TestServer.Login );
			return _Server.ReadTarget();
		}

		[Fact]
		public async Task CountsEveryValueByItsLimits()
		{
			// Seven characteristics, C0 to C6, each get one of these values in a single
			// measurement.
			var values = new[] { 0.0, 0.7, 1.3, -1.8, 2.3, 2.8, 3.5 }.Select( ( v, i ) => ( _Server.AddCharacteristic( "C" + i ), v ) ).ToArray();
			_Server.AddMeasurement( LastWeek, null, values );

			var measurement = Assert.Single( await RunAsync( TestServer.Settings() ) );

			// OK, OutOfWarning, OutOfTolerance and OutOfScrap add up to Count: 1 + 1 + 4 + 1 = 7.
			// The five band counts after them hold one value each, five in all, which is as many
			// as OutOfTolerance plus OutOfScrap.
			var expected = new Dictionary<string, double>
			{
				[ "OK" ] = 1, [ "OutOfWarning" ] = 1, [ "OutOfTolerance" ] = 4, [ "OutOfScrap" ] = 1, [ "LessTolPlus05" ] = 1,
				[ "LessTolPlus10" ] = 1, [ "LessTolPlus15" ] = 1, [ "LessTolPlus20" ] = 1, [ "GreaterTolPlus20" ] = 1, [ "Count" ] = 7
			};
			// Builds the actual dictionary from every name in CharacteristicPathNameList, so a
			// name in that list without an expected count here fails the test.
			Assert.Equal( expected, DataAggregation.CharacteristicPathNameList.ToDictionary( name => name, name => _Server.Count( measurement, name ).Value ) );
			Assert.Equal( LastWeek, measurement.Time );
			var count = _Server.Model[ PathInformation.Combine( PathInformation.Combine( TestServer.TargetPath, TestServer.SourcePath ), new PathElement( InspectionPlanEntity.Characteristic, "Count" ) ) ];
			Assert.Equal( "10", count[ 2001 ] );
			Assert.Equal( 2, count[ 12004 ] );
		}

		[Fact]
		public async Task NaturalBoundaryIsNotChecked()
		{
			var characteristic = (SimpleInspectionPlanEntity)_Server.AddCharacteristic( "C" );
			characteristic[ 2120 ] = 1.0;
			_Server.AddMeasurement( LastWeek, null, ( characteristic, -5.0 ) );

			var measurement = Assert.Single( await RunAsync( TestServer.Settings() ) );

			// In CountsEveryValueByItsLimits only 0.0 counted as OK, so -1.8 was outside the
			// default limits. Here -5.0 is expected to count as OK once attribute 2120 is set on
			// the characteristic.
			Assert.Equal( 1, _Server.Count( measurement, "OK" ) );
		}

		[Fact]
		public async Task GroupByAttributeCountsPerGroup()
		{
			var a1 = _Server.AddCharacteristic( "A1", "A" );
			// A server returns every attribute value as an instance of its own
			var a2 = _Server.AddCharacteristic( "A2", new string( 'A', 1 ) );
			var b = _Server.AddCharacteristic( "B1", "B" );
			var none = _Server.AddCharacteristic( "N" );
			_Server.AddMeasurement( LastWeek, null, ( a1, 0.0 ), ( a2, 1.3 ), ( b, 0.7 ), ( none, 0.0 ) );

			var measurement = Assert.Single( await RunAsync( TestServer.Settings( s => s.GroupByAttribute = TestServer.GroupKey ) ) );

			// A1 and A2 form one group even though their values are separate string instances: 0.0
			// gives OK, 1.3 gives OutOfTolerance, and Count is 2.
			Assert.Equal( new double?[] { 1, 1, 2 }, new[] { "OK", "OutOfTolerance", "Count" }.Select( name => _Server.Count( measurement, "A", name ) ) );
			Assert.Equal( new double?[] { 0, 1, 1 }, new[] { "OK", "OutOfWarning", "Count" }.Select( name => _Server.Count( measurement, "B", name ) ) );
			// A characteristic without the group attribute is counted under "Undefined". With
			// grouping on, no ungrouped counts are written, so the plain OK count is null.
			Assert.Equal( 1, _Server.Count( measurement, "Undefined", "OK" ) );
			Assert.Null( _Server.Count( measurement, "OK" ) );
		}

		[Fact]
		public async Task AggregateByAttributeCountsSharedValuesAsOne()
		{
			var x1 = _Server.AddCharacteristic( "X1", "X" );
			var x2 = _Server.AddCharacteristic( "X2", "X" );
			var single = _Server.AddCharacteristic( "S" );
			_Server.AddMeasurement( LastWeek, null, ( x1, 0.0 ), ( x2, 1.3 ), ( single, 0.0 ) );

			var measurement = Assert.Single( await RunAsync( TestServer.Settings( s => s.AggregateByAttribute = TestServer.GroupKey ) ) );

			// X1 and X2 share a value and count as one characteristic. S (0.0) is OK, so the X
			// pair gives the out-of-tolerance count. Counted apart, they would give OK 2,
			// OutOfTolerance 1 and Count 3.
			Assert.Equal( new double?[] { 1, 1, 2 }, new[] { "OK", "OutOfTolerance", "Count" }.Select( name => _Server.Count( measurement, name ) ) );
		}

		[Fact]
		public async Task CriteriaLeaveOutWhatDoesNotMatch()
		{
			var a = _Server.AddCharacteristic( "A1", "A" );
			var b = _Server.AddCharacteristic( "B1", "B" );
			_Server.AddMeasurement( LastWeek, "keep", ( a, 0.0 ), ( b, 0.0 ) );
			// Both measurements are in the same week and hold the same values; they differ only in
			// the text given to AddMeasurement.
			_Server.AddMeasurement( LastWeek.AddHours( 1 ), "drop", ( a, 0.0 ), ( b, 0.0 ) );

			var measurements = await RunAsync( TestServer.Settings( s =>
			{
				s.CharacteristicCriterias = new[] { new AttributeConditionDescription( new AttributeDefinition( TestServer.GroupKey, "Group", AttributeType.AlphaNumeric ), Operation.Equal, "A" ) };
				s.MeasurementCriterias = new[] { new AttributeConditionDescription( new AttributeDefinition( TestServer.TextKey, "Text", AttributeType.AlphaNumeric ), Operation.Equal, "keep" ) };
			} ) );

			// B1 is removed by the characteristic criterion and the "drop" measurement by the
			// measurement criterion, leaving one measurement that counts one characteristic.
			Assert.Equal( 1, _Server.Count( Assert.Single( measurements ), "Count" ) );
		}

		[Fact]
		public async Task FullCalendarWeeksLeaveOutTheCurrentWeekAndARerunRewritesWithoutDuplicates()
		{
			var characteristic = _Server.AddCharacteristic( "C" );
			// Halfway between WeekStart(0) and now, so it lies in the week that is still running.
			var thisWeek = TestServer.WeekStart( 0 ) + ( DateTime.UtcNow - TestServer.WeekStart( 0 ) ) / 2;
			_Server.AddMeasurement( TestServer.WeekStart( 2 ).AddDays( 1 ), null, ( characteristic, 0.0 ) );
			_Server.AddMeasurement( LastWeek, null, ( characteristic, 0.0 ) );
			_Server.AddMeasurement( thisWeek, null, ( characteristic, 0.0 ) );
			var first = await RunAsync( TestServer.Settings() );

			var existing = await _Server.Manager().CheckForMeasurementsAsync( new[] { TestServer.SourcePath }, TestServer.Login );
			// Run with the times found so far and a time one hour before LastWeek. The week
			// holding LastWeek is expected to be rewritten, giving a new Uuid, while the week-2
			// measurement keeps its Uuid. The times stay the same, with no duplicate.
			await _Server.Aggregation( TestServer.Settings() ).StartAsync( existing, TestServer.Login, LastWeek.AddHours( -1 ) );
			var second = _Server.ReadTarget();

			// With the default full calendar weeks, the measurement of the running week is left
			// out of the first run.
			Assert.Equal( new DateTime?[] { TestServer.WeekStart( 2 ).AddDays( 1 ), LastWeek }, first.Select( m => m.Time ) );
			Assert.Equal( first.Select( m => m.Time ), second.Select( m => m.Time ) );
			Assert.Equal( first[ 0 ].Uuid, second[ 0 ].Uuid );
			Assert.NotEqual( first[ 1 ].Uuid, second[ 1 ].Uuid );
			existing = await _Server.Manager().CheckForMeasurementsAsync( new[] { TestServer.SourcePath }, TestServer.Login );
			// With FullCalendarWeeks off, the running week is aggregated too, and its measurement
			// comes last.
			await _Server.Aggregation( TestServer.Settings( s => s.FullCalendarWeeks = false ) ).StartAsync( existing, TestServer.Login );
			Assert.Equal( thisWeek, _Server.ReadTarget().Last().Time );
		}

		/// <summary>
		/// With versioning, the limits valid when 1.3 was measured apply, giving one
		/// out-of-tolerance count. Without it, the widened limits added later apply, and the count
		/// is zero.
		/// </summary>
		[Theory]
		[InlineData( true, 1.0 )]
		[InlineData( false, 0.0 )]
		public async Task VersioningUsesTheCharacteristicValidAtTheMeasurementTime( bool useVersioning, double outOfTolerance )
		{
			var characteristic = _Server.AddCharacteristic( "C" );
			_Server.AddMeasurement( LastWeek, null, ( characteristic, 1.3 ) );
			// A second version of the same characteristic, with the same Uuid, is added after the
			// measurement, with limits set by SetLimits(widened, 2).
			var widened = new SimpleInspectionPlanEntity( characteristic.Path, InspectionPlanEntity.Characteristic ) { Uuid = characteristic.Uuid };
			TestServer.SetLimits( widened, 2 );
			await _Server.Model.Add( widened );

			var measurement = Assert.Single( await RunAsync( TestServer.Settings( s => s.UseVersioning = useVersioning ) ) );

			Assert.Equal( outOfTolerance, _Server.Count( measurement, "OutOfTolerance" ) );
		}

		[Fact]
		public async Task SkipEmptyWeeksFillsThemWithMovedCopies()
		{
			var characteristic = _Server.AddCharacteristic( "C" );
			var measured = TestServer.WeekStart( 3 ).AddDays( 2 ).AddHours( 5 );
			_Server.AddMeasurement( measured, null, ( characteristic, 0.7 ) );
			// The default write actions of DataAggregationSettingsViewModel.SetupDefaultWriteActions
			var actions = new[]
			{
				new WriteAttributeAction( 4, true, "${CurrentMeasurementAttribute(4)+OriginalMeasurementDateDifference}" ),
				new WriteAttributeAction( 6, true, string.Join( Environment.NewLine, "${",
					@"if RegEx.Match( 'Kopie$', CurrentMeasurementAttribute(6) ) then CurrentMeasurementAttribute(6) + ' (2)'",
					@"else if RegEx.Match( 'Kopie \(\d+\)$', CurrentMeasurementAttribute(6) ) then RegEx.ExtractMatch( '^(.*Kopie )\(\d+\)$', CurrentMeasurementAttribute(6), 1 ) + '(' + ( ToInt( RegEx.ExtractMatch( 'Kopie \((\d+)\)$', CurrentMeasurementAttribute(6), 1 ) ) + 1 ) + ')'",
					@"else if String.IsEmpty( CurrentMeasurementAttribute(6) ) then 'Kopie'",
					@"else CurrentMeasurementAttribute(6) + ' Kopie'", "}" ) )
			};

			var measurements = await RunAsync( TestServer.Settings( s => { s.SkipEmptyWeeks = true; s.PredefinedAttributes = actions; } ) );

			// The one real measurement comes first. Each later week gets a copy moved by a further
			// seven days, keeping the time of day.
			Assert.Equal( new DateTime?[] { measured, measured.AddDays( 7 ), measured.AddDays( 14 ) }, measurements.Select( m => m.Time ) );
			// Traced through the expression for attribute 6. The original has no text, so it gives
			// null. The first copy starts from empty text and gets "Kopie". The second copy starts
			// from "Kopie", which matches 'Kopie$', and gets "Kopie (2)". A third copy would match
			// 'Kopie \(\d+\)$' and get "Kopie (3)".
			Assert.Equal( new object[] { null, "Kopie", "Kopie (2)" }, measurements.Select( m => m.Attributes.FirstOrDefault( a => a.Key == TestServer.TextKey )?.Value ) );
			// Every copy keeps the counts of the original, whose 0.7 gives OutOfWarning, as in
			// CountsEveryValueByItsLimits.
			Assert.All( measurements, m => Assert.Equal( 1, _Server.Count( m, "OutOfWarning" ) ) );
		}

		[Fact]
		public async Task LastStateHoldsTheSettingsUnlessCancelled()
		{
			_Server.AddMeasurement( LastWeek, null, ( _Server.AddCharacteristic( "C" ), 0.0 ) );
			var settings = RawDataFileTests.FullSettings();
			// Narrowed to the one source part that holds measurements; FullSettings also lists
			// Line/Other.
			settings.SourcePartPaths = new[] { TestServer.SourcePath };
			var aggregation = _Server.Aggregation( settings );
			var cancelled = _Server.Aggregation( settings );

			await aggregation.StartAsync( new Dictionary<PathInformation, DateTime>(), TestServer.Login );
			// A CancellationToken created with true is already cancelled. The await is expected to
			// finish without throwing.
			await cancelled.StartAsync( new Dictionary<PathInformation, DateTime>(), TestServer.Login, cancellationToken: new CancellationToken( true ) );

			Assert.Equal( settings, aggregation.LastState.Settings );
			// A cancelled run leaves LastState null, while the finished run keeps its settings
			// there.
			Assert.Null( cancelled.LastState );
		}
	}
}
