// Stand-in for the PiWeb API's measurement data objects, filters and search conditions (PiWeb.Api.DataService.Rest).
using System;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
	public sealed class Attribute
	{
		public Attribute( ushort key, object value )
		{
			Key = key;
			Value = value;
		}

		public ushort Key { get; }
		public object Value { get; }
	}

	public class SimpleMeasurement
	{
		public Guid Uuid { get; set; }
		public Guid PartUuid { get; set; }
		public DateTime LastModified { get; set; }
		public object Status { get; set; }
		public Attribute[] Attributes { get; set; } = Array.Empty<Attribute>();

		public DateTime? Time
		{
			get => Attributes.FirstOrDefault( a => a.Key == 4 )?.Value as DateTime?;
			set => SetAttribute( new Attribute( 4, value ) );
		}

		public DateTime TimeOrMinDate => Time ?? DateTime.MinValue;

		public void SetAttribute( Attribute attribute )
		{
			Attributes = Attributes.Where( a => a.Key != attribute.Key ).Append( attribute ).ToArray();
		}

		public void SetAttribute( ushort key, string value )
		{
			SetAttribute( new Attribute( key, value ) );
		}
	}

	public sealed class DataMeasurement : SimpleMeasurement
	{
		public DataCharacteristic[] Characteristics { get; set; } = Array.Empty<DataCharacteristic>();
	}

	public sealed class DataCharacteristic
	{
		public Guid Uuid { get; set; }
		public DataValue Value { get; set; }
	}

	public sealed class DataValue
	{
		public DataValue( double measuredValue )
		{
			MeasuredValue = measuredValue;
		}

		public double? MeasuredValue { get; }
	}

	public enum Operation
	{
		Equal,
		NotEqual,
		GreaterThan,
		GreaterThanOrEqual,
		LessThan,
		LessThanOrEqual
	}

	public enum OrderDirection
	{
		Asc,
		Desc
	}

	public sealed class Order
	{
		public Order( ushort attribute, OrderDirection direction, Entity entity )
		{
			Attribute = attribute;
			Direction = direction;
			Entity = entity;
		}

		public ushort Attribute { get; }
		public OrderDirection Direction { get; }
		public Entity Entity { get; }
	}

	public enum AllAttributeSelection
	{
		All,
		None
	}

	public sealed class AttributeSelector
	{
		public AttributeSelector( AllAttributeSelection selection )
		{
			Attributes = selection == AllAttributeSelection.All ? null : Array.Empty<ushort>();
		}

		public AttributeSelector( params ushort[] attributes )
		{
			Attributes = attributes;
		}

		/// <summary>The selected keys, or null for all.</summary>
		public ushort[] Attributes { get; }
	}

	public abstract class GenericSearchCondition
	{
	}

	public sealed class GenericSearchAttributeCondition : GenericSearchCondition
	{
		public ushort Attribute { get; set; }
		public Operation Operation { get; set; }
		public string Value { get; set; }
	}

	public sealed class GenericSearchAnd : GenericSearchCondition
	{
		public GenericSearchAnd( GenericSearchCondition[] conditions )
		{
			Conditions = conditions;
		}

		public GenericSearchCondition[] Conditions { get; }
	}

	public class MeasurementFilterAttributes
	{
		public GenericSearchCondition SearchCondition { get; set; }
		public Order[] OrderBy { get; set; }
		public AttributeSelector RequestedMeasurementAttributes { get; set; }
		public bool Deep { get; set; }
		public int LimitResult { get; set; } = -1;
	}

	public sealed class MeasurementValueFilterAttributes : MeasurementFilterAttributes
	{
		public AttributeSelector RequestedValueAttributes { get; set; }
		public Guid[] MeasurementUuids { get; set; }
		public Guid[] CharacteristicsUuidList { get; set; }
	}
}
