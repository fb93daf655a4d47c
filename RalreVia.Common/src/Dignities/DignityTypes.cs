using System.Runtime.CompilerServices;

namespace RalreVia.Common.Dignities
{
	/// <summary>
	/// Options for weighting calculations in the Almuten score test.
	/// </summary>
	public enum AlmutenScoreType // (ADigTest)
	{
		/// <summary>
		/// Points in zodiacal sign rulership.
		/// </summary>
		as_InRulership = 0,
		/// <summary>
		/// Points in zodiacal sign exaltation.
		/// </summary>
		as_InExaltation,
		/// <summary>
		/// Points aligned with (in) triplicity rulership (with regard to sect).
		/// </summary>
		as_InTriplicityInSect,
		/// <summary>
		/// Points opposed to (out of) triplicity rulership (with regard to sect).
		/// </summary>
		as_InTriplicityOutSect,
		/// <summary>
		/// Points participating in triplicity rulership (with regard to Saturn).
		/// </summary>
		as_InTriplicityExtra,
		/// <summary>
		/// Points in zodiacal sign term.
		/// </summary>
		as_InTerm,
		/// <summary>
		/// Points in zodiacal sign decanate.
		/// </summary>
		as_InFace,
		/// <summary>
		/// Points in zodiacal sign detriment.
		/// </summary>
		as_InDeteriment,
		/// <summary>
		/// Points in zodiacal sign fall.
		/// </summary>
		as_InFall,
		/// <summary>
		/// Points within zodiacal sign rulership by mutual reception.
		/// </summary>
		as_MRSign,
		/// <summary>
		/// Points within zodiacal sign exaltation by mutual reception.
		/// </summary>
		as_MRExaltation,
		/// <summary>
		/// Points aligned with (in) triplicity rulership within zodiacal sign term rulership by mutual reception (with regard to sect).
		/// </summary>
		as_MRTriplicityInTerm,
		/// <summary>
		/// Points within zodiacal sign term rulership by mutual reception.
		/// </summary>
		as_MRTerm,
		/// <summary>
		/// Points within zodiacal sign decanate rulership by mutual reception.
		/// </summary>
		as_MRFace,
		/// <summary>
		/// Points at house cusps that have a planetary day lord as the sign ruler.
		/// </summary>
		as_DayPlanet,
		/// <summary>
		/// Points at house cusps that have a planetary hour lord as the sign ruler.
		/// </summary>
		as_HourPlanet
	}

	/// <summary>
	/// The type of keywords used for profections.
	/// </summary>
	public enum ProfectionBaseType  // (TProfectionBase)
	{
		/// <summary>
		/// Profections are based upon the Ascendant.
		/// </summary>
		ProfectionBase_Ascendant,
		/// <summary>
		/// Profections are based upon the Midheaven.
		/// </summary>
		ProfectionBase_Midheaven,
		/// <summary>
		/// Profections are based upon the natal Sun.
		/// </summary>
		ProfectionBase_Sun,
		/// <summary>
		/// Profections are based upon the natal Moon.
		/// </summary>
		ProfectionBase_Moon,
		/// <summary>
		/// Profections are based upon the natal Part of Fortune.
		/// </summary>
		ProfectionBase_PartFortune,
		/// <summary>
		/// Profections are based upon the sign Aries.
		/// </summary>
		ProfectionBase_Aries,
		/// <summary>
		/// Profections are based upon the sign Taurus.
		/// </summary>
		ProfectionBase_Taurus,
		/// <summary>
		/// Profections are based upon the sign Gemini.
		/// </summary>
		ProfectionBase_Gemimi,
		/// <summary>
		/// Profections are based upon the sign Cancer.
		/// </summary>
		ProfectionBase_Cancer,
		/// <summary>
		/// Profections are based upon the sign Leo.
		/// </summary>
		ProfectionBase_Leo,
		/// <summary>
		/// Profections are based upon the sign Virgo.
		/// </summary>
		ProfectionBase_Virgo,
		/// <summary>
		/// Profections are based upon the sign Libra.
		/// </summary>
		ProfectionBase_Libra,
		/// <summary>
		/// Profections are based upon the sign Scorpio.
		/// </summary>
		ProfectionBase_Scorpio,
		/// <summary>
		/// Profections are based upon the sign Sagittarius.
		/// </summary>
		ProfectionBase_Sagittarius,
		/// <summary>
		/// Profections are based upon the sign Capricorn.
		/// </summary>
		ProfectionBase_Capricorn,
		/// <summary>
		/// Profections are based upon the sign Aquarius.
		/// </summary>
		ProfectionBase_Aquarius,
		/// <summary>
		/// Profections are based upon the sign Pisces.
		/// </summary>
		ProfectionBase_Pisces,
		/// <summary>
		/// A constant defining the minimum allowable value of profection base.
		/// </summary>
		ProfectionBase_FirstItem = 0,
		/// <summary>
		/// A constant defining the maximum allowable value of profection base.
		/// </summary>
		ProfectionBase_LastItem = ProfectionBase_Pisces
	}
	
	/// <summary>
	/// The number of days used for calculating each profected sign.
	/// </summary>
	public enum ProfectionDayType // (TProfectionDayType)
	{
		/// <summary>
		/// Profected signs are based upon standard calendar days.
		/// </summary>
		ProfectionDay_Calendar = 0,
		/// <summary>
		/// Profected signs are based upon one twelfth of a month.
		/// </summary>
		ProfectionDay_OneTwelthMonth = 1
	}
	
	/// <summary>
	/// Determines how allocated profected signs are assigned to houses in the chart.
	/// </summary>
	public enum ProfectionHouseType // (TProfectionHouseStatus)
	{
		/// <summary>
		/// Profected signs are assigned on a whole-sign basis; their cusps generally align with house cusps.
		/// </summary>
		ProfectionHouse_WholeSign = 0,
		/// <summary>
		/// Profected signs are based upon their natural lengths and can span multiple houses.
		/// </summary>
		ProfectionHouse_NonWholeSign = 1
	}
	
	/// <summary>
	/// Denotes a level of profection, where profections can be nested at different levels.
	/// </summary>
	public enum ProfectionLevel // (TProfectionLevel)
	{
		/// <summary>
		/// Profections start at level 12 years, and step to levels 11 years, 10 years, ... etc.
		/// </summary>
		ProfectionLevel_12Year,

		/// <summary>
		/// Profections start at level 1 year, then 1 months, 1 day, 1 hour, etc.
		/// </summary>
		ProfectionLevel_Year,

		/// <summary>
		/// Profections start at level 1 month, then 1 day, 1 hour, 1 second, etc.
		/// </summary>
		ProfectionLevel_Month,

		/// <summary>
		/// Profections start at level 1 day, then 1 hour, 1 second, etc.
		/// </summary>
		ProfectionLevel_Day
	}
	
	/// <summary>
	/// The number of days used to determine the start of a new profected month.
	/// </summary>
	public enum ProfectionMonthType // (TProfectionMonthType)
	{
		/// <summary>
		/// Profected months are based upon standard calendar days (30 or 31 day months).
		/// </summary>
		ProfectionMonth_Calendar = 0,
		/// <summary>
		/// Profected months are based upon 28-day months.
		/// </summary>
		ProfectionMonth_28Day = 1,
		/// <summary>
		/// Profected months are based upon 30-day months.
		/// </summary>
		ProfectionMonth_30Day = 2,
		/// <summary>
		/// Profected months are based upon one twelfth of a profected year.
		/// </summary>
		ProfectionMonth_OneTwelthYear = 3
	}
	
	/// <summary>
	/// The number of days used to determine the start of a new profected year.
	/// </summary>
	public enum ProfectionYearType // (TProfectionYearType)
	{
		/// <summary>
		/// Profected years are based upon standard calendar 365-day yearss.
		/// </summary>
		ProfectionYear_Calendar = 0,
		/// <summary>
		/// Profected years are based upon 365.242190402-day years.
		/// </summary>
		ProfectionYear_Tropical,
		/// <summary>
		/// Profected years are based upon 360-day years.
		/// </summary>
		ProfectionYear_360Day
	}
	
	/// <summary>
	/// Options for selecting a system of rulerships.
	/// </summary>
	public enum RulershipType //(TDignity)
	{ 
		/// <summary>
		/// Modern rulership algorithm for dignities.
		/// </summary>
		RulershipType_Modern,
		/// <summary>
		/// Traditional rulership algorithm for dignities.
		/// </summary>
		RulershipType_Traditional,
		/// <summary>
		/// Esoteric rulership algorithm for dignities.
		/// </summary>
		RulershipType_Esoteric,
		/// <summary>
		/// Hierarchical rulership algorithm for dignities.
		/// </summary>
		RulershipType_Hierachical,
		/// <summary>
		/// Hellenistic rulership algorithm for dignities. Its value is 4, one past
		/// RulershipType_Last (which equals RulershipType_Hierachical, 3), so a range check or loop
		/// from RulershipType_First to RulershipType_Last does not include it. Any value added
		/// after this one also falls outside that range unless RulershipType_Last is moved.
		/// </summary>
		RulershipType_Hellenistic,
		/// <summary>
		/// Constant values that identify the first rulership type.
		/// </summary>
		RulershipType_First = RulershipType_Modern,
		/// <summary>
		/// Constant values that identify the last rulership type.
		/// </summary>
		RulershipType_Last = RulershipType_Hierachical
	}
	
	/// <summary>
	/// Describes a set of degrees of chart points for determining dignity terms.
	/// </summary>
	public struct TDegDigs // (TDegdig2)
	{
		/// <summary>
		/// Ptolemaic term.
		/// </summary>
		public byte PtolTerm;
		/// <summary>
		/// Egyptian term.
		/// </summary>
		public byte EgypTerm;
		/// <summary>
		/// User-defined term.
		/// </summary>
		public byte UserTerm;
		/// <summary>
		/// Ma De La Fo term.
		/// </summary>
		public byte MaDeLaFo;
		/// <summary>
		/// BD term.
		/// </summary>
		public byte Bd;
	}
	
	/// <summary>
	/// Identifies particular dignity tables.
	/// </summary>
	public enum TDigTableType //(TDigTables)
	{ 
		/// <summary>
		/// Rulership dignitary table.
		/// </summary>
		dtRuler = 0,
		/// <summary>
		/// Exaltation dignitary table.
		/// </summary>
		dtExalted = 1,
		/// <summary>
		/// Triplicity day/night rulership dignitary table.
		/// </summary>
		dtTripIn = 2,
		/// <summary>
		/// Triplicity (participating) rulership dignitary table.
		/// </summary>
		dtTripOut = 3,
		/// <summary>
		/// Triplicity extra rulership dignitary table.
		/// </summary>
		dtTripExtra = 4,
		/// <summary>
		/// Term rulership dignitary table.
		/// </summary>
		dtTerm = 5,
		/// <summary>
		/// Decanate rulership dignitary table.
		/// </summary>
		dtFace = 6,
		/// <summary>
		/// Detriment rulership dignitary table.
		/// </summary>
		dtDetriment = 7,
		/// <summary>
		/// Fall rulership dignitary table.
		/// </summary>
		dtFall = 8,
		/// <summary>
		/// Peregrine rulership dignitary table.
		/// </summary>
		dtPeregrine = 9,
		/// <summary>
		/// Internal value: number of dignitary tables.
		/// </summary>
		dtCount = 10
	}

	/// <summary>
	/// Defines a number of digits that are associated with a particular dignity (used in the TDignity class.)
	/// </summary>
	public struct TSignDigs // (TVarDigs2)
	{
		/// <summary>
		/// The rulership digit.
		/// </summary>
		public byte Ruler;
		/// <summary>
		/// The diurnal digit.
		/// </summary>
		public byte Diurnal;
		/// <summary>
		/// The exaltation digit.
		/// </summary>
		public byte Exalted;
		/// <summary>
		/// The degree of exaltation digit.
		/// </summary>
		public byte ExaltedDegree;
		/// <summary>
		/// The detriment digit.
		/// </summary>
		public byte Detriment;
		/// <summary>
		/// The fall digit.
		/// </summary>
		public byte Fall;
		/// <summary>
		/// The first decanate ruler.
		/// </summary>
		public byte Face0;
		/// <summary>
		/// The second decanate ruler.
		/// </summary>
		public byte Face1;
		/// <summary>
		/// The third decanate ruler.
		/// </summary>
		public byte Face2;
	}
	
	/// <summary>
	/// Identifies types of terms.
	/// </summary>
	public enum TTermType  // (TTerms)
	{ 
		/// <summary>
		/// Ptolemaic terms (dignities).
		/// </summary>
		termPtolemy = 0,
		/// <summary>
		/// Egyptian terms.
		/// </summary>
		termEgyptian = 1,
		/// <summary>
		/// User-defined terms.
		/// </summary>
		termUser = 2,
		/// <summary>
		/// Internal value: the number of term types.
		/// </summary>
		termCount = 3
	}
	
	/// <summary>
	/// Identifies particular triplicity tables.
	/// </summary>
	public enum TTripOrigin //(TTripTable)
	{ 
		/// <summary>
		/// Ptolemaic triplicities.
		/// </summary>
		trPtolemy = 0,
		/// <summary>
		/// Lilly triplicities.
		/// </summary>
		trLilly = 1,
		/// <summary>
		/// Dorothean triplicities.
		/// </summary>
		trDorothean = 2,
		/// <summary>
		/// Internal value: the number of triplicities.
		/// </summary>
		trCount = 3
	}
	
	/// <summary>
	/// Identifies types of triplicity sects.
	/// </summary>
	public enum TTripSect // (TTripSect)
	{ 
		/// <summary>
		/// Day sect.
		/// </summary>
		tripDay,
		/// <summary>
		/// Night sect.
		/// </summary>
		tripNight,
		/// <summary>
		/// Participating sect or triplicity.
		/// </summary>
		tripParticipating,
		/// <summary>
		/// Internal value: the count of triplicity sects.
		/// </summary>
		tripCount
	}

	/// <summary>
	/// Constant values for the zodiacal releasing method.
	/// </summary>
	public enum ZodiacalReleasingType  // (TZodiacalReleasing)
	{
		/// <summary>
		/// Zodiacal releasing based upon Lot of Spirit.
		/// </summary>
		ZodiacalReleasing_LotOfSpirit,
		/// <summary>
		/// Zodiacal releasing based upon Lot of Fortune.
		/// </summary>
		ZodiacalReleasing_LotOfFortune,
		/// <summary>
		/// Zodiacal releasing based upon Lot of Eros.
		/// </summary>
		ZodiacalReleasing_LotOfEros,
		/// <summary>
		/// Zodiacal releasing based upon sign Aries.
		/// </summary>
		ZodiacalReleasing_Aries,
		/// <summary>
		/// Zodiacal releasing based upon sign Taurus.
		/// </summary>
		ZodiacalReleasing_Taurus,
		/// <summary>
		/// Zodiacal releasing based upon sign Gemini.
		/// </summary>
		ZodiacalReleasing_Gemimi,
		/// <summary>
		/// Zodiacal releasing based upon sign Cancer.
		/// </summary>
		ZodiacalReleasing_Cancer,
		/// <summary>
		/// Zodiacal releasing based upon sign Leo.
		/// </summary>
		ZodiacalReleasing_Leo,
		/// <summary>
		/// Zodiacal releasing based upon sign Virgo.
		/// </summary>
		ZodiacalReleasing_Virgo,
		/// <summary>
		/// Zodiacal releasing based upon sign Libra.
		/// </summary>
		ZodiacalReleasing_Libra,
		/// <summary>
		/// Zodiacal releasing based upon sign Scorpio.
		/// </summary>
		ZodiacalReleasing_Scorpio,
		/// <summary>
		/// Zodiacal releasing based upon sign Sagittarius.
		/// </summary>
		ZodiacalReleasing_Sagittarius,
		/// <summary>
		/// Zodiacal releasing based upon sign Capricorn.
		/// </summary>
		ZodiacalReleasing_Capricorn,
		/// <summary>
		/// Zodiacal releasing based upon sign Aquarius.
		/// </summary>
		ZodiacalReleasing_Aquarius,
		/// <summary>
		/// Zodiacal releasing based upon sign Pisces.
		/// </summary>
		ZodiacalReleasing_Pisces,
		/// <summary>
		/// Constant value that identifies the minimum allowable value for zodiacal releasing base types.
		/// </summary>
		ZodiacalReleasing_FirstItem = ZodiacalReleasing_LotOfSpirit,
		/// <summary>
		/// Constant value that identifies the maximum allowable value for zodiacal releasing base types.
		/// </summary>
		ZodiacalReleasing_LastItem = ZodiacalReleasing_Pisces
	}
}
