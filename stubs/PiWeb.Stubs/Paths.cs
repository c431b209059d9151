// Stand-in for the PiWeb API's inspection plan paths (PathInformation, PathElement, InspectionPlanEntity).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
	public enum InspectionPlanEntity
	{
		Part,
		Characteristic,
		Folder
	}

	public sealed class PathElement
	{
		public PathElement( InspectionPlanEntity type, string value )
		{
			Type = type;
			Value = value;
		}

		public InspectionPlanEntity Type { get; }
		public string Value { get; }

		public override bool Equals( object obj ) => obj is PathElement other && other.Type == Type && other.Value == Value;
		public override int GetHashCode() => Type.GetHashCode() ^ ( Value?.GetHashCode() ?? 0 );
	}

	public sealed class PathInformation : IEnumerable<PathElement>
	{
		private readonly PathElement[] _Elements;

		public PathInformation( IEnumerable<PathElement> elements )
		{
			_Elements = elements.ToArray();
		}

		public string Name => _Elements.Length == 0 ? "" : _Elements[ _Elements.Length - 1 ].Value;

		public PathInformation ParentPath => new PathInformation( _Elements.Take( _Elements.Length - 1 ) );

		public static PathInformation Combine( PathInformation path, PathInformation subPath ) => new PathInformation( path.Concat( subPath ) );

		public static PathInformation Combine( PathInformation path, PathElement element ) => new PathInformation( path.Append( element ) );

		public string ToStringWithoutRoot() => string.Join( "/", _Elements.Select( e => e.Value ) );

		public override string ToString() => "/" + ToStringWithoutRoot();

		public override bool Equals( object obj ) => obj is PathInformation other && _Elements.SequenceEqual( other._Elements );

		public override int GetHashCode() => _Elements.Aggregate( 17, ( hash, element ) => hash * 31 + element.GetHashCode() );

		public IEnumerator<PathElement> GetEnumerator() => ( (IEnumerable<PathElement>)_Elements ).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
