// Plain stand-ins for the maker's calculated characteristics: the stand-in server has none, so none is calculated and none depends on others.
using System.Collections.Generic;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService.DataSourceIntegration
{
	public static class CalculatedCharacteristicExtensions
	{
		public static bool IsCalculatedCharacteristic( this IInspectionPlanEntity entity ) => false;
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.DataSource
{
	public static class LookupServiceAdapter
	{
		public static LookupService CreateLookupService( AbstractInspectionPlanModel model ) => model.CreateLookupService();
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.Controls.Wpf.Viewmodels
{
	public static class MeasurementValuesViewModel
	{
		/// <summary>Adds the values of calculated characteristics to the measurements: there are none in the stand-in.</summary>
		public static void AddCalculatedValues( List<DataMeasurement> measurements, AbstractInspectionPlanModel model, bool includeDependencies )
		{
		}
	}
}
