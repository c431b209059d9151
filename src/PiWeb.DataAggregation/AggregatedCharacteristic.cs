/*
 * Counts, for one inspection plan entity, how many groups of measured characteristics fall into
 * the scrap, tolerance, warning and ok classes, and into bands beyond the tolerance. The counts
 * are written back as a new measurement. The constructor seeds the counters. Aggregate resets and
 * refills them from Values, using limits the model gives for the measurement's time.
 * ToDataMeasurement turns Count and the counters into characteristic values under ParentEntity, so
 * it only shows results after Aggregate has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Zenlelio.WELVIREL.NGPS.Data.Qdb.InspectionPlanService;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Metrology.Configuration;
using Zenlelio.WELVIREL.PiWeb.Metrology.Limits;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	public class AggregatedCharacteristic
	{
		public AggregatedCharacteristic( IInspectionPlanEntity parent, List<IEnumerable<DataCharacteristic>> values, int countOfCharacteristics )
		{
			ParentEntity = parent;
			Values = values;
			Count = countOfCharacteristics;
			// Every name except CountPathName gets a counter starting at zero; a duplicate name in
			// the list would make Add throw.
			CountedValues = new Dictionary<string, int>( DataAggregation.CharacteristicPathNameList.Count );
			foreach( var name in DataAggregation.CharacteristicPathNameList.Where( name => name != DataAggregation.CountPathName ) )
			{
				CountedValues.Add( name, 0 );
			}
		}

		public IInspectionPlanEntity ParentEntity { get; }

		public List<IEnumerable<DataCharacteristic>> Values { get; }

		public int Count { get; }

		public Dictionary<string, int> CountedValues { get; }

		public void Aggregate( AbstractInspectionPlanModel model, ToleranceLimitsConfiguration toleranceLimitsConfiguration, DataMeasurement m )
		{
			// The keys are copied first so the dictionary is not written while its key collection
			// is enumerated; counts from an earlier call are cleared.
			foreach( var name in CountedValues.Keys.ToArray() )
			{
				CountedValues[ name ] = 0;
			}

			foreach( var characteristics in Values )
			{
				bool ok = false;
				bool warning = false;
				bool tolerance = false;
				bool scrap = false;
				bool greaterTolPlus20 = false;
				bool lessTolPlus20 = false;
				bool lessTolPlus15 = false;
				bool lessTolPlus10 = false;
				foreach( var c in characteristics )
				{
					// Characteristics with no plan entity at the measurement's time, or with no
					// measured value, are ignored; a group left with none is counted in no class.
					var r = model[ c.Uuid, m.TimeOrMinDate ];
					if( r == null )
					{
						continue;
					}

					if( c.Value?.MeasuredValue.HasValue != true )
					{
						continue;
					}

					var value = c.Value.MeasuredValue.Value;

					// Once a value lies beyond the tolerance widened by 2.0, the group's outermost
					// band is known, and the remaining values are not evaluated.
					if( tolerance && greaterTolPlus20 )
					{
						continue;
					}

					var limitProvider = new LimitProvider( new InspectionPlanEntityAttributeValueProvider( r ) );

					var scrapLimit = GetNaturalBoundedLimit( limitProvider, WellKnownToleranceLimits.Scrap, toleranceLimitsConfiguration );
					if( LimitAlgorithms.ValueIsOutOfLimit( value, scrapLimit ) )
					{
						scrap = true;
					}
					var toleranceLimit = GetNaturalBoundedLimit( limitProvider, WellKnownToleranceLimits.Tolerance, toleranceLimitsConfiguration );
					if( LimitAlgorithms.ValueIsOutOfLimit( value, toleranceLimit ) )
					{
						tolerance = true;

						// Bands are checked from widest to narrowest, so the first match is the
						// outermost band. Example: tolerance -1..1 and value 2.7 lie inside -3..3
						// but outside -2.5..2.5, so lessTolPlus20 is set. A value of 1.3 matches
						// no band and is later counted in the 0.5 bucket.
						if( ValueIsOutOfLimitRange( value, toleranceLimit, 2.0 ) )
						{
							greaterTolPlus20 = true;
						}
						else if( ValueIsOutOfLimitRange( value, toleranceLimit, 1.5 ) )
						{
							lessTolPlus20 = true;
						}
						else if( ValueIsOutOfLimitRange( value, toleranceLimit, 1.0  ) )
						{
							lessTolPlus15 = true;
						}
						else if( ValueIsOutOfLimitRange( value, toleranceLimit, 0.5  ) )
						{
							lessTolPlus10 = true;
						}
					}

					// The warning limit is checked only while the group has no worse flag. ok may
					// stay set beside worse flags, because the counting below gives those
					// priority.
					if( !scrap && !tolerance && !warning )
					{
						var warnLimit = GetNaturalBoundedLimit( limitProvider, WellKnownToleranceLimits.Warning, toleranceLimitsConfiguration );

						if( LimitAlgorithms.ValueIsOutOfLimit( value, warnLimit ) )
						{
							warning = true;
						}
						else
						{
							ok = true;
						}
					}
				}

				if( scrap )
				{
					CountedValues[ DataAggregation.OutOfScrapPathName ]++;
				}
				// A scrap group is not also counted as out of tolerance, but each scrap or
				// tolerance group adds to exactly one band counter.
				if( scrap | tolerance )
				{
					if( !scrap )
					{
						CountedValues[ DataAggregation.OutOfTolerancePathName ]++;
					}
					if( greaterTolPlus20 )
					{
						CountedValues[ DataAggregation.GreaterTolerancePlus20PathName ]++;
					}
					else if( lessTolPlus20 )
					{
						CountedValues[ DataAggregation.LessTolerancePlus20PathName ]++;
					}
					else if( lessTolPlus15 )
					{
						CountedValues[ DataAggregation.LessTolerancePlus15PathName ]++;
					}
					else if( lessTolPlus10 )
					{
						CountedValues[ DataAggregation.LessTolerancePlus10PathName ]++;
					}
					else
					{
						CountedValues[ DataAggregation.LessTolerancePlus05PathName ]++;
					}
				}
				else if( warning )
				{
					CountedValues[ DataAggregation.OutOfWarningPathName ]++;
				}
				else if( ok )
				{
					CountedValues[ DataAggregation.OkPathName ]++;
				}
			}
		}

		/// <summary>
		/// Looks up the configured limit for the key, then bounds it by whether the entity's lower
		/// and upper boundaries are natural.
		/// </summary>
		private Tolerance GetNaturalBoundedLimit( ILimitProvider limitProvider, WellKnownToleranceLimits limitKey, ToleranceLimitsConfiguration limitsConfiguration )
		{
			return LimitAlgorithms.GetNaturalBoundedLimit( limitProvider.GetLimit( limitKey, limitsConfiguration ),
				limitProvider.IsLowerBoundaryNatural(), limitProvider.IsUpperBoundaryNatural() );

		}

		/// <summary>
		/// Widens both sides by the absolute amount range, not by a multiple of the tolerance
		/// width.
		/// </summary>
		private bool ValueIsOutOfLimitRange( double value, Tolerance limit, double range )
		{
			Tolerance limitToCompare = new Tolerance( limit.LowerTol - range, limit.UpperTol + range );
			return LimitAlgorithms.ValueIsOutOfLimit( value, limitToCompare );
		}

		public DataMeasurement ToDataMeasurement(DataMeasurement baseMeasurement, AbstractInspectionPlanModel model )
		{
			// Attributes are taken from baseMeasurement. The part is the one above ParentEntity,
			// and the measurement gets a fresh Uuid and a UTC timestamp.
			DataMeasurement resultMeasurement = new DataMeasurement
			{
				Attributes = baseMeasurement.Attributes,
				PartUuid = model.CreateLookupService().GetParentPart( ParentEntity ).Uuid,
				Uuid = Guid.NewGuid(),
				LastModified = DateTime.UtcNow
			};

			List<DataCharacteristic> characteristicList = new List<DataCharacteristic>();

			PathInformation resultPath = PathInformation.Combine( ParentEntity.Path, new PathElement( InspectionPlanEntity.Characteristic, DataAggregation.CountPathName ) );
			// Results go to characteristics directly under ParentEntity, named CountPathName and
			// each counter key; a name with no such characteristic in the model is skipped.
			if( model[ resultPath ] != null )
			{
				characteristicList.Add( new DataCharacteristic()
				{
					Uuid = model[ resultPath ].Uuid,
					Value = new DataValue( Convert.ToDouble( Count ) )
				} );
			}

			foreach( string result in CountedValues.Keys )
			{
				PathInformation resultCountPath = PathInformation.Combine( ParentEntity.Path, new PathElement( InspectionPlanEntity.Characteristic, result ) );
				if( model[ resultCountPath ] != null )
				{
					characteristicList.Add( new DataCharacteristic()
					{
						Uuid = model[ resultCountPath ].Uuid,
						Value = new DataValue( Convert.ToDouble( CountedValues[ result ] ) )
					} );
				}
			}
			resultMeasurement.Characteristics = characteristicList.ToArray();
			return resultMeasurement;
		}
	}
}
