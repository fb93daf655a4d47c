/*
 * Holds a planetary hour result: validity flag, planet IDs for day and hour, hour number, and two
 * minute counts.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.ChartDignities
{
    public class PlanetaryHourResults
    {
        public bool isValid { get; set; }
        public int planetOfDayID { get; set; }
        public int planetOfHourID { get; set; }
        public int hourNoOfDay { get; set; }
        public int prevMins { get; set; }
        public int nextMins { get; set; }
    }
}
