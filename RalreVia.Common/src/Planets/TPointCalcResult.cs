namespace RalreVia.Common.Planets
{
	/// <summary>
	/// Port of: TPointCalcResult = record public xxCelestial: TCompDoubleArray; JDUT: Double; dataFlag: Integer end;
	/// </summary>

	public struct TPointCalcResult
	{
		public double[] xxCelestial;
		public double JDUT;
		public int dataFlag;

		public static TPointCalcResult Create(double jdUT, int dataFlag = 0)
		{
			// Six slots, matching the order setWithCArray and asCArray use: three positions, then
			// three rates.
			return new TPointCalcResult { xxCelestial = new double[6], JDUT = jdUT, dataFlag = dataFlag };
		}
	}
}
