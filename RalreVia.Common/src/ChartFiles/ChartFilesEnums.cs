using System;

namespace RalreVia.Common.ChartFiles
{
	/// <summary>
	/// The members have implicit values 0 to 18 in declaration order, from ccPreStr (0) to ccNode
	/// (18). Inserting or reordering a member renumbers every member after it.
	/// </summary>
	public enum ChartCaptionItemType //TDataCaptionProperty
	{
		ccPreStr,
		ccName,
		ccNameReversed,
		ccNameAndOptionalType,
		ccNameAndOptionalType_ExtendedForTransits,
		ccFirstNameAndOptionalType,
		ccChartType,
		ccChartTypeAndNonDefaultOptions,
		ccDate,
		ccDateWithDayOfWeek,
		ccTime,
		ccPlace,
		ccPlaceShort,
		ccLatLong,
		ccCoords,
		ccHouses,
		ccZodiac,
		ccZodiacAndHouses,
		ccNode
	}

	/// <summary>
	/// The date style used for natal/current charts in Julian/Gregorian date system.
	/// </summary>
	public enum DateStyle  // (TDateStyle)
	{
		/// <summary>
		/// Default date style for current time zone area.
		/// </summary>
		DS_Default,
		/// <summary>
		/// New-style (modern, Gregorian) date format.
		/// </summary>
		DS_NewStyle,
		/// <summary>
		/// Old-style (old, Julian) date format.
		/// </summary>
		DS_OldStyle
	}

	/// <summary>
	/// Specifies whether a Lat/Long entry is for latitude or longitude
	/// </summary>
	public enum LatLongType // (LatLongType)
	{ 
		/// <summary>
		/// A latitude (north-south orientation)
		/// </summary>
		LatLong_Latitude,
		/// <summary>
		/// A longitude (east-west orientation)
		/// </summary>
		LatLong_Longitude
	}

	/// <summary>
	/// Type of list to store most favorite/recently used places
	/// </summary>
	public enum PlacesListType //TPlacePref
	{
		/// <summary>
		/// Stores a list of most recently used places
		/// </summary>
		PlacesList_MRU,
		/// <summary>
		/// Stores a list of favorite places.
		/// </summary>
		PlacesList_Favorites
	}

	/// <summary>
	/// Standard chart file types
	/// </summary>
	public enum SFChartFileType //(TChartFileType)
	{
		/// <summary>
		/// SF_Nova is -1, so default(SFChartFileType) and an unset field read as SF_v1_v2 (0), not
		/// SF_Nova. The other values run from 0 to 3, so SF_v6 is 3.
		/// </summary>
		SF_Nova = -1,
		SF_v1_v2 = 0,
		SF_v3_v4 = 1,
		SF_v5 = 2,
		SF_v6 = 3
	}


	/// <summary>
	/// Search specifier.
	/// 
	/// Defines base directories where chart files are found; corresponds to radio buttons on the chart Search dialog.
	/// </summary>
	public enum SearchLocationType //TSearchLocType
	{
		/// <summary>
		/// Search is limited to the folders specified.
		/// </summary>
		SearchLocation_Folders,
		/// <summary>
		/// Search is limited to the files specified.
		/// </summary>
		SearchLocation_Files
	}
	
	/// <summary>
	/// Identifies the type of list of a set of selected charts.
	/// </summary>
	public enum SelectedChartsListType //TChartListType
	{ 
		/// <summary>
		/// Most recently used charts.
		/// </summary>
		MRU,
		/// <summary>
		/// Favorite charts.
		/// </summary>
		Favorites,
		/// <summary>
		/// Working charts.
		/// </summary>
		Working
	}
	
	
}
