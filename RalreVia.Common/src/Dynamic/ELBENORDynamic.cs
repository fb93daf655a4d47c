namespace RalreVia.Common.Dynamic
{
	/// <summary>
	/// The increment type for a calendar alarm.
	/// </summary>
	public enum CalendarAlarmUnit // (TAlarmUnit)
	{
		/// <summary>
		/// Increments of minutes.
		/// </summary>
		Mins,
		/// <summary>
		/// Increments of hours.
		/// </summary>
		Hours,
		/// <summary>
		/// Increments of days.
		/// </summary>
		Days
	}

	/// <summary>
	/// The method that will be used to assemble event titles in the calendar.
	/// </summary>
	public enum CalendarEventTitleType // (TDynamicCalTitle)
	{
		/// <summary>
		/// Event titles include abbreviated event titles as specified in the calendar configuration.
		/// </summary>
		Abbreviated,

		/// <summary>
		/// Event titles include full names of transits.
		/// </summary>
		FullNames,

		/// <summary>
		/// Event titles include a fixed text by themselves.
		/// </summary>
		FixedText
	}
	
	/// <summary>
	/// Internal format codes for defining types of dynamic columns.
	/// </summary>
	public enum ColumnGenre // (TColGenre)
	{
		/// <summary>
		/// Column represents a position of some object.
		/// </summary>
		CG_Position,
		/// <summary>
		/// Column represents a speed of some object.
		/// </summary>
		CG_Speed,
		/// <summary>
		/// Column represents some other type of information.
		/// </summary>
		CG_Other,
		/// <summary>
		/// Column represents a speed status (slow/fast/retro) of some object.
		/// </summary>
		CG_SpeedStatus
	}
	
	/// <summary>
	/// Internal format codes for defining values that are in other dynamics columns.
	/// </summary>
	public enum ColumnOtherValue // (TColOtherValue)
	{ 
		/// <summary>
		/// A dynamic column in the forecast is a date.
		/// </summary>
		CO_Date,
	    /// <summary>
		/// A dynamic column in the forecast is the time.
		/// </summary>
		CO_Time,
	    /// <summary>
		/// A dynamic column in the forecast is the time zone.
		/// </summary>
		CO_Timezone,
	    /// <summary>
		/// A dynamic column in the forecast is the day of the week.
		/// </summary>
		CO_DayOfWeek,
	    /// <summary>
		/// A dynamic column in the forecast is a Julian day number.
		/// </summary>
		CO_JulianDay,
	    /// <summary>
		/// A dynamic column in the forecast is the sidereal time.
		/// </summary>
		CO_SiderealTime
	}
	
	/// <summary>
	/// The type of dynamic directions that will be used to view or create a forecast.
	/// </summary>
	public enum DynamicDirnsTypeSimple //(TDynamicDirns)
	{ 
		/// <summary>
		/// Use solar arc directions for the forecast.
		/// </summary>
		DynamicDirns_SolarArc = 0,
		/// <summary>
		/// Use Ascendant arc directions for the forecast.
		/// </summary>
		DynamicDirns_AscArc,
		/// <summary>
		/// Use Vertex arc directions for the forecast.
		/// </summary>
		DynamicDirns_VtxArc,
		/// <summary>
		/// Use annual profections for the forecast.
		/// </summary>
		DynamicDirns_ProfectionsAnnual,
		/// <summary>
		/// Use annual whole-sign profections for the forecast.
		/// </summary>
		DynamicDirns_ProfectionsAnnualWholesign,
		/// <summary>
		/// Use Van Dam primary directions for the forecast.
		/// </summary>
		DynamicDirns_PrimaryVanDam,
		/// <summary>
		/// Constant value that identifies the first type of dynamic directions that will be used for a forecast.
		/// </summary>
		DynamicDirns_First = DynamicDirns_SolarArc,
		/// <summary>
		/// Constant value that identifies the last type of dynamic directions that will be used for a forecast.
		/// </summary>
		DynamicDirns_Last = DynamicDirns_PrimaryVanDam
	}
	
	/// <summary>
	/// Type of method used for creation of dynamics forecasts or comparing dynamic values.
	/// </summary>
	public enum DynamicMethodSimple //(TDynamicMethod)
	{ 
		/// <summary>
		/// Create dynamics forecasts comparing transits of the current date to the natal chart.
		/// </summary>
		DynamicMethod_TransToRadix = 0,
		/// <summary>
		/// Create dynamics forecasts comparing progressions of the current date to planet positions set in the forecast settings.
		/// </summary>
		DynamicMethod_ProgsToRadix,
		/// <summary>
		/// Create dynamics forecasts for directions of natal chart to planet positions set in the forecast settings.
		/// </summary>
		DynamicMethod_DirnsToRadix,
		/// <summary>
		/// Create dynamics forecasts comparing transits of the current date to the transits of a static chart.
		/// </summary>
		DynamicMethod_TransToTrans,
		/// <summary>
		/// Create dynamics forecasts comparing progressions of the current date to the progressions of a static chart.
		/// </summary>
		DynamicMethod_ProgsToProgs,
		/// <summary>
		/// Create dynamics forecasts comparing transits of the current date to the progressions of a static chart.
		/// </summary>
		DynamicMethod_TransToProgs,
		/// <summary>
		/// Create dynamics forecasts comparing transits of the current date to the primary directions of the natal chart.
		/// </summary>
		DynamicMethod_TransToDirns,

		/// <summary>
		/// Constant value that identifies the first type of method that will be used to compare dynamic values for a forecast.
		/// </summary>
		DynamicMethod_First = DynamicMethod_TransToRadix,
		/// <summary>
		/// Constant value that identifies the last type of method that will be used to compare dynamic values for a forecast.
		/// </summary>
		DynamicMethod_Last = DynamicMethod_TransToDirns
	}
}
