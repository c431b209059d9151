// Stand-in for the maker's inspection plan model (PiWeb.InspectionPlan) over the in-memory server of a Connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Backend.Internal.Common.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;
using ServerConnection = Zenlelio.WELVIREL.PiWeb.Connection.Models.Connection;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
	public enum EnumerationMode
	{
		Parts,
		Characteristics
	}

	public abstract class AbstractInspectionPlanModel
	{
		private protected readonly ServerConnection _Store;

		protected AbstractInspectionPlanModel( ServerConnection store )
		{
			_Store = store;
			Catalogs = new CatalogCollection( store.Catalogs );
			RawDataModel = new RawDataModel( store );
		}

		/// <summary>With history, <c>this[uuid, time]</c> gives the version that was current at that time.</summary>
		public bool UseHistory { get; set; }

		public Configuration Configuration => _Store.Configuration;
		public CatalogCollection Catalogs { get; }
		public RawDataModel RawDataModel { get; }
		public ServiceInformation ServiceInformation { get; } = new ServiceInformation();

		public IInspectionPlanEntity this[ PathInformation path ] => _Store.GetEntity( path );

		public IInspectionPlanEntity this[ Guid uuid ] => _Store.Entities.TryGetValue( uuid, out var versions ) ? versions[ versions.Count - 1 ].Entity : null;

		/// <summary>The version current at the time, or the first one for a time before it.</summary>
		public IInspectionPlanEntity this[ Guid uuid, DateTime time ]
		{
			get
			{
				if( !UseHistory || !_Store.Entities.TryGetValue( uuid, out var versions ) )
					return this[ uuid ];
				return versions.LastOrDefault( v => v.Time <= time ).Entity ?? versions[ 0 ].Entity;
			}
		}

		public IEnumerable<IInspectionPlanEntity> GetChildren( PathInformation path ) =>
			_Store.CurrentEntities.Where( e => e.Path.Any() && e.Path.ParentPath.Equals( path ) ).ToArray();

		public IEnumerable<IInspectionPlanEntity> EnumerateDescendants( PathInformation path, EnumerationMode mode, bool skipStart, bool childrenOnly )
		{
			var start = this[ path ];
			var entities = childrenOnly ? GetChildren( path ) : GetChildren( path ).SelectMany( child => EnumerateDescendants( child.Path, mode, false, false ) );
			if( start != null && !skipStart )
				entities = entities.Prepend( start );
			return entities.Where( e => ( e.Type == InspectionPlanEntity.Characteristic ) == ( mode == EnumerationMode.Characteristics ) );
		}

		/// <summary>The history is kept in memory with the entities, so there is nothing to fetch.</summary>
		public void FetchHistory( IEnumerable<PathInformation> paths )
		{
		}

		public LookupService CreateLookupService() => new LookupService( this );
	}

	public sealed class WritableInspectionPlanModel : AbstractInspectionPlanModel
	{
		public WritableInspectionPlanModel( ServerConnection connection ) : base( connection )
		{
		}

		public ServerConnection Connection => _Store;

		public IQualityDatabaseFactory QualityDatabaseFactory { get; } = new QualityDatabaseFactory();

		/// <summary>Adds the entity; one with a Uuid that exists replaces it, and the old one stays as an earlier version.</summary>
		public Task Add( IInspectionPlanEntity entity ) => AddRange( new[] { entity } );

		public Task AddRange( IEnumerable<IInspectionPlanEntity> entities )
		{
			foreach( var entity in entities )
				_Store.AddEntity( entity );
			return Task.CompletedTask;
		}
	}

	public sealed class LookupService
	{
		private readonly AbstractInspectionPlanModel _Model;

		public LookupService( AbstractInspectionPlanModel model )
		{
			_Model = model;
		}

		/// <summary>The part that holds the entity; for a part, the part itself.</summary>
		public IInspectionPlanEntity GetParentPart( IInspectionPlanEntity entity )
		{
			var path = entity.Path;
			while( path.Any() && _Model[ path ]?.Type == InspectionPlanEntity.Characteristic )
				path = path.ParentPath;
			return _Model[ path ];
		}

		/// <summary>The characteristics a calculated characteristic depends on: none, as the stand-in server knows no calculated characteristics.</summary>
		public IEnumerable<IInspectionPlanEntity> GetDependentCharacteristics( IInspectionPlanEntity characteristic ) => Enumerable.Empty<IInspectionPlanEntity>();
	}

	public sealed class CatalogCollection
	{
		private readonly Catalog[] _Catalogs;

		public CatalogCollection( Catalog[] catalogs )
		{
			_Catalogs = catalogs;
		}

		public Catalog GetCatalogue( ushort key, Configuration configuration ) =>
			configuration.GetDefinition( key ) is CatalogAttributeDefinition definition ? _Catalogs.FirstOrDefault( c => c.Uuid == definition.Catalog ) : null;
	}

	public sealed class ServiceInformation
	{
		public Edition Edition => Edition.Enterprise;
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Backend.Internal.Common.DataService.Rest
{
	public enum Edition
	{
		Basic,
		Enterprise
	}
}
