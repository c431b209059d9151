/*
 * Runs one data aggregation from the console against a model built here. The model holds a source
 * part with three characteristics and dated measurements, plus an empty target part. Settings come
 * from the file named by the first argument, or default to aggregating just the source part. Main
 * then queries existing measurements, uploads the settings, runs the aggregation on those
 * measurements and uploads its last state when there is one. Print then lists what was written
 * under the target. The exit code is 1 when the settings cannot be loaded and 0 after a finished
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.DateTime;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using ServerConnection = Zenlelio.WELVIREL.PiWeb.Connection.Models.Connection;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.Example
{
	/// <summary>
	/// Plays the PiWeb host: creates the stand-in server with a source part and its measurements, then runs the data aggregation
	/// as DataAggregationManagerViewModel.StartDataSummarization does and prints what it wrote under the target part.
	/// </summary>
	public static class Program
	{
		private static readonly PathInformation SourcePath = Path( "Source" );
		private static readonly PathInformation TargetPath = Path( "Target" );

		public static async Task<int> Main( string[] args )
		{
			DataAggregationSettings settings;
			try
			{
				settings = args.Length > 0
					? DataAggregationRawDataFile.Load<DataAggregationSettings>( args[ 0 ] )
					: new DataAggregationSettings { Name = "Demo", SourcePartPaths = new[] { SourcePath } };
			}
			catch( Exception ex )
			{
				Console.Error.WriteLine( $"The settings file '{args[ 0 ]}' cannot be read: {ex.GetBaseException().Message}" );
				return 1;
			}
			// Only the load branch can yield null here, so args[0] exists for the message.
			if( settings == null )
			{
				Console.Error.WriteLine( $"The settings file '{args[ 0 ]}' was not found." );
				return 1;
			}

			var model = CreateServer();
			var login = new HostLoginRequestHandler();
			var limits = new ToleranceLimitsConfiguration();
			var manager = new DataAggregationManager( model, limits, TargetPath );

			// Existing measurements are queried before the settings upload and are passed
			// unchanged to StartAsync below.
			var existingMeasurements = await manager.CheckForMeasurementsAsync( settings.SourcePartPaths, login );
			await manager.UploadSettingsAsync( settings );
			var dataAggregation = new DataAggregation( model, TargetPath, settings, model.QualityDatabaseFactory, limits );
			await dataAggregation.StartAsync( existingMeasurements, login );
			// A null LastState uploads nothing.
			if( dataAggregation.LastState != null )
				await manager.UploadStateAsync( dataAggregation.LastState );

			Print( model );
			return 0;
		}

		private static PathInformation Path( string name ) => new PathInformation( new[] { new PathElement( InspectionPlanEntity.Part, name ) } );

		/// <summary>A server with an empty target part and a source part with three characteristics, measured in the weeks 5, 4, 3 and 1 before the current one.</summary>
		private static WritableInspectionPlanModel CreateServer()
		{
			// Each key gets the value at the same index in the limits array below, so 2110 gets
			// -1.0, 2111 gets 1.0 and 2115 gets 3.0; 2001 and the measurement attributes 4 and 6
			// carry no limits.
			var limitKeys = new ushort[] { 2110, 2111, 2112, 2113, 2114, 2115 };
			var configuration = new Configuration(
				limitKeys.Select( key => (AbstractAttributeDefinition)new AttributeDefinition( key, "Limit " + key, AttributeType.Float ) ).Append( new AttributeDefinition( 2001, "ID", AttributeType.AlphaNumeric ) ).ToArray(),
				new AbstractAttributeDefinition[] { new AttributeDefinition( 4, "Time", AttributeType.DateTime ), new AttributeDefinition( 6, "Text", AttributeType.AlphaNumeric ) } );
			var model = new WritableInspectionPlanModel( new ServerConnection( configuration ) );
			var source = new SimpleInspectionPlanEntity( SourcePath, InspectionPlanEntity.Part );
			model.AddRange( new[] { source, new SimpleInspectionPlanEntity( TargetPath, InspectionPlanEntity.Part ) } ).Wait();

			var characteristics = new[] { "Diameter", "Length", "Position" }.Select( name =>
			{
				var characteristic = new SimpleInspectionPlanEntity( PathInformation.Combine( SourcePath, new PathElement( InspectionPlanEntity.Characteristic, name ) ), InspectionPlanEntity.Characteristic );
				// All three characteristics receive the same six values.
				var limits = new[] { -1.0, 1.0, -0.5, 0.5, -3.0, 3.0 };
				for( var i = 0; i < limitKeys.Length; i++ )
					characteristic[ limitKeys[ i ] ] = limits[ i ];
				return characteristic;
			} ).ToArray();
			model.AddRange( characteristics ).Wait();

			// One row of values a measurement, for Diameter, Length and Position
			var values = new Dictionary<int, double[][]>
			{
				[ 5 ] = new[] { new[] { 0.1, 0.2, -0.3 }, new[] { 0.7, 0.0, 0.1 } },
				[ 4 ] = new[] { new[] { 1.2, 0.4, 0.0 } },
				[ 3 ] = new[] { new[] { -0.6, 1.7, 0.2 }, new[] { 0.0, 0.1, 3.4 } },
				[ 1 ] = new[] { new[] { 0.3, -0.2, 0.1 } }
			};
			var thisWeek = DateTimeTools.GetFirstDayOfWeek( DateTime.UtcNow, System.Globalization.CultureInfo.CurrentCulture );
			// Row i of a week becomes one measurement, six in all, and value c of the row goes to
			// characteristics[c]: Diameter, Length and Position in that order.
			var measurements = values.SelectMany( week => week.Value.Select( ( row, i ) =>
			{
				var measurement = new DataMeasurement
				{
					Uuid = Guid.NewGuid(),
					PartUuid = source.Uuid,
					Characteristics = row.Select( ( value, c ) => new DataCharacteristic { Uuid = characteristics[ c ].Uuid, Value = new DataValue( value ) } ).ToArray()
				};
				// Week k, row i lands 1 - 7k + i days from this week's first day, at 08:00. For k
				// = 3, rows 0 and 1 fall 20 and 19 days before it. The kind is set to UTC whatever
				// kind GetFirstDayOfWeek returned.
				measurement.Time = DateTime.SpecifyKind( thisWeek.AddDays( 1 - 7 * week.Key + i ).AddHours( 8 ), DateTimeKind.Utc );
				return measurement;
			} ) ).ToArray();
			Database( model ).CreateMeasurementValues( measurements, CancellationToken.None ).Wait();
			return model;
		}

		private static void Print( WritableInspectionPlanModel model )
		{
			// Aggregated data is read from the source part's path appended to the target path.
			var partPath = PathInformation.Combine( TargetPath, SourcePath );
			var names = model.GetChildren( partPath ).ToDictionary( c => c.Uuid, c => c.Path.Name );
			// Deep also reads measurements of child entities, and results are sorted ascending by
			// attribute 4, the Time attribute defined in CreateServer.
			var filter = new MeasurementValueFilterAttributes { Deep = true, OrderBy = new[] { new Order( 4, OrderDirection.Asc, Entity.Measurement ) } };

			Console.WriteLine( $"Aggregated measurements under {partPath}:" );
			foreach( var measurement in Database( model ).GetMeasurementValues( partPath, filter, CancellationToken.None ).Result )
			{
				// Gives one name=value pair per entry in CharacteristicPathNameList, matched by
				// characteristic name. A name with no matching value prints as "name=" with
				// nothing after it.
				var counts = DataAggregation.CharacteristicPathNameList.Select( name => $"{name}={measurement.Characteristics.FirstOrDefault( c => names[ c.Uuid ] == name )?.Value.MeasuredValue}" );
				// Attribute 6 is the Text attribute and is appended only when the measurement has
				// it.
				var text = measurement.Attributes.FirstOrDefault( a => a.Key == 6 )?.Value;
				Console.WriteLine( $"{measurement.Time:yyyy-MM-dd HH:mm}  {string.Join( " ", counts )}{( text == null ? "" : "  " + text )}" );
			}
		}

		/// <summary>
		/// Blocks on the async factory and creates a new login handler on every call. CreateServer
		/// and Print both reach the database through here.
		/// </summary>
		private static NGPS.Data.Qdb.QdbInterfaces.V9_64_0.DataServiceRestClient Database( WritableInspectionPlanModel model ) =>
			model.QualityDatabaseFactory.CreateQualityDatabaseAsync( model.Connection, new HostLoginRequestHandler() ).Result.DataServiceRest;

		/// <summary>The host's sign-in handler: the stand-in server asks for no credentials.</summary>
		private sealed class HostLoginRequestHandler : ILoginRequestHandler
		{
		}
	}
}
