// Stand-in for the maker's XML serialization (PiWeb.Serialization.Xml): plain XML through System.Xml.Linq.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Serialization.Xml
{
	public interface IExtendedSerializable
	{
		void Serialize( IWritableNode node );
		bool Deserialize( IReadableNode node );
		void BeginDeserialization( Version version );
		void EndDeserialization( Version version );
	}

	public interface IWritableNode : IDisposable
	{
		void PushNode( string name );
		void PopNode();
		void WriteString( string value );
		void WriteStringElement( string name, string value );
		void WriteIntegerElement( string name, long value );
		void WriteBooleanElement( string name, bool value );
		void WriteEnumAttribute<T>( string name, T value ) where T : Enum;
		void WriteResource( IExtendedSerializable resource );
	}

	public interface IReadableNode
	{
		string Name { get; }
		Version Version { get; }
		DeserializationContext Context { get; }
		string ReadStringElement();
		long ReadIntegerElement();
		bool ReadBooleanElement();
		T ReadEnumAttribute<T>( string name ) where T : struct, Enum;
		IEnumerable<IReadableNode> ReadNodes();
		IEnumerable<IReadableNode> ReadNodes( string name );
		void Deserialize( IExtendedSerializable target );
		T ReadResource<T>() where T : IExtendedSerializable, new();
	}

	public sealed class DeserializationContext
	{
		public Version Version { get; private set; }

		public void SetVersion( Version version )
		{
			Version = version;
		}
	}

	public static class Serializer
	{
		public static IWritableNode CreateXmlStreamSerializer( Stream stream )
		{
			return new XmlWritableNode( stream );
		}
	}

	public static class Deserializer
	{
		public static IReadableNode CreateXmlStreamDeserializer( Stream stream )
		{
			return new XmlReadableNode( XDocument.Load( stream ).Root, new DeserializationContext() );
		}
	}

	public static class InMemorySnapshot
	{
		public static T Clone<T>( T source ) where T : IExtendedSerializable
		{
			var stream = new MemoryStream();
			using( var writer = Serializer.CreateXmlStreamSerializer( stream ) )
			{
				writer.PushNode( "Snapshot" );
				source.Serialize( writer );
				writer.PopNode();
			}

			var copy = (T)Activator.CreateInstance( source.GetType() );
			stream.Position = 0;
			Deserializer.CreateXmlStreamDeserializer( stream ).Deserialize( copy );
			return copy;
		}

		public static T Clone<T>( this IExtendedSerializable source ) where T : IExtendedSerializable
		{
			return (T)Clone( source );
		}
	}

	internal sealed class XmlWritableNode : IWritableNode
	{
		private readonly Stream _Stream;
		private readonly XDocument _Document = new XDocument();
		private XContainer _Current;

		public XmlWritableNode( Stream stream )
		{
			_Stream = stream;
			_Current = _Document;
		}

		public void PushNode( string name )
		{
			var element = new XElement( name );
			_Current.Add( element );
			_Current = element;
		}

		public void PopNode()
		{
			_Current = _Current.Parent ?? (XContainer)_Document;
		}

		public void WriteString( string value )
		{
			_Current.Add( new XText( value ?? "" ) );
		}

		public void WriteStringElement( string name, string value )
		{
			_Current.Add( new XElement( name, value ?? "" ) );
		}

		public void WriteIntegerElement( string name, long value )
		{
			WriteStringElement( name, value.ToString( CultureInfo.InvariantCulture ) );
		}

		public void WriteBooleanElement( string name, bool value )
		{
			WriteStringElement( name, value ? "true" : "false" );
		}

		public void WriteEnumAttribute<T>( string name, T value ) where T : Enum
		{
			( (XElement)_Current ).SetAttributeValue( name, value.ToString() );
		}

		public void WriteResource( IExtendedSerializable resource )
		{
			resource.Serialize( this );
		}

		public void Dispose()
		{
			_Document.Save( _Stream );
		}
	}

	internal sealed class XmlReadableNode : IReadableNode
	{
		private readonly XElement _Element;

		public XmlReadableNode( XElement element, DeserializationContext context )
		{
			_Element = element;
			Context = context;
		}

		public string Name => _Element.Name.LocalName;
		public Version Version => Context.Version;
		public DeserializationContext Context { get; }

		public string ReadStringElement() => _Element.Value;
		public long ReadIntegerElement() => long.Parse( _Element.Value, CultureInfo.InvariantCulture );
		public bool ReadBooleanElement() => bool.Parse( _Element.Value );
		public T ReadEnumAttribute<T>( string name ) where T : struct, Enum => Enum.Parse<T>( (string)_Element.Attribute( name ) );

		public IEnumerable<IReadableNode> ReadNodes() => _Element.Elements().Select( e => new XmlReadableNode( e, Context ) ).ToArray();
		public IEnumerable<IReadableNode> ReadNodes( string name ) => _Element.Elements( name ).Select( e => new XmlReadableNode( e, Context ) ).ToArray();

		public void Deserialize( IExtendedSerializable target )
		{
			target.BeginDeserialization( Version );
			foreach( var child in ReadNodes() )
				target.Deserialize( child );
			target.EndDeserialization( Version );
		}

		public T ReadResource<T>() where T : IExtendedSerializable, new()
		{
			var resource = new T();
			Deserialize( resource );
			return resource;
		}
	}
}
