// Stand-in for the maker's calendar week helpers (PiWeb.Common.DateTime).
using System;
using System.Globalization;

namespace Zenlelio.WELVIREL.PiWeb.Common.DateTime
{
	public static class DateTimeTools
	{
		/// <summary>00:00 of the culture's first day of the date's week.</summary>
		public static System.DateTime GetFirstDayOfWeek( System.DateTime date, CultureInfo culture ) =>
			date.Date.AddDays( -( ( 7 + ( date.DayOfWeek - culture.DateTimeFormat.FirstDayOfWeek ) ) % 7 ) );

		public static System.DateTime GetFirstDayOfNextWeek( System.DateTime date, CultureInfo culture ) => GetFirstDayOfWeek( date, culture ).AddDays( 7 );

		/// <summary>Applies the function to the instant in the zone's local time and returns the result as UTC.</summary>
		public static System.DateTime CallWithTimezone( Func<System.DateTime, CultureInfo, System.DateTime> function, System.DateTime instant, CultureInfo culture, TimeZoneInfo zone )
		{
			var utc = instant.Kind == DateTimeKind.Local ? instant.ToUniversalTime() : System.DateTime.SpecifyKind( instant, DateTimeKind.Utc );
			var local = TimeZoneInfo.ConvertTimeFromUtc( utc, zone );
			return TimeZoneInfo.ConvertTimeToUtc( System.DateTime.SpecifyKind( function( local, culture ), DateTimeKind.Unspecified ), zone );
		}
	}
}
