// Stand-in for the maker's inspection plan entities (PiWeb.InspectionPlan): attribute values are kept as the typed objects they were stored as.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
	public interface IInspectionPlanEntity
	{
		PathInformation Path { get; }
		Guid Uuid { get; }
		InspectionPlanEntity Type { get; }
		object this[ ushort key ] { get; }
	}

	public sealed class SimpleInspectionPlanEntity : IInspectionPlanEntity
	{
		private readonly Dictionary<ushort, object> _Attributes = new Dictionary<ushort, object>();

		public SimpleInspectionPlanEntity( PathInformation path, InspectionPlanEntity type )
		{
			Path = path;
			Type = type;
		}

		public PathInformation Path { get; }
		public Guid Uuid { get; set; } = Guid.NewGuid();
		public InspectionPlanEntity Type { get; }

		public object this[ ushort key ]
		{
			get => _Attributes.TryGetValue( key, out var value ) ? value : null;
			set => _Attributes[ key ] = value;
		}

		public override string ToString() => Path.ToString();
	}

	public abstract class InspectionPlanBase
	{
		private readonly Dictionary<ushort, string> _Attributes = new Dictionary<ushort, string>();

		public PathInformation Path { get; set; }
		public Guid Uuid { get; set; }
		protected abstract InspectionPlanEntity Type { get; }

		public string this[ ushort key ]
		{
			get => _Attributes.TryGetValue( key, out var value ) ? value : null;
			set => _Attributes[ key ] = value;
		}

		/// <summary>Types the text values after the attribute definitions: numbers, dates, and catalog keys as the catalog's entries.</summary>
		public SimpleInspectionPlanEntity ToSimpleInspectionPlanEntity( Configuration configuration, CatalogCollection catalogs )
		{
			var entity = new SimpleInspectionPlanEntity( Path, Type ) { Uuid = Uuid };
			foreach( var attribute in _Attributes )
			{
				switch( configuration.GetDefinition( attribute.Key ) )
				{
					case CatalogAttributeDefinition catalogDefinition:
						var key = int.Parse( attribute.Value, CultureInfo.InvariantCulture );
						entity[ attribute.Key ] = catalogs.GetCatalogue( catalogDefinition.Key, configuration )?.CatalogEntries.FirstOrDefault( e => e.Key == key );
						break;
					case AttributeDefinition { Type: AttributeType.Integer }:
						entity[ attribute.Key ] = int.Parse( attribute.Value, CultureInfo.InvariantCulture );
						break;
					case AttributeDefinition { Type: AttributeType.Float }:
						entity[ attribute.Key ] = double.Parse( attribute.Value, CultureInfo.InvariantCulture );
						break;
					case AttributeDefinition { Type: AttributeType.DateTime }:
						entity[ attribute.Key ] = DateTime.Parse( attribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind );
						break;
					default:
						entity[ attribute.Key ] = attribute.Value;
						break;
				}
			}
			return entity;
		}
	}

	public sealed class InspectionPlanCharacteristic : InspectionPlanBase
	{
		protected override InspectionPlanEntity Type => InspectionPlanEntity.Characteristic;
	}
}
