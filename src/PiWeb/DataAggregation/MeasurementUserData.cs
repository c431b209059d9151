using System;
using System.Globalization;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	/// <summary>
	/// The data that the system variables of a write action read: the measurement being copied into an empty calendar week, and that week.
	/// </summary>
	public class MeasurementUserData
	{
		public MeasurementUserData(AbstractInspectionPlanModel inspectionPlanModel)
		{
			InspectionPlanModel = inspectionPlanModel ?? throw new ArgumentNullException(nameof(inspectionPlanModel));
		}

		public MeasurementUserData(DataMeasurement measurement, AbstractInspectionPlanModel inspectionPlanModel, DateTime weekStart, TimeZoneInfo timeZone, CultureInfo culture)
			: this(inspectionPlanModel)
		{
			Measurement = measurement ?? throw new ArgumentNullException(nameof(measurement));
			WeekStart = weekStart;
			TimeZone = timeZone;
			Culture = culture;
		}

		public AbstractInspectionPlanModel InspectionPlanModel { get; }

		public DataMeasurement Measurement { get; }

		/// <summary>Start of the calendar week being filled.</summary>
		public DateTime WeekStart { get; }

		public TimeZoneInfo TimeZone { get; }

		public CultureInfo Culture { get; }
	}
}
