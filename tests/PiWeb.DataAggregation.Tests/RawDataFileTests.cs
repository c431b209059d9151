/*
 * Saves aggregation settings and states to files and streams, loads them back, and compares them.
 * The tests also cover the name taken from the file name, the refusal of a file with a newer
 * version, and null for a missing file. FullSettings is shared with the other test classes as
 * settings that differ from plain TestServer.Settings() in paths, attribute keys, criteria, flags,
 * write actions, time zone and culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation.Tests
{
	public class RawDataFileTests
	{
		/// <summary>
		/// Sets values of every kind the settings hold, so that the round trips exercise each kind.
		/// </summary>
		internal static DataAggregationSettings FullSettings() => TestServer.Settings( settings =>
		{
			settings.SourcePartPaths = new[] { TestServer.SourcePath, TestServer.Path( "Line", "Other" ) };
			settings.GroupByAttribute = 2571;
			settings.AggregateByAttribute = 2572;
			settings.CharacteristicCriterias = new[] { new AttributeConditionDescription( new AttributeDefinition( 2571, "Group", AttributeType.AlphaNumeric ), Operation.Equal, "A" ) };
			settings.MeasurementCriterias = new[] { new AttributeConditionDescription( new AttributeDefinition( 6, "Text", AttributeType.AlphaNumeric ), Operation.NotEqual, "skip" ) };
			settings.UseVersioning = false;
			settings.FullCalendarWeeks = false;
			settings.SkipEmptyWeeks = true;
			settings.PredefinedAttributes = new[] { new WriteAttributeAction( 6, true, "${'Kopie'}" ), new WriteAttributeAction( 844, false, 3 ) };
			settings.TimeZone = TimeZoneInfo.FindSystemTimeZoneById( "Europe/Berlin" );
			settings.Culture = CultureInfo.GetCultureInfo( "fr-FR" );
		} );

		[Fact]
		public void SettingsSavedToAFileAndLoadedAgainAreEqual()
		{
			var settings = FullSettings();
			// A fresh folder named by a new Guid under the temp path keeps runs from sharing
			// files.
			var path = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString(), "Weekly" + DataAggregationSettings.Extension );
			// Save is given a path whose folder is created here first.
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );

			settings.Save( path );
			var loaded = DataAggregationRawDataFile.Load<DataAggregationSettings>( path );

			Assert.Equal( settings, loaded );
			// Equal settings must also give equal hash codes.
			Assert.Equal( settings.GetHashCode(), loaded.GetHashCode() );
			Assert.NotEqual( settings, TestServer.Settings() );
			using( var stream = File.OpenRead( path ) )
				Assert.Equal( "Renamed", DataAggregationRawDataFile.Load<DataAggregationSettings>( stream, "Renamed.dssx" ).Name );
		}

		[Fact]
		public void StateWithSettingsSurvivesAStream()
		{
			var state = new DataAggregationState { Name = "Weekly", Settings = FullSettings() };
			var stream = new MemoryStream();

			state.Save( stream );
			// After Save the stream's position is at its end; ToArray copies the whole content
			// regardless of position, and the new MemoryStream reads from the start.
			var loaded = DataAggregationRawDataFile.Load<DataAggregationState>( new MemoryStream( stream.ToArray() ), "Weekly" + DataAggregationState.Extension );

			Assert.Equal( "Weekly", loaded.Name );
			Assert.Equal( state.Settings, loaded.Settings );
		}

		[Fact]
		public void FileOfANewerVersionIsRefused()
		{
			var stream = new MemoryStream( Encoding.UTF8.GetBytes( "<DataAggregationSettings><Version>99.1</Version></DataAggregationSettings>" ) );

			var exception = Assert.Throws<DataAggregationSettingsTooNewException>( () => DataAggregationRawDataFile.Load<DataAggregationSettings>( stream, "New.dssx" ) );

			// "99.1" is read as Version 99.1, the exception reports the current SaveVersion as the
			// system version, and its message names the file's version.
			Assert.Equal( new Version( 99, 1 ), exception.SettingsVersion );
			Assert.Equal( DataAggregationRawDataFile.SaveVersion, exception.SystemVersion );
			Assert.Contains( "99.1", exception.Message );
		}

		[Fact]
		public void MissingFileGivesNull()
		{
			// A file named by a new Guid does not exist, and loading it is expected to give null
			// rather than throw.
			Assert.Null( DataAggregationRawDataFile.Load<DataAggregationSettings>( Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".dssx" ) ) );
		}
	}
}
