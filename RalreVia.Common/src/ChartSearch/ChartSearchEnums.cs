namespace RalreVia.Common.ChartSearch
{
	/// <summary>
	/// Identifies types of searches for chart patterns.
	/// </summary>
	public enum ChartAstroSearchCriterionType // (TChartSearchAstroCriterionType)
	{ 
		/// <summary>
		/// Check for a point being in a particular sign.
		/// </summary>
		ChartAstroCriterion_Placement_Sign,
		/// <summary>
		/// Check for a point being in a particular house.
		/// </summary>
		ChartAstroCriterion_Placement_House,
		/// <summary>
		/// Check for a particular aspect between two points.
		/// </summary>
		ChartAstroCriterion_Aspect,
		/// <summary>
		/// Check for a speed category for a particular point (i.e. generally above average speed, below average speed, or retrograde)
		/// </summary>
		ChartAstroCriterion_Speed_Category
	}
	
	/// <summary>
	/// Identifies types of searches for chart details.
	/// </summary>
	public enum ChartDetailsSearchCriterionType  // (TChartSearchDetailsCriterionType)
	{ 
		/// <summary>
		/// Search by chart name.
		/// </summary>
		ChartDetailsCriterion_Name,
		/// <summary>
		/// Search by chart date.
		/// </summary>
		ChartDetailsCriterion_Date,
		/// <summary>
		/// Search by chart place.
		/// </summary>
		ChartDetailsCriterion_Place,
		/// <summary>
		/// Search by chart latitude.
		/// </summary>
		ChartDetailsCriterion_Lat,
		/// <summary>
		/// Search by chart longitude.
		/// </summary>
		ChartDetailsCriterion_Lon,
		/// <summary>
		/// Search by chart type.
		/// </summary>
		ChartDetailsCriterion_Type,
		/// <summary>
		/// Search by chart comments.
		/// </summary>
		ChartDetailsCriterion_Comments
	}
	
	/// <summary>
	/// Identifies a boolean operator for combining search criteria.
	/// </summary>
	public enum ChartSearchCriteriaBooleanType // (TChartSearchCriteriaOperatorType)
	{ 
		/// <summary>
		/// Use logical AND for the criteria.
		/// </summary>
		ChartSearchCriteriaOperator_AND,
		/// <summary>
		/// Use logical OR for the criteria.
		/// </summary>
		ChartSearchCriteriaOperator_OR
	}

	/// <summary>
	/// Denotes whether the search criteria will be searching the files for details only, or also for astro search criteria.
	/// </summary>
	public enum ChartSearchType  // (TChartSearchType)
	{ 
		/// <summary>
		/// Do a search through chart file details only when loading chart data.  Astro searching will struggle with this mode, so there's little need for it.
		/// </summary>
		ChartSearchType_Details,
		/// <summary>
		/// Do a search through chart file details first, then do an astro search after loading chart data.
		/// </summary>
		ChartSearchType_Astro
	}

	/// <summary>
	/// Identifies the sort order of a search through all selected chart files.
	/// </summary>
	public enum FoundChartsSortOrder // (TFoundChartsSortOrder)
	{ 
		/// <summary>
		/// Order of search results is unsorted.
		/// </summary>
		SortOrder_Unsorted,
		/// <summary>
		/// Sort by the chart name or the name and birth date, depending on setting of the immediate alphanumeric order.
		/// </summary>
		SortOrder_Alphabetical,
		/// <summary>
		/// Sort by the birth date of charts.
		/// </summary>
		SortOrder_Date,
		/// <summary>
		/// Sort by the chart type.
		/// </summary>
		SortOrder_Type,
		/// <summary>
		/// Sort by the chart file name.
		/// </summary>
		SortOrder_Filename
	}
}
