/*
 * Holds the outcome of a station search: whether a station was found, two times with their
 * positions, the days and degrees until each, and a heliocentric speed.
 */
namespace RalreVia.Common.Planets
{
	/// <summary>
	/// Port of: TStationInfo = record
	/// </summary>

	using Planets;

	public class TPointStationInfo
	{
		/// <summary>
		/// Both positions start as fresh TPointCelestial instances, so they are not null and carry
		/// the -1/-99 markers.
		/// </summary>
		public TPointStationInfo()
		{
			stationPos0 = new TPointCelestial();
			stationPos1 = new TPointCelestial();
		}

		public bool found {get;set;}

		public double stationJDUT0 {get;set;}

		public double stationJDUT1 {get;set;}

		public TPointCelestial stationPos0 {get;set;}

		public TPointCelestial stationPos1 {get;set;}

		public double stationDaysUntil0 {get;set;}

		public double stationDaysUntil1 {get;set;}

		public double stationDegsUntil0 {get;set;}

		public double stationDegsUntil1 {get;set;}

		public double helioSpeed {get;set;}
	}
}
