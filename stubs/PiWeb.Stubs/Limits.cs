// Stand-in for the maker's metrology limits (Common, PiWeb.Metrology.*, NGPS.Data.Qdb.InspectionPlanService): limits read from characteristic attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using Common;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;

namespace Common
{
	/// <summary>A lower and an upper limit; a missing side is open.</summary>
	public struct Tolerance
	{
		public Tolerance( double? lowerTol, double? upperTol )
		{
			LowerTol = lowerTol;
			UpperTol = upperTol;
		}

		public double? LowerTol { get; }
		public double? UpperTol { get; }
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Metrology.Configuration
{
	public enum WellKnownToleranceLimits
	{
		Tolerance,
		Warning,
		Scrap
	}

	/// <summary>Names the characteristic attributes that hold the lower and upper side of each limit.</summary>
	public sealed class ToleranceLimitsConfiguration
	{
		public const ushort NaturalLowerBoundaryKey = 2120;
		public const ushort NaturalUpperBoundaryKey = 2121;

		private readonly Dictionary<WellKnownToleranceLimits, (ushort Lower, ushort Upper)> _Keys = new Dictionary<WellKnownToleranceLimits, (ushort, ushort)>
		{
			[ WellKnownToleranceLimits.Tolerance ] = ( 2110, 2111 ),
			[ WellKnownToleranceLimits.Warning ] = ( 2112, 2113 ),
			[ WellKnownToleranceLimits.Scrap ] = ( 2114, 2115 )
		};

		public (ushort Lower, ushort Upper) GetKeys( WellKnownToleranceLimits limit ) => _Keys[ limit ];
	}
}

namespace Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService
{
	public sealed class InspectionPlanEntityAttributeValueProvider
	{
		private readonly IInspectionPlanEntity _Entity;

		public InspectionPlanEntityAttributeValueProvider( IInspectionPlanEntity entity )
		{
			_Entity = entity;
		}

		public double? GetNumber( ushort key )
		{
			var value = _Entity[ key ];
			return value == null ? null : value is CatalogEntry entry ? entry.Key : Convert.ToDouble( value, CultureInfo.InvariantCulture );
		}
	}
}

namespace Zenlelio.WELVIREL.PiWeb.Metrology.Limits
{
	public interface ILimitProvider
	{
		Tolerance GetLimit( WellKnownToleranceLimits limit, ToleranceLimitsConfiguration configuration );
		bool IsLowerBoundaryNatural();
		bool IsUpperBoundaryNatural();
	}

	public sealed class LimitProvider : ILimitProvider
	{
		private readonly InspectionPlanEntityAttributeValueProvider _Values;

		public LimitProvider( InspectionPlanEntityAttributeValueProvider values )
		{
			_Values = values;
		}

		public Tolerance GetLimit( WellKnownToleranceLimits limit, ToleranceLimitsConfiguration configuration )
		{
			var keys = configuration.GetKeys( limit );
			return new Tolerance( _Values.GetNumber( keys.Lower ), _Values.GetNumber( keys.Upper ) );
		}

		public bool IsLowerBoundaryNatural() => _Values.GetNumber( ToleranceLimitsConfiguration.NaturalLowerBoundaryKey ) > 0;

		public bool IsUpperBoundaryNatural() => _Values.GetNumber( ToleranceLimitsConfiguration.NaturalUpperBoundaryKey ) > 0;
	}

	public static class LimitAlgorithms
	{
		public static bool ValueIsOutOfLimit( double value, Tolerance limit ) => value < limit.LowerTol || value > limit.UpperTol;

		/// <summary>The limit without its natural sides: a natural boundary is not checked.</summary>
		public static Tolerance GetNaturalBoundedLimit( Tolerance limit, bool lowerIsNatural, bool upperIsNatural ) =>
			new Tolerance( lowerIsNatural ? null : limit.LowerTol, upperIsNatural ? null : limit.UpperTol );
	}
}
