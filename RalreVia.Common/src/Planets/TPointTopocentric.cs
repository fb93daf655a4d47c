/*
 * Holds a horizontal position, azimuth and altitude, with the rate of change of each.
 */
namespace RalreVia.Common.Planets {
/// <summary>
/// Port of: TPointTopocentric = class(TLocationHorizontal)
/// </summary>


			public class TPointTopocentric
			{
				public double Azimuth {get;set;}

				public double Altitude {get;set;}

				public double dAzimuth {get;set;}

				public double dAltitude {get;set;}

				/// <summary>
				/// Port of: TObject TPointTopocentric.Clone();
				/// </summary>
				public TPointTopocentric Clone()
				{
					// All four values are copied into a new instance, so changing the clone leaves
					// this object unchanged.
					TPointTopocentric result = new TPointTopocentric();
					result.Azimuth = Azimuth;
					result.Altitude = Altitude;
					result.dAzimuth = dAzimuth;
					result.dAltitude = dAltitude;
					return result;
				}
			}

}
