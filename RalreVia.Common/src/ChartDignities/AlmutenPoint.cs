/*
 * Stores almuten score results for special points, and keeps a list of chart point indexes that
 * can be ordered by those scores. To sort, each chart point's 1-based pointID1 is mapped to an
 * entry in almutenPointResults. Changing the chart or the sort flag rebuilds the index list.
 * Replacing or filling almutenPointResults does not rebuild it, so call setSortByScore again once
 * the scores are set.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalreVia.Common.ChartDignities
{
    public class AlmutenPointResult
    {
        public List<string> specialItems { get; set; } = new List<string>() { "", "", "", "", "", "", "", "", "", "" };
        public List<int> tableItems { get; set; } = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// The default of -99 sorts any result whose score is never set below every result scoring
        /// higher than -99.
        /// </summary>
        public AlmutenPointScore almutenPointScore { get; set; } = new AlmutenPointScore() { score = -99 };
    } 

    public class AlmutenPointScore
    {
        public int point { get; set; }
        public int score { get; set; }
    }
    public class AlmutenResults
    {
        // Re-applies the sort when switching between results for two charts.
        public CalculatedChart chart { get; private set; }
        private bool _sortByScore;
        public bool sortByScore
        {
            get { return _sortByScore; }
            set { setSortByScore(value); }
        }
        public List<AlmutenPointResult> almutenPointResults { get; set; } = new List<AlmutenPointResult>();

        // Stable indexes into almutenPointResults - no copies, always references the underlying objects
        public List<int> pointIndexForChartSorted { get; private set; } = new List<int>();

        public AlmutenResults(CalculatedChart chart, bool sortByScore)
        {
            this.chart = chart;
            // Goes through the method rather than the field so the index list exists straight
            // after construction.
            setSortByScore(sortByScore);
        }

        public void setChart(CalculatedChart newChart)
        {
            chart = newChart;
            // Rebuild index for new chart
            setSortByScore(_sortByScore);
        }
        public void setSortByScore(bool sort)
        {
            _sortByScore = sort;
            // build index of all point indexes in the chart, then sort by score if requested
        
            pointIndexForChartSorted = new List<int>();
            // With no chart or no points the index list stays empty rather than null.
            if (chart?.chartPoints?.points == null)
                return;

            for (int i = 0; i < chart.chartPoints.points.Count; i++)
                pointIndexForChartSorted.Add(i);

            if (!sort ) return;
            
            // List.Sort is not stable, so the index tiebreak keeps the order repeatable. For
            // example, scores 3, 5, 3 at indexes 0, 1, 2 sort to 1, 0, 2.
            pointIndexForChartSorted.Sort((a, b) =>
            {
                int scoreA = ScoreForPointIndex(a), scoreB = ScoreForPointIndex(b);
                int cmp = scoreB.CompareTo(scoreA); // score descending

                if (cmp == 0)
                    return a.CompareTo(b);  // planet index ascending when scores are equal
                return cmp;
            });
            
        }

        private int ScoreForPointIndex(int pointIndex)
        {
            if (chart?.chartPoints?.points == null)
                return 0;
            if (pointIndex < 0 || pointIndex >= chart.chartPoints.points.Count)
                return 0;

            var chartPoint = chart.chartPoints.points[pointIndex];
            // Points that are not CP_Point score 0, so they sort among any zero-score special
            // points.
            if (chartPoint.pointType != TChartPointType.CP_Point)
                return 0;

            // pointID1 is 1-based. A pointID1 of 3 reads almutenPointResults[2], and 0 gives -1,
            // which scores 0.
            int especialPointIndex = (int)chartPoint.pointID1 - 1;
            if (especialPointIndex < 0 || especialPointIndex >= almutenPointResults.Count)
                return 0;

            return almutenPointResults[especialPointIndex].almutenPointScore.score;
        }

      
        // sorted work copy, highest score first
        public List<AlmutenPointResult> almutenPointResultsSorted
        {
            get
            {
                // Builds a new list on each read. OrderByDescending is stable, so equal scores
                // keep their list order.
                return almutenPointResults.OrderByDescending(r => r.almutenPointScore.score).ToList();
            }
        }
        
        // count number of highest scores
        public int highestScoreCount 
        {
            get
            {
                var results = almutenPointResultsSorted;
                if (results.Count == 0) return 0;
                // The result counts every tie at the top score. For example, scores 7, 7, 4 give
                // 2, and an empty list gives 0.
                int topScore = results[0].almutenPointScore.score;
                int count = 1;
                for (int i = 1; i < results.Count; i++)
                {
                    if (results[i].almutenPointScore.score < topScore) break;
                    count++;
                }
                return count;
            }
        }
    }
}
