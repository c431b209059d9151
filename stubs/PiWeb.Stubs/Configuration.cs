// Stand-in for the PiWeb API's attribute configuration and catalogs (PiWeb.Api.DataService.Rest).
using System;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
	public enum Entity
	{
		Part,
		Characteristic,
		Measurement,
		Value
	}

	public enum AttributeType
	{
		AlphaNumeric,
		Integer,
		Float,
		DateTime
	}

	public abstract class AbstractAttributeDefinition
	{
		protected AbstractAttributeDefinition( ushort key, string description )
		{
			Key = key;
			Description = description;
		}

		public ushort Key { get; }
		public string Description { get; }
	}

	public sealed class AttributeDefinition : AbstractAttributeDefinition
	{
		public AttributeDefinition( ushort key, string description, AttributeType type ) : base( key, description )
		{
			Type = type;
		}

		public AttributeType Type { get; }
	}

	public sealed class CatalogAttributeDefinition : AbstractAttributeDefinition
	{
		public CatalogAttributeDefinition( ushort key, string description, Guid catalog ) : base( key, description )
		{
			Catalog = catalog;
		}

		public Guid Catalog { get; }
	}

	public sealed class Configuration
	{
		public Configuration( AbstractAttributeDefinition[] characteristicAttributes, AbstractAttributeDefinition[] measurementAttributes )
		{
			CharacteristicAttributes = characteristicAttributes;
			MeasurementAttributes = measurementAttributes;
		}

		public AbstractAttributeDefinition[] CharacteristicAttributes { get; }
		public AbstractAttributeDefinition[] MeasurementAttributes { get; }

		public bool IsCharacteristicKey( ushort key ) => CharacteristicAttributes.Any( d => d.Key == key );

		/// <summary>Characteristic for a characteristic attribute, Value for a measurement attribute (as the callers read it), else null.</summary>
		public Entity? GetTypeForKey( ushort key )
		{
			if( IsCharacteristicKey( key ) )
				return Entity.Characteristic;
			return MeasurementAttributes.Any( d => d.Key == key ) ? Entity.Value : null;
		}

		public AbstractAttributeDefinition GetDefinition( ushort key ) => CharacteristicAttributes.Concat( MeasurementAttributes ).FirstOrDefault( d => d.Key == key );
	}

	public sealed class CatalogEntry
	{
		public CatalogEntry( int key, string value )
		{
			Key = key;
			Value = value;
		}

		public int Key { get; }
		public string Value { get; }

		public override string ToString() => Value;
	}

	public sealed class Catalog
	{
		public Catalog( Guid uuid, params CatalogEntry[] catalogEntries )
		{
			Uuid = uuid;
			CatalogEntries = catalogEntries;
		}

		public Guid Uuid { get; }
		public CatalogEntry[] CatalogEntries { get; }
	}
}
