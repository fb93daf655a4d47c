namespace RalreVia.Common.Planets
{
	/// <summary>
	/// Port of: TParans = record public paranDegs: array[0..TAstroConsts.numOfParans-1] of Double end;
	/// </summary>


	public struct TParans
	{
		public double[] paranDegs;

		public static TParans CreateDefault()
		{
			// Four slots; a plain default(TParans) leaves paranDegs null, so use this.
			return new TParans
			{
				paranDegs = new double[4]
			};
		}
	}
}
