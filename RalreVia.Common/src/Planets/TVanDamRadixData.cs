/*
 * Holds a radix MC, an LF factor and a list of values, each flagged as a declination or not.
 */
namespace RalreVia.Common.Planets {
/// <summary>
/// Port of: TVanDamRadixData = class
/// </summary>


			using System.Collections.Generic;


			public class TVanDamRadixData
			{
				public double MCRadix {get;set;}

				public double LF {get;set;}

				public List<(double val, bool isDecl)> vdData {get;set;} = new List<(double,bool)>();
			}

}
