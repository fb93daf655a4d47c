/*
 * Groups the settings that control station calculation. CreateDefault turns stations on with
 * method station_time, a 24-hour time orb and a 0.03 proportion of average speed. By contrast,
 * default(TStationCalcOptions) leaves stationsEnabled false and every number at zero.
 */
namespace RalreVia.Common.Planets
{
	/// <summary>
	/// Port of: TStationCalcOptions = record
	/// </summary>


	public struct TStationCalcOptions
	{
		public bool stationsEnabled;
		public TStationMethod stationMethod;
		public int timeOrbHours;
		public double angleOrbDegs;
		public double minAbsDailyRate;
		public double proportionOfAvgSpeed;

		public static TStationCalcOptions CreateDefault()
		{
			return new TStationCalcOptions
			{
				stationsEnabled = true,
				stationMethod = TStationMethod.station_time,
				timeOrbHours = 24,
				angleOrbDegs = 0.033333333, // 120/3600
				minAbsDailyRate = 0.016666667, // 60/3600
				proportionOfAvgSpeed = 0.03
			};
		}
	}
}
