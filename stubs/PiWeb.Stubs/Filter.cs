// Stand-in for the maker's inspection plan filter chain (NGPS.Data.Qdb.InspectionPlan.Filter).
using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlan.Filter
{
	public interface IFilterChainEntry<in T>
	{
		bool IsValid( T item );
	}

	/// <summary>Holds an item valid when all its entries hold it valid.</summary>
	public sealed class AndFilterChain<T>
	{
		public List<IFilterChainEntry<T>> Entries { get; } = new List<IFilterChainEntry<T>>();

		public void BeginFilterOperation()
		{
		}

		public void EndFilterOperation()
		{
		}

		public bool IsValid( T item ) => Entries.All( entry => entry.IsValid( item ) );
	}

	public static class FilterChainHelper
	{
		public static IEnumerable<IFilterChainEntry<IInspectionPlanEntity>> BuildAttributeConditionFilterChain( AttributeConditionDescription condition )
		{
			yield return new AttributeConditionEntry( condition );
		}

		private sealed class AttributeConditionEntry : IFilterChainEntry<IInspectionPlanEntity>
		{
			private readonly AttributeConditionDescription _Condition;

			public AttributeConditionEntry( AttributeConditionDescription condition )
			{
				_Condition = condition;
			}

			public bool IsValid( IInspectionPlanEntity entity ) => _Condition.IsValid( entity[ _Condition.Definition.Key ] );
		}
	}
}
