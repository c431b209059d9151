// Stand-in for the maker's filter conditions and write actions (NGPS.Data.Qdb), with the attribute comparison the server's search uses too.
using System;
using System.Globalization;
using System.Xml;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb
{
	public abstract class ConditionDescription
	{
		/// <summary>Converts a condition read from a file of the given version to the current form; this stand-in knows no older form.</summary>
		public static ConditionDescription ConvertTo56( ConditionDescription condition, Version version ) => condition;
	}

	public sealed class AttributeConditionDescription : ConditionDescription
	{
		public AttributeConditionDescription( AbstractAttributeDefinition definition, Operation operation, string value )
		{
			Definition = definition;
			Operation = operation;
			Value = value;
		}

		public AbstractAttributeDefinition Definition { get; }
		public Operation Operation { get; }
		public string Value { get; }

		public string GetValue2QdbQuery( bool localTime )
		{
			if( Definition is AttributeDefinition { Type: AttributeType.DateTime } )
			{
				var time = AttributeComparer.ToUniversalTime( XmlConvert.ToDateTime( Value, XmlDateTimeSerializationMode.RoundtripKind ) );
				return XmlConvert.ToString( localTime ? time.ToLocalTime() : time, XmlDateTimeSerializationMode.RoundtripKind );
			}
			return Value;
		}

		public void Serialize( IWritableNode node )
		{
			node.WriteIntegerElement( "Key", Definition.Key );
			node.WriteStringElement( "Description", Definition.Description );
			node.WriteStringElement( "Operation", Operation.ToString() );
			node.WriteStringElement( "Value", Value );
		}

		public static object Deserialize( IReadableNode node )
		{
			ushort key = 0;
			string description = null, value = null;
			var operation = Operation.Equal;
			foreach( var child in node.ReadNodes() )
			{
				switch( child.Name )
				{
					case "Key": key = (ushort)child.ReadIntegerElement(); break;
					case "Description": description = child.ReadStringElement(); break;
					case "Operation": operation = Enum.Parse<Operation>( child.ReadStringElement() ); break;
					case "Value": value = child.ReadStringElement(); break;
				}
			}
			return new AttributeConditionDescription( new AttributeDefinition( key, description, AttributeType.AlphaNumeric ), operation, value );
		}

		public bool IsValid( object attributeValue ) => AttributeComparer.Matches( attributeValue, Operation, Value );

		public override bool Equals( object obj ) => obj is AttributeConditionDescription other && other.Definition?.Key == Definition?.Key && other.Operation == Operation && other.Value == Value;

		public override int GetHashCode() => ( Definition?.Key ?? 0 ) ^ Operation.GetHashCode() ^ ( Value?.GetHashCode() ?? 0 );
	}

	public sealed class WriteAttributeAction : IExtendedSerializable
	{
		public WriteAttributeAction()
		{
		}

		public WriteAttributeAction( ushort key, bool isExpression, object value )
		{
			Key = key;
			IsExpression = isExpression;
			Value = value;
		}

		public ushort Key { get; private set; }
		public bool IsExpression { get; private set; }
		public object Value { get; private set; }

		public override bool Equals( object obj ) => obj is WriteAttributeAction other && other.Key == Key && other.IsExpression == IsExpression && other.Value?.ToString() == Value?.ToString();

		public override int GetHashCode() => Key ^ IsExpression.GetHashCode() ^ ( Value?.ToString().GetHashCode() ?? 0 );

		public void Serialize( IWritableNode node )
		{
			node.WriteIntegerElement( "Key", Key );
			node.WriteBooleanElement( "IsExpression", IsExpression );
			node.WriteStringElement( "Value", Value?.ToString() );
		}

		public bool Deserialize( IReadableNode node )
		{
			switch( node.Name )
			{
				case "Key": Key = (ushort)node.ReadIntegerElement(); return true;
				case "IsExpression": IsExpression = node.ReadBooleanElement(); return true;
				case "Value": Value = node.ReadStringElement(); return true;
				default: return false;
			}
		}

		public void BeginDeserialization( Version version )
		{
		}

		public void EndDeserialization( Version version )
		{
		}
	}

	/// <summary>Compares a stored attribute value with the text of a condition: as dates, numbers, catalog keys or text, after the stored value's type.</summary>
	public static class AttributeComparer
	{
		public static bool Matches( object value, Operation operation, string conditionValue )
		{
			int result;
			switch( value )
			{
				case DateTime time:
					result = ToUniversalTime( time ).CompareTo( ToUniversalTime( XmlConvert.ToDateTime( conditionValue, XmlDateTimeSerializationMode.RoundtripKind ) ) );
					break;
				case CatalogEntry entry:
					result = entry.Key.CompareTo( int.Parse( conditionValue, CultureInfo.InvariantCulture ) );
					break;
				case null:
				case string _:
					result = string.CompareOrdinal( (string)value ?? "", conditionValue ?? "" );
					break;
				default:
					result = Convert.ToDouble( value, CultureInfo.InvariantCulture ).CompareTo( double.Parse( conditionValue, CultureInfo.InvariantCulture ) );
					break;
			}

			switch( operation )
			{
				case Operation.Equal: return result == 0;
				case Operation.NotEqual: return result != 0;
				case Operation.GreaterThan: return result > 0;
				case Operation.GreaterThanOrEqual: return result >= 0;
				case Operation.LessThan: return result < 0;
				default: return result <= 0;
			}
		}

		public static DateTime ToUniversalTime( DateTime time ) => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind( time, DateTimeKind.Utc );
	}
}
