// Stand-in for the PiWeb data service client and its database factory, reading and writing the in-memory server of a Connection. Sign-in is not checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.NGPS.Data.Qdb;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.QdbInterfaces.V9_64_0;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.QdbInterfaces;
using ServerConnection = Zenlelio.WELVIREL.PiWeb.Connection.Models.Connection;

namespace Zenlelio.WELVIREL.PiWeb.Api.Common.Client
{
	/// <summary>Answers the server's requests for credentials; the stand-in server asks for none.</summary>
	public interface ILoginRequestHandler
	{
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Api
{
	public static class SimpleMeasurementQdbConstants
	{
		public const ushort TimeAttributeId = 4;
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Api.Backend.Internal.Common.Client
{
	public sealed class QdbConfiguration
	{
		public static QdbConfiguration Configuration { get; } = new QdbConfiguration();

		/// <summary>Above this many characteristics, measurement values are read for all characteristics at once.</summary>
		public int MaximumTargetPathForDataSearch { get; } = 200;
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Connection.Models
{
	public interface IQualityDatabaseFactory
	{
		Task<IQualityDatabase> CreateQualityDatabaseAsync( ServerConnection connection, ILoginRequestHandler loginRequestHandler );
	}

	public sealed class QualityDatabaseFactory : IQualityDatabaseFactory
	{
		public Task<IQualityDatabase> CreateQualityDatabaseAsync( ServerConnection connection, ILoginRequestHandler loginRequestHandler ) =>
			Task.FromResult<IQualityDatabase>( new QualityDatabase( new DataServiceRestClient( connection ) ) );

		private sealed class QualityDatabase : IQualityDatabase
		{
			public QualityDatabase( DataServiceRestClient dataServiceRest )
			{
				DataServiceRest = dataServiceRest;
			}

			public DataServiceRestClient DataServiceRest { get; }

			public void Dispose()
			{
			}
		}
	}
}

namespace Zenlelio.WELVIREL.QdbInterfaces
{
	public interface IQualityDatabase : IDisposable
	{
		DataServiceRestClient DataServiceRest { get; }
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.QdbInterfaces.V9_64_0
{
	public sealed class DataServiceRestClient
	{
		private readonly ServerConnection _Store;

		public DataServiceRestClient( ServerConnection store )
		{
			_Store = store;
		}

		/// <summary>The measurements of the part at the path (with its sub-parts when deep; all for a null path), without values.</summary>
		public async Task<SimpleMeasurement[]> GetMeasurements( PathInformation path, MeasurementFilterAttributes filter, CancellationToken cancellationToken = default )
		{
			return ( await GetMeasurementValues( path, filter, cancellationToken ) ).Select( m => new SimpleMeasurement
			{
				Uuid = m.Uuid, PartUuid = m.PartUuid, LastModified = m.LastModified, Status = m.Status, Attributes = m.Attributes
			} ).ToArray();
		}

		/// <summary>
		/// This stub never reads the cancellation token, here or in the writes below; the real
		/// client passes it on to its HTTP requests, so they can be cancelled while they run.
		/// </summary>
		public Task<DataMeasurement[]> GetMeasurementValues( PathInformation path, MeasurementFilterAttributes filter, CancellationToken cancellationToken )
		{
			var parts = _Store.GetPartUuids( path, filter.Deep );
			IEnumerable<DataMeasurement> result = _Store.Measurements.Where( m => parts.Contains( m.PartUuid ) && Matches( m, filter.SearchCondition ) );

			var valueFilter = filter as MeasurementValueFilterAttributes;
			if( valueFilter?.MeasurementUuids != null )
				result = result.Where( m => valueFilter.MeasurementUuids.Contains( m.Uuid ) );

			foreach( var order in ( filter.OrderBy ?? Array.Empty<Order>() ).Reverse() )
			{
				result = order.Direction == OrderDirection.Asc
					? result.OrderBy( m => m.Attributes.FirstOrDefault( a => a.Key == order.Attribute )?.Value )
					: result.OrderByDescending( m => m.Attributes.FirstOrDefault( a => a.Key == order.Attribute )?.Value );
			}
			if( filter.LimitResult >= 0 )
				result = result.Take( filter.LimitResult );

			var selected = filter.RequestedMeasurementAttributes?.Attributes;
			return Task.FromResult( result.Select( m => Copy( m, key => selected == null || selected.Contains( key ),
				uuid => valueFilter?.CharacteristicsUuidList == null || valueFilter.CharacteristicsUuidList.Contains( uuid ) ) ).ToArray() );
		}

		public Task CreateMeasurementValues( DataMeasurement[] measurements, CancellationToken cancellationToken )
		{
			foreach( var m in measurements )
			{
				_Store.Measurements.RemoveAll( existing => existing.Uuid == m.Uuid );
				_Store.Measurements.Add( Copy( m, key => true, uuid => true ) );
			}
			return Task.CompletedTask;
		}

		public Task DeleteMeasurementsByUuid( Guid[] uuids, CancellationToken cancellationToken )
		{
			_Store.Measurements.RemoveAll( m => uuids.Contains( m.Uuid ) );
			return Task.CompletedTask;
		}

		/// <summary>A copy of the measurement with the attributes and values that the filters keep.</summary>
		private static DataMeasurement Copy( DataMeasurement m, Func<ushort, bool> keepAttribute, Func<Guid, bool> keepValue ) => new DataMeasurement
		{
			Uuid = m.Uuid,
			PartUuid = m.PartUuid,
			LastModified = m.LastModified,
			Status = m.Status,
			Attributes = m.Attributes.Where( a => keepAttribute( a.Key ) ).ToArray(),
			Characteristics = ( m.Characteristics ?? Array.Empty<DataCharacteristic>() ).Where( c => keepValue( c.Uuid ) ).ToArray()
		};

		private static bool Matches( SimpleMeasurement measurement, GenericSearchCondition condition )
		{
			switch( condition )
			{
				case GenericSearchAnd and:
					return and.Conditions.All( c => Matches( measurement, c ) );
				case GenericSearchAttributeCondition attributeCondition:
					var value = measurement.Attributes.FirstOrDefault( a => a.Key == attributeCondition.Attribute )?.Value;
					return AttributeComparer.Matches( value, attributeCondition.Operation, attributeCondition.Value );
				default:
					return true;
			}
		}
	}
}
