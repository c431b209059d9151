// Stand-in for the PiWeb raw data service and the model's raw data access (PiWeb.Api.RawDataService.Rest, PiWeb.InspectionPlan.RawData), over the in-memory server.
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using ServerConnection = Zenlelio.WELVIREL.PiWeb.Connection.Models.Connection;

namespace Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest
{
	public sealed class RawDataTargetEntity
	{
		private RawDataTargetEntity( Guid uuid )
		{
			Uuid = uuid;
		}

		public Guid Uuid { get; }

		public static RawDataTargetEntity CreateForPart( Guid uuid ) => new RawDataTargetEntity( uuid );

		public override bool Equals( object obj ) => obj is RawDataTargetEntity other && other.Uuid == Uuid;

		public override int GetHashCode() => Uuid.GetHashCode();
	}

	public sealed class RawDataInformation
	{
		public RawDataInformation( RawDataTargetEntity target, int key )
		{
			Target = target;
			Key = key;
		}

		public RawDataTargetEntity Target { get; }
		public int Key { get; }
		public string FileName { get; set; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData
{
	public sealed class RawDataEntry
	{
		public RawDataEntry( RawDataInformation info, byte[] data )
		{
			Info = info;
			Data = data;
		}

		public RawDataInformation Info { get; }
		public byte[] Data { get; }
	}

	public static class RawDataHelper
	{
		public static RawDataTargetEntity GetRawDataTargetEntity( IInspectionPlanEntity entity ) => RawDataTargetEntity.CreateForPart( entity.Uuid );

		public static RawDataEntry CreateRawDataEntry( byte[] data, RawDataInformation info ) => new RawDataEntry( info, data );
	}

	public sealed class RawDataModel
	{
		private readonly ServerConnection _Store;

		public RawDataModel( ServerConnection store )
		{
			_Store = store;
		}

		public Task<RawDataInformation[]> GetRawDataInfoAsync( RawDataTargetEntity target ) =>
			Task.FromResult( _Store.RawData.Where( e => e.Info.Target.Equals( target ) ).Select( e => e.Info ).ToArray() );

		public async Task<RawDataInformation> GetRawDataInfoAsync( RawDataTargetEntity target, string fileName ) =>
			( await GetRawDataInfoAsync( target ) ).FirstOrDefault( i => i.FileName == fileName );

		public Task<RawDataEntry> GetRawDataAsync( RawDataInformation info ) =>
			Task.FromResult( _Store.RawData.FirstOrDefault( e => e.Info.Target.Equals( info.Target ) && e.Info.Key == info.Key ) );

		/// <summary>Writes the entries: key -1 adds a new one with the next free key, another key replaces that entry.</summary>
		public Task WriteRawDataAsync( RawDataEntry[] entries )
		{
			foreach( var entry in entries )
			{
				var sameTarget = _Store.RawData.Where( e => e.Info.Target.Equals( entry.Info.Target ) ).ToArray();
				var key = entry.Info.Key >= 0 ? entry.Info.Key : sameTarget.Select( e => e.Info.Key + 1 ).DefaultIfEmpty( 0 ).Max();
				_Store.RawData.RemoveAll( e => e.Info.Target.Equals( entry.Info.Target ) && e.Info.Key == key );
				_Store.RawData.Add( new RawDataEntry( new RawDataInformation( entry.Info.Target, key ) { FileName = entry.Info.FileName }, entry.Data ) );
			}
			return Task.CompletedTask;
		}
	}
}
