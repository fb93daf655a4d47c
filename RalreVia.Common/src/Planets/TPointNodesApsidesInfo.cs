namespace RalreVia.Common.Planets {
/// <summary>
/// Port of: TPointNodesApsidesInfo = record
/// </summary>


			using Planets;


			public class TPointNodesApsidesInfo
			{
				public TPointNodesApsidesInfo()
				{
					// Four separate entries, each starting in the invalid sentinel state of
					// TPointCelestial.
					nodeApside = new TPointCelestial[] { new TPointCelestial(), new TPointCelestial(), new TPointCelestial(), new TPointCelestial() };
				}

				/// <summary>
				/// Port of: void TPointNodesApsidesInfo.invalidate();
				/// </summary>
				public void invalidate()
				{
					// Throws if nodeApside was set to null or holds a null entry.
					foreach (TPointCelestial xp in nodeApside)
					{
						xp.invalidate();
					}
				}

				public TPointCelestial[] nodeApside {get;set;}
			}

}
