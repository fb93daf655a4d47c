/*
 * Holds an equatorial position, right ascension and declination, with the rate of change of each;
 * Clone returns a new instance carrying all four values.
 */
namespace RalreVia.Common.Planets {
/// <summary>
/// Port of: TPointEquatorial = class(TLocationEquatorial)
/// </summary>


			public class TPointEquatorial
			{
				public double RA {get;set;}

				public double Declination {get;set;}
				public double dRA {get;set;}
				public double dDeclination {get;set;}
				public TPointEquatorial Clone()
				{
					TPointEquatorial result = new TPointEquatorial();
					result.RA = RA;
					result.Declination = Declination;
					result.dRA = dRA;
					result.dDeclination = dDeclination;
					return result;
				}
			}

}
