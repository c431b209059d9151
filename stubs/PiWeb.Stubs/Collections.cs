// Stand-in for the maker's collection helpers (PiWeb.Common.Collections, PiWeb.Common.Comparer).
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Common.Collections
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<T> FilterNull<T>( this IEnumerable<T> source ) where T : class => source.Where( item => item != null );

		public static bool IsEmpty<T>( this IEnumerable<T> source ) => !source.Any();
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Common.Comparer
{
	public static class EnumerableComparer
	{
		public static bool SetEquals<T>( this IEnumerable<T> source, IEnumerable<T> other ) => new HashSet<T>( source ).SetEquals( other );

		public static int CalculateOrderIndependentEnumerableHashCode<T>( this IEnumerable<T> source ) => source.Aggregate( 0, ( hash, item ) => hash ^ ( item?.GetHashCode() ?? 0 ) );
	}
}
