namespace RalreVia.Common.ChartFiles
{
	/// <summary>
	/// Constant values for chart files.
	/// </summary>
	public static class ChartFilesConstants // (TDBConst)
	{
		/// <summary>
		/// Minimum Julian year to which ephemeris calculations are valid.
		/// </summary>
		public const int kEphemerisYearMin = -10200;

		/// <summary>
		/// Maximum Julian year to which ephemeris calculations are valid.
		/// </summary>
		public const int kEphemerisYearMax = 10200;

		/// <summary>
		/// Julian date at which Unix time is zero.
		/// </summary>
		public const double JD1970_01_01_0UT = 2440587.50;

		public const string kNullPlacename = "TZ+0:00";
		public const string kNullCountry = "None";
    }

    /// <summary>
    /// Describes the ChartWorks chart method for secondary/tertiary/minor progressions
    /// </summary>
    public enum SFChartMethod // (TChartMethod)
	{
		/// <summary>
		/// Uninitialized method
		/// </summary>
		cmUnknown = 0,
		/// <summary>
		/// No derived method
		/// </summary>
		cmNoMethod = cmFirst, // first standard method
		/// <summary>
		/// Every member has an explicit value, so adding one never shifts the others. cmNoMethod
		/// aliases cmFirst, so name lookups for 1 may return either name.
		/// </summary>
		cmFirst = 1,
		cmMidPoints = 2,
		cmDerivedAsc = 3,
		cmDerivedMC = 4,
		cmSolar = 5,
		cmLunar = 6,
		cmOtherRet = 7,
		cmSolarArc = 8,
		cmAscArc = 9,
		cmVtxArc = 10,
		cmUserRate = 11,
		cmAntCap = 12,
		cmAntAri = 13,
		cmMultiDrvAsc = 14,
		cmDavison = 15,
	
		// pre-natal eclipse methods
		cmPreNatFirstMethod = 16, // first
		/// <summary>
		/// cmPreNatFirstMethod and cmPreNatLastMethod alias the ends of this run, so a range test
		/// between them covers exactly 16..36. A new pre-natal method must keep the run contiguous
		/// and move cmPreNatLastMethod to it.
		/// </summary>
		cmBaileyConcep = 16,
		cmBaileyQuick = 17,
		cmBaileyRevConcep = 18,
		cmBaileyRevQuick = 19,
		cmJayneVulcan = 20,
		cmJayneUranus = 21,
		cmJayneSigma = 22,
		cmJayneIsis = 23,
		cmJayneMercury = 24,
		cmJayneNeptune = 25,
		cmJayneRex = 26,
		cmJayneLion = 27,
		cmJayneMars = 28,
		cmJayneMorya = 29,
		cmJaynePluto = 30,
		cmJayneMoon = 31,
		cmJayneSun = 32,
		cmJayneChiron = 33,
		cmJayneVenus = 34,
		cmJayneJupiter = 35,
		cmJayneBirth = 36,
		cmPreNatLastMethod = 36, // last

		cmCoalescent = 37,
		cmArcTransform = 38,
		cmJohndroRA = 39,
		cmJohndroLong = 40,
		cmGeodeticRA = 41,
		cmGeodeticLong = 42,
		cmRelocatedChart = 43,
		cmWynnKey = 44,
		cmSolarProg  = 45,
		cmUserArc = 46,
		cmProfectedAnnual = 47,
		cmAge = 48,
		cmAgePlus1 = 49,
		cmD2 = 50,
		cmD3 = 51,
		cmD4 = 52,
		cmD5 = 53,
		cmD6 = 54,
		cmD7 = 55,
		cmD8 = 56,
		cmD9 = 57,
		cmD10 = 58,
		cmD11 = 59,
		cmD12 = 60,
		cmD16 = 61,
		cmD20 = 62,
		cmD24 = 63,
		cmD27 = 64,
		cmD30 = 65,
		cmD40 = 66,
		cmD45 = 67,
		cmD60 = 68,
		cmD11I = 69,
		
		// zeta library method types
		cmLongEquivDecl = 70,
		cmLongEquivDeclAnt = 71,
		cmZAnalogueLatitude = 72,
		cmZAnalogueRA = 73,
		cmZAnalogueDecl = 74,
		cmZAnalogueAzi = 75,
		cmZAnalogueLocHorz = 76,
		cmZAnalogueAltitude = 77,
		cmZAnaloguePrimeVert = 78,
		cmZAnaloguePVAmp = 79,
		cmZAnalogueDiurnArc = 80,
		
		// newer methods since 2016
		cmProfectedMonthly = 81,
		cmProfectedAnnualWholeSign = 82,
		cmProfectedMonthlyWholeSign = 83,
		cmDuads = 84,
		
		// newer methods since 2021
		cmVanDam = 85,

		// methods named by the chart code that the SF list above lacks
		cmProfectedReturn = 86,
		/// <summary>
		/// Values 88 and 89 are unused.
		/// </summary>
		cmDirectedReturn = 87,
		cmWorldClock = 90,
		cmWindowsClock = 91,

		// new methods need to be updated here
		cmLast = cmVanDam // last standard method
	}

	/// <summary>
	/// Describes the type of chart layout and grid calculations.
	/// </summary>
	public enum SFChartType // (TChartType)
	{
		/// <summary>
		/// Uninitialized chart type.
		/// </summary>
		ctUnknown = 0,
		/// <summary>
		/// Natal chart type
		/// </summary>
		ctNatal = ctFirst,
		/// <summary>
		/// ctNatal aliases ctFirst. ctFirst..ctLast spans every real chart type, so a new type
		/// needs ctLast moved to it.
		/// </summary>
		ctFirst = 1,

		/// <summary>
		/// Secondary progressed (local) sidereal bodies
		/// </summary>
		ctSecProg = 2,
		/// <summary>
		/// Arc-directed (local) sidereal bodies
		/// </summary>
		ctArcDirected = 3,
		/// <summary>
		/// Solar/Lunar return chart
		/// </summary>
		ctAnyReturn = 4,
		/// <summary>
		/// Combined (Davison) chart
		/// </summary>
		ctCombined = 5,
		/// <summary>
		/// Harmonic chart (dial)
		/// </summary>
		ctHarmonic = 6,
		/// <summary>
		/// Antiscia chart
		/// </summary>
		ctAntiscia = 7,
		/// <summary>
		/// Pre-natal (eclipse) chart
		/// </summary>
		ctPreNatal = 8,
		/// <summary>
		/// Planetary rising/setting chart
		/// </summary>
		ctRiseSet = 9,
		/// <summary>
		/// Lunar Phase Cycle charts
		/// </summary>
		ctLunarPhase = 10,
		/// <summary>
		/// Tertiary-progressed sidereal bodies
		/// </summary>
		ctTertProg = 11,
		/// <summary>
		/// Minor-progressed sidereal bodies
		/// </summary>
		ctMinorProg = 12,
		/// <summary>
		/// User progression method sidereal bodies
		/// </summary>
		ctUserProg = 13,
		/// <summary>
		/// Locality (contrary natal) chart
		/// </summary>
		ctLocality = 14,
		/// <summary>
		/// True tertiary chart
		/// </summary>
		ctTrueTertProg = 15,
		/// <summary>
		/// Vedic chart
		/// </summary>
		ctVedic = 16,

		/// <summary>
		/// Transits
		/// </summary>
		ctTransits = 17,

		// define new types here
		ctLast = ctTransits
	}

	/// <summary>
	/// Denotes male, female, event, or horary charts.
	/// </summary>
	public enum SFEventType //(TEventType)
	{
		/// <summary>
		/// Chart type is unspecified.
		/// </summary>
		EventType_Unspecified,
		/// <summary>
		/// Chart is male.
		/// </summary>
		EventType_Male,
		/// <summary>
		/// Chart is female.
		/// </summary>
		EventType_Female,
		/// <summary>
		/// Chart is "event" chart.
		/// </summary>
		EventType_Event,
		/// <summary>
		/// Chart is a horary chart.
		/// </summary>
		EventType_Horary,

		/// <summary>
		/// These are aliases, not types. First..Last spans 0..4 and Count is 5, which holds only
		/// while Horary is the highest type. Members have implicit values, so a type declared after
		/// Count would get 6. Last and Count must be moved to the new highest type. Enum.GetValues
		/// also lists the alias values.
		/// </summary>
		EventType_First = EventType_Unspecified,
		EventType_Last = EventType_Horary,
		EventType_Count = EventType_Horary + 1,

		// new types go here
	}
}
