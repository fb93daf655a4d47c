/*
 * Holds one body's celestial position as longitude, latitude and distance, plus the rate of change
 * of each. It converts to and from a six-element array in that order. Longitude -1 and latitude
 * -99 serve as markers for a new or invalidated point.
 */
namespace RalreVia.Common.Planets {


			using Planets;


			public class TPointCelestial
			{
				/// <summary>
				/// A new instance has longitude -1 and latitude -99, the same values that
				/// invalidate sets, while distance and the three rates start at 0.
				/// </summary>
				public TPointCelestial()
				{
					longitude = -1.0;
          latitude = -99.0;
				}
				/// <summary>
				/// The default constructor runs first and all six values are then overwritten from
				/// xx, so xx needs at least six elements or an IndexOutOfRangeException is thrown.
				/// </summary>
				public TPointCelestial(double[] xx) : this()
				{
					this.setWithCArray(xx);
				}

				/// <summary>
				/// Port of: void TPointCelestial.setWithCArray(TCompDoubleArray xx);
				/// </summary>
				public void setWithCArray(double[] xx)
				{
					// Indexes 0 to 5 hold longitude, latitude, distance and their rates; asCArray
					// writes the same order, so the two methods round-trip.
					longitude = xx[(0)];
					latitude = xx[(1)];
					distance = xx[(2)];
					dLongitude = xx[(3)];
					dLatitude = xx[(4)];
					dDistance = xx[(5)];
				}

				/// <summary>
				/// Port of: void TPointCelestial.asCArray(TCompDoubleArray xx);
				/// </summary>
				public void asCArray(double[] xx)
				{
					xx[(0)] = longitude;
					xx[(1)] = latitude;
					xx[(2)] = distance;
					xx[(3)] = dLongitude;
					xx[(4)] = dLatitude;
					xx[(5)] = dDistance;
				}

				/// <summary>
				/// Port of: void TPointCelestial.setWithPointCelestial(TPointCelestial other);
				/// </summary>
				public void setWithPointCelestial(TPointCelestial other)
				{
					longitude = other.longitude;
					latitude = other.latitude;
					distance = other.distance;
					dLongitude = other.dLongitude;
					dLatitude = other.dLatitude;
					dDistance = other.dDistance;
				}

				/// <summary>
				/// Port of: void TPointCelestial.invalidate();
				/// </summary>
				public void invalidate()
				{
					// Only longitude and latitude are reset, so distance and the rates keep their
					// previous values.
					longitude = -1.0;
					latitude = -99.0;
				}

				public double longitude {get;set;}

				public double latitude {get;set;}

				public double distance {get;set;}

				public double dLongitude {get;set;}

				public double dLatitude {get;set;}

				public double dDistance {get;set;}

				public TPointCelestial Clone()
				{
					// The six values are copied into a new instance, so later changes to either
					// object do not affect the other.
					TPointCelestial result = new TPointCelestial();
					result.longitude = longitude;
					result.latitude = latitude;
					result.distance = distance;
					result.dLongitude = dLongitude;
					result.dLatitude = dLatitude;
					result.dDistance = dDistance;
					return result;
				}
			}



}
