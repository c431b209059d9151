// Stand-in for a PiWeb server: one in-memory store per Connection holding the inspection plan with its history, the measurements and the raw data.
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;

namespace Zenlelio.WELVIREL.PiWeb.Connection.Models
{
	public sealed class Connection
	{
		public Connection( Configuration configuration, params Catalog[] catalogs )
		{
			Configuration = configuration;
			Catalogs = catalogs;
			AddEntity( new SimpleInspectionPlanEntity( new PathInformation( Array.Empty<PathElement>() ), InspectionPlanEntity.Part ) );
		}

		public Configuration Configuration { get; }
		public Catalog[] Catalogs { get; }

		/// <summary>Every version of every entity, oldest first, with the time it was stored.</summary>
		internal Dictionary<Guid, List<(DateTime Time, IInspectionPlanEntity Entity)>> Entities { get; } = new Dictionary<Guid, List<(DateTime, IInspectionPlanEntity)>>();

		internal List<DataMeasurement> Measurements { get; } = new List<DataMeasurement>();

		internal List<RawDataEntry> RawData { get; } = new List<RawDataEntry>();

		internal IEnumerable<IInspectionPlanEntity> CurrentEntities => Entities.Values.Select( versions => versions[ versions.Count - 1 ].Entity );

		internal void AddEntity( IInspectionPlanEntity entity )
		{
			if( !Entities.TryGetValue( entity.Uuid, out var versions ) )
				Entities.Add( entity.Uuid, versions = new List<(DateTime, IInspectionPlanEntity)>() );
			versions.Add( ( DateTime.UtcNow, entity ) );
		}

		internal IInspectionPlanEntity GetEntity( PathInformation path ) => CurrentEntities.FirstOrDefault( e => e.Path.Equals( path ) );

		/// <summary>The parts below the path (and the part itself), or all parts for a null path.</summary>
		internal HashSet<Guid> GetPartUuids( PathInformation path, bool deep )
		{
			var parts = CurrentEntities.Where( e => e.Type != InspectionPlanEntity.Characteristic );
			if( path != null )
				parts = parts.Where( e => e.Path.Equals( path ) || deep && e.Path.Take( path.Count() ).SequenceEqual( path ) );
			return new HashSet<Guid>( parts.Select( e => e.Uuid ) );
		}
	}
}
