/*
 * Counts chart points into balance categories chosen by listBalanceType: sign polarities, modes,
 * elements, signs, house modes, houses, hemispheres or quadrants. It returns one row per category
 * holding the category name and its total. dataItemsForPageCharts gets the names from
 * BalanceItemNames and sizes a counts array to match. Each valid point's longitude is mapped to an
 * index by CategoryForPoint, and that slot gets WeightForPoint's weight, or 1 when weighting is
 * off. BalanceItemNames and CategoryForPoint must agree on index order. An index outside the names
 * array is silently dropped, and an unknown type has no names, so it gives no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalreVia.Common;
using RalreVia.Common.Settings;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using PdfSharp.Drawing;

namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListBalances : AGPageObjectList
    {
        /// <summary>
        /// When true, only CP_Point points for Sun through Pluto add anything (3, 2 or 1). Every
        /// other point adds 0 but still has its category worked out.
        /// </summary>
        public bool useWeightings { get; set; } = true;
        public ListBalanceType listBalanceType { get; set; }

        public AGPageObjectListBalances()
        {
            pageObjectCategory = PageObjectCategory.PageObject_BalancesList;
            includeColumnHeaders = false;
            columns = new List<AGPageObjectColumn>
            {
                AGPageObjectColumn.columnOfType( 0, 5.0, "Item", TextAlignment.Center ),
                AGPageObjectColumn.columnOfType( 1, 2.0, "Count", TextAlignment.Center )
            };
        }

        protected override IList<IList<AGPageObjectDataItem>> dataItemsForPageCharts( IList<CalculatedChart> pageCharts )
        {
            // Only the first chart on the page is tallied. Without points the list is empty.
            var calculatedPoints = pageCharts.FirstOrDefault()?.chartPoints;
            if ( calculatedPoints == null )
            {
                return new List<IList<AGPageObjectDataItem>>();
            }

            var names = BalanceItemNames( listBalanceType );
            var counts = new int[ names.Length ];
            foreach ( var point in calculatedPoints.points )
            {
                double longitude = point.positionCelestial.longitude;
                if ( longitude == -1.0 ) // pointIsInvalid
                    continue;

                // For the house-based balances, chart angles are left out of the tally. Sign-based
                // balances still pass them on to weighting.
                bool isHouseBased = listBalanceType is ListBalanceType.ListBalanceType_HouseModes
                    or ListBalanceType.ListBalanceType_Houses
                    or ListBalanceType.ListBalanceType_HemispheresEastWest
                    or ListBalanceType.ListBalanceType_HemispheresAboveBelow
                    or ListBalanceType.ListBalanceType_Quadrants;
                if ( isHouseBased && point.isChartAngle )
                {
                    continue;
                }

                int category = CategoryForPoint( listBalanceType, calculatedPoints, longitude );
                // This bounds check stops a mismatch between category and names from throwing.
                // Such a point is simply not counted.
                if ( category >= 0 && category < counts.Length )
                {
                    int weight = useWeightings ? WeightForPoint( point ) : 1;
                    counts[ category ] += weight;
                }
            }

            var dataItemRows = new List<IList<AGPageObjectDataItem>>();
            for ( int i = 0; i < names.Length; i++ )
            {
                // Counts are formatted with the invariant culture, so the digits do not depend on
                // the user's locale.
                dataItemRows.Add( new List<AGPageObjectDataItem>
                {
                    AGPageObjectDataItem.Text( names[ i ] ),
                    AGPageObjectDataItem.Text( counts[ i ].ToString( System.Globalization.CultureInfo.InvariantCulture ) )
                } );
            }

            return dataItemRows;
        }

        private static string[] BalanceItemNames( ListBalanceType balanceType )
        {
            switch ( balanceType )
            {
                case ListBalanceType.ListBalanceType_SignPolarities:
                    return new[] { "Masculine", "Feminine" };
                case ListBalanceType.ListBalanceType_SignModes:
                    return new[] { "Cardinal", "Fixed", "Mutable" };
                case ListBalanceType.ListBalanceType_SignElements:
                    return new[] { "Fire", "Earth", "Air", "Water" };
                case ListBalanceType.ListBalanceType_Signs:
                    // PointTables.SignName is read at indices 1 to 12, so the sign table is
                    // 1-based.
                    return Enumerable.Range( 1, 12 ).Select( sign => PointTables.SignName[ sign ] ).ToArray();
                case ListBalanceType.ListBalanceType_HouseModes:
                    return new[] { "Angular", "Succedent", "Cadent" };
                case ListBalanceType.ListBalanceType_Houses:
                    return Enumerable.Range( 1, 12 ).Select( house => $"H{house}" ).ToArray();
                case ListBalanceType.ListBalanceType_HemispheresEastWest:
                    return new[] { "East Hemi", "West Hemi" };
                case ListBalanceType.ListBalanceType_HemispheresAboveBelow:
                    return new[] { "Above Hemi", "Below Hemi" };
                case ListBalanceType.ListBalanceType_Quadrants:
                    return new[] { "East/Below", "West/Below", "West/Above", "East/Above" };
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Works out the zero-based sign and house indices once, then picks the one the balance
        /// type needs. The modulo results line up with the name arrays above. For example, sign
        /// index 4 gives polarity 4%2=0 (Masculine), mode 4%3=1 (Fixed) and element 4%4=0 (Fire).
        /// </summary>
        private static int CategoryForPoint( ListBalanceType balanceType, TChartPoints points, double lon )
        {
            int sign = AngleMath.InSign( lon ) - 1;
            // Clamped so that a house number of 0 or less becomes index 0, not a negative one.
            int house = Math.Max( 0, points.isInHouse( lon ) - 1 );
            // Houses 0–2 map to quadrant 0 (East/Below), 3–5 to 1, 6–8 to 2 and 9–11 to 3.
            int quadrant = (int)Math.Floor( house / 3.0 );

            switch ( balanceType )
            {
                case ListBalanceType.ListBalanceType_SignPolarities:
                    return sign % 2;
                case ListBalanceType.ListBalanceType_SignModes:
                    return sign % 3;
                case ListBalanceType.ListBalanceType_SignElements:
                    return sign % 4;
                case ListBalanceType.ListBalanceType_Signs:
                    return sign;
                case ListBalanceType.ListBalanceType_HouseModes:
                    return house % 3;
                case ListBalanceType.ListBalanceType_Houses:
                    return house;
                case ListBalanceType.ListBalanceType_HemispheresEastWest:
                    // Shifting by three puts the 10th house at the start. Index 9 gives
                    // (12%12)/6=0, which is East. Index 3 gives 6/6=1, which is West. So houses 10
                    // through 3 count as East and houses 4 through 9 as West.
                    return ( ( ( house + 3 ) % 12 ) / 6 );
                case ListBalanceType.ListBalanceType_HemispheresAboveBelow:
                    // House indices 0–5 give 1 (Below Hemi) and 6–11 give 0 (Above Hemi). Any
                    // index above 11 would go negative and be dropped by the bounds check.
                    return 1 - house / 6;
                case ListBalanceType.ListBalanceType_Quadrants:
                    return quadrant;
                default:
                    return 0;
            }
        }

        private static int WeightForPoint( TChartPoint point )
        {
            if ( point.pointType != TChartPointType.CP_Point )
            {
                return 0;
            }

            // pointID1 is cast to ChartPoint. Any ID not listed here, including CP_Point points
            // beyond Pluto, weighs 0.
            switch ( (ChartPoint)point.pointID1 )
            {
                case ChartPoint.Sun:
                case ChartPoint.Moon:
                    return 3;
                case ChartPoint.Mercury:
                case ChartPoint.Venus:
                case ChartPoint.Mars:
                    return 2;
                case ChartPoint.Jupiter:
                case ChartPoint.Saturn:
                case ChartPoint.Uranus:
                case ChartPoint.Neptune:
                case ChartPoint.Pluto:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
