/*
 * Builds the context for evaluating data aggregation expressions: a standard system-variable
 * collection with the statics of DataAggregationSystemVars added, and user data that wraps the
 * given inspection plan model.
 */
using System;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables;
using Zenlelio.WELVIREL.Globals.SystemExpressions.Semantics.SystemVariables.Dynamics;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	public class DataAggregationContext : ISystemVarCollectionProvider
	{
		public DataAggregationContext(AbstractInspectionPlanModel inspectionPlanModel)
		{
			if (inspectionPlanModel == null)
				throw new ArgumentNullException("inspectionPlanModel");

			var systemVariables = SystemVarCollectionHelper.CreateStandardCollection();
			// The parser works on the collection created just above, so the aggregation variables
			// sit beside the standard ones before the collection is exposed.
			new SystemVarParser(systemVariables).IncludeStatics(typeof(DataAggregationSystemVars));

			SystemVariables = systemVariables;
			UserData = new MeasurementUserData(inspectionPlanModel);
		}

		public ISystemVarCollection SystemVariables { get; }

		public object UserData { get; }
	}
}
