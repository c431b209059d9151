// Stand-in for the maker's ResourceHelper (PiWeb.Common.Localization): reads the resources named after a type.
using System;
using System.Globalization;
using System.Resources;

namespace Zenlelio.WELVIREL.PiWeb.Common.Localization
{
	public static class ResourceHelper
	{
		public static string Get<T>( string key ) => Get( typeof( T ), key );

		public static string Get( Type type, string key ) => new ResourceManager( type ).GetString( key, CultureInfo.CurrentUICulture );

		public static string Format<T>( string key, params object[] args ) => Format( typeof( T ), key, args );

		public static string Format( Type type, string key, params object[] args ) => string.Format( CultureInfo.CurrentCulture, Get( type, key ), args );
	}
}
