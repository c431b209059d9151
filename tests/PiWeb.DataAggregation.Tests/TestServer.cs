/*
 * Builds an in-memory inspection plan with a fixed attribute configuration, a source part and a
 * target part, and gives tests helpers to add characteristics and measurements, build aggregations
 * and read back the results. AddCharacteristic and AddMeasurement both look up the source part in
 * Model, which the constructor creates. Measurements are written and read through a data service
 * client from the model's quality database factory, blocking on each asynchronous call. Count
 * finds result characteristics under the target path followed by the whole source path.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.DateTime;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using ServerConnection = Zenlelio.WELVIREL.PiWeb.Connection.Models.Connection;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.Tests
{
	/// <summary>The stand-in server with a source part, an empty target part and the attributes the aggregation reads.</summary>
	internal sealed class TestServer
	{
		/// <summary>
		/// Alphanumeric attribute that AddCharacteristic writes on every characteristic it creates;
		/// it holds null when no group is passed.
		/// </summary>
		public const ushort GroupKey = 2571;
		/// <summary>
		/// Measurement attribute from the second definition list; AddMeasurement writes it only
		/// when a text is given.
		/// </summary>
		public const ushort TextKey = 6;

		/// <summary>
		/// Shared by WeekStart and Settings, so the week starts computed by tests use the same
		/// culture as the aggregation settings; de-DE weeks begin on Monday.
		/// </summary>
		public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo( "de-DE" );
		public static readonly PathInformation SourcePath = Path( "Source" );
		public static readonly PathInformation TargetPath = Path( "Target" );
		public static readonly ILoginRequestHandler Login = new LoginRequestHandler();

		public TestServer()
		{
			// Eight float attributes, six of which (2110 to 2115) are the limits that SetLimits
			// writes.
			var number = new[] { 2110, 2111, 2112, 2113, 2114, 2115, 2120, 2121 }.Select( key => (AbstractAttributeDefinition)new AttributeDefinition( (ushort)key, "Limit " + key, AttributeType.Float ) );
			var configuration = new Configuration(
				number.Concat( new[] { new AttributeDefinition( 2001, "ID", AttributeType.AlphaNumeric ), new AttributeDefinition( 12004, "Type", AttributeType.Integer ), new AttributeDefinition( GroupKey, "Group", AttributeType.AlphaNumeric ) } ).ToArray(),
				new AbstractAttributeDefinition[] { new AttributeDefinition( 4, "Time", AttributeType.DateTime ), new AttributeDefinition( TextKey, "Text", AttributeType.AlphaNumeric ) } );
			Model = new WritableInspectionPlanModel( new ServerConnection( configuration ) );
			Model.Add( new SimpleInspectionPlanEntity( SourcePath, InspectionPlanEntity.Part ) );
			Model.Add( new SimpleInspectionPlanEntity( TargetPath, InspectionPlanEntity.Part ) );
		}

		public WritableInspectionPlanModel Model { get; }

		/// <summary>
		/// Every name becomes a part element, so Path("Source") is a one-level part path.
		/// </summary>
		public static PathInformation Path( params string[] names ) => new PathInformation( names.Select( name => new PathElement( InspectionPlanEntity.Part, name ) ) );

		/// <summary>Start of the calendar week <paramref name="weeksAgo"/> weeks before the current one, in UTC.</summary>
		public static DateTime WeekStart( int weeksAgo ) => DateTimeTools.CallWithTimezone( DateTimeTools.GetFirstDayOfWeek, DateTime.UtcNow, Culture, TimeZoneInfo.Utc ).AddDays( -7 * weeksAgo );

		public static DataAggregationSettings Settings( Action<DataAggregationSettings> change = null )
		{
			// Defaults for a weekly aggregation of the source part in UTC with the shared culture.
			var settings = new DataAggregationSettings { Name = "Weekly", SourcePartPaths = new[] { SourcePath }, TimeZone = TimeZoneInfo.Utc, Culture = Culture };
			// Runs after the defaults are set, so a test can override any of them.
			change?.Invoke( settings );
			return settings;
		}

		/// <summary>A characteristic of the source part with tolerance ±1, warning ±0.5 and scrap ±3.</summary>
		public IInspectionPlanEntity AddCharacteristic( string name, string group = null, double tolerance = 1 )
		{
			// The characteristic sits directly below the source part.
			var entity = new SimpleInspectionPlanEntity( PathInformation.Combine( SourcePath, new PathElement( InspectionPlanEntity.Characteristic, name ) ), InspectionPlanEntity.Characteristic );
			SetLimits( entity, tolerance );
			entity[ GroupKey ] = group;
			Model.Add( entity );
			return entity;
		}

		/// <summary>
		/// With tolerance 1: 2110 = -1, 2111 = 1, 2112 = -0.5, 2113 = 0.5. Keys 2114 and 2115 stay
		/// at ±3 whatever the tolerance, so a tolerance of 4 puts the tolerance limits outside
		/// them.
		/// </summary>
		public static void SetLimits( SimpleInspectionPlanEntity entity, double tolerance )
		{
			entity[ 2110 ] = -tolerance;
			entity[ 2111 ] = tolerance;
			entity[ 2112 ] = -tolerance / 2;
			entity[ 2113 ] = tolerance / 2;
			entity[ 2114 ] = -3.0;
			entity[ 2115 ] = 3.0;
		}

		public void AddMeasurement( DateTime time, string text, params (IInspectionPlanEntity Characteristic, double Value)[] values )
		{
			// Each (characteristic, value) pair becomes one characteristic value keyed by that
			// characteristic's Uuid, all attached to the source part.
			var measurement = new DataMeasurement
			{
				Uuid = Guid.NewGuid(),
				PartUuid = Model[ SourcePath ].Uuid,
				Time = time,
				Characteristics = values.Select( v => new DataCharacteristic { Uuid = v.Characteristic.Uuid, Value = new DataValue( v.Value ) } ).ToArray()
			};
			// With null text the attribute is left unset rather than stored empty.
			if( text != null )
				measurement.SetAttribute( TextKey, text );
			// Wait blocks until the write finishes; a failure surfaces as an AggregateException.
			Database().CreateMeasurementValues( new[] { measurement }, CancellationToken.None ).Wait();
		}

		/// <summary>The aggregated measurements under the target, oldest first.</summary>
		public DataMeasurement[] ReadTarget() =>
			Database().GetMeasurementValues( TargetPath, new MeasurementValueFilterAttributes { Deep = true, OrderBy = new[] { new Order( 4, OrderDirection.Asc, Entity.Measurement ) } }, CancellationToken.None ).Result;

		/// <summary>The value that the measurement holds for the target characteristic at the path below the aggregated source part.</summary>
		public double? Count( DataMeasurement measurement, params string[] path )
		{
			// Count(m, "A") looks up Target, then the source path, then characteristic A.
			var characteristicPath = path.Aggregate( PathInformation.Combine( TargetPath, SourcePath ), ( p, name ) => PathInformation.Combine( p, new PathElement( InspectionPlanEntity.Characteristic, name ) ) );
			var uuid = Model[ characteristicPath ]?.Uuid;
			// When the model yields no Uuid for the path, no characteristic matches and the result
			// is null; the same holds when the measurement has no value for it.
			return measurement.Characteristics.FirstOrDefault( c => c.Uuid == uuid )?.Value.MeasuredValue;
		}

		public DataAggregation Aggregation( DataAggregationSettings settings ) => new DataAggregation( Model, TargetPath, settings, Model.QualityDatabaseFactory, new ToleranceLimitsConfiguration() );

		public DataAggregationManager Manager() => new DataAggregationManager( Model, new ToleranceLimitsConfiguration(), TargetPath );

		/// <summary>
		/// Each call creates a new quality database and blocks on the task's Result.
		/// </summary>
		private NGPS.Data.Qdb.QdbInterfaces.V9_64_0.DataServiceRestClient Database() => Model.QualityDatabaseFactory.CreateQualityDatabaseAsync( Model.Connection, Login ).Result.DataServiceRest;

		private sealed class LoginRequestHandler : ILoginRequestHandler
		{
		}
	}
}
