using System;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Common.DateTime;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	/// <summary>
	/// The system variables that the write actions of generated measurements can use.
	/// </summary>
	public static class DataAggregationSystemVars
	{
		/// <summary>The attribute of the measurement being copied, or nothing.</summary>
		public static object CurrentMeasurementAttribute(MeasurementUserData data, ushort key)
		{
			return data.Measurement?.Attributes.FirstOrDefault(attribute => attribute.Key == key)?.Value;
		}

		/// <summary>The start of the week being filled minus the start of the copied measurement's own week.</summary>
		public static TimeSpan OriginalMeasurementDateDifference(MeasurementUserData data)
		{
			var measurementWeekStart = DateTimeTools.CallWithTimezone(DateTimeTools.GetFirstDayOfWeek, data.Measurement.TimeOrMinDate, data.Culture, data.TimeZone);
			return data.WeekStart - measurementWeekStart;
		}
	}
}
