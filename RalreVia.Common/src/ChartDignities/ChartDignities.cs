/*
 * Computes almuten scores for a chart, the planetary day and hour rulers, and nested profection
 * and zodiacal releasing timelines. calcAlmuten resolves one or more zodiac places: a single
 * degree, the chart's points, or compound summation points with optional dispositors. It looks up
 * the nine dignity rulers of each place and scores them, then a post-process totals scores per
 * planet. The Dignities rulerships object works as a shared cursor: a sign, triplicity or degree
 * index must be set before the matching record is read, and every helper here moves it. The
 * profection and releasing builders each return one list per level, and each deeper level
 * subdivides the current item of the level above.
 */
using System;
using System.Collections.Generic;
using RalreVia.Common.Dignities;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.ChartDignities;

public static class ChartDignities
{
  // One second, expressed in days.
  private const double PeriodBoundaryToleranceDays = 0.000011574074074074073d;

  /// <summary>
  /// Highest point number handled; the per-point arrays below have 51 slots so points 1 to 50 index
  /// directly, and slot 0 stands for no ruler.
  /// </summary>
  private const int MaxSF7 = 50;

  /// <summary>
  /// Markers written into specialItems when a point directly holds the dignity in slot dg; the
  /// array is indexed by TDigTableType slot number, so its order has to follow those slots up to
  /// dtFall.
  /// </summary>
  private static readonly string[] kSpecialStrings = new string[] { "+", "+", "+", "", "", "+", "+", "-", "-" };

  /// <summary>
  /// Selects which place source and which post-process calcAlmuten uses.
  /// </summary>
  private enum CalculationType
  {
    CalcType_Degree = 0,
    CalcType_Dignities = 1,
    CalcType_CompoundAlmuten = 2,
  }

  /// <summary>
  /// Returns an empty AlmutenResults when the chart has no points or the sect filter excludes the
  /// chart. It sets the rulership level and cursor indices on the passed dignities object and
  /// leaves them at whatever the last lookup set.
  /// </summary>
  public static AlmutenResults calcAlmuten(AlmutenDefn almuten, CalculatedChart chart,
    Dignities.Dignities dignities, double degreePos)
  {
    CalculationType calcType;
    // Example: degreePos = 12.5 gives the degree type whatever the summation points hold;
    // degreePos = -1 with SummationPoints[0] = 0 gives plain dignities.
    if (degreePos >= 0)
      calcType = CalculationType.CalcType_Degree;
    else if (almuten.almutenStruct.SummationPoints[0] == 0)
      calcType = CalculationType.CalcType_Dignities;
    else
      calcType = CalculationType.CalcType_CompoundAlmuten;

    AlmutenResults results = new AlmutenResults(chart, false);
    if (chart.chartPoints == null)
      return results;

    bool isDaytime = chart.chartPoints.isDaytimeChart;
    // DiurnalType 1 or 2 restricts the definition to one sect; any other value accepts both day
    // and night charts.
    switch (almuten.almutenStruct.DiurnalType)
    {
      case 1: // diurnal charts only
        if (!isDaytime) return results;
        break;
      case 2: // nocturnal charts only
        if (isDaytime) return results;
        break;
    }

    // In-sect and out-of-sect triplicity rulers swap with the chart's sect, so a day chart reads
    // tripDay as its in-sect ruler.
    TTripSect tripInSect = isDaytime ? TTripSect.tripDay : TTripSect.tripNight;
    TTripSect tripOutSect = isDaytime ? TTripSect.tripNight : TTripSect.tripDay;

    if (almuten.almutenStruct.HouseSystem > 0)
    {
      _ = chart.options.HSystem;
    }

    string partFile = almuten.partFile;
    TArabicPartsSet arabicPartsSet = almuten.arabicPartsSet;
    // A parts set is loaded from partFile only when the definition carries none or an empty one;
    // it is read only for summation points above 300.
    if ((arabicPartsSet == null || arabicPartsSet.parts.Count == 0) &&
        !string.IsNullOrEmpty(partFile))
      arabicPartsSet = TArabicPartsSet.FromSFTextFile(partFile);

    // places holds longitudes in degrees; its slots follow either the summation list or the scored
    // point order, depending on which branch fills it below.
    double[] places = new double[MaxSF7];
    int numberOfPlaces = 0;

    switch (calcType)
    {
      case CalculationType.CalcType_Degree:
        numberOfPlaces = 1;
        places[0] = degreePos;
        break;
      case CalculationType.CalcType_Dignities:
        // Standard chart dignities calculation uses SummationPoints[0] == 0.
        numberOfPlaces = 0;
        break;
      case CalculationType.CalcType_CompoundAlmuten:
        numberOfPlaces = ResolveCompoundPlaces(almuten, chart, dignities, tripInSect, tripOutSect, arabicPartsSet, places);
        break;
    }

    // Planet of the day and planet of the hour are used only when both scores are set.
    int planetOfDayID = 0;
    // Both IDs stay 0 when the hour calculation is invalid, and the compound post-process only
    // adds day and hour scores for IDs above 0.
    int planetOfHourID = 0;
    if (almuten.almutenStruct.Scores[(int)AlmutenScoreType.as_DayPlanet] != 0 &&
        almuten.almutenStruct.Scores[(int)AlmutenScoreType.as_HourPlanet] != 0)
    {
      PlanetaryHourResults planetaryHourResults = calcPlanetaryHourForChart(chart);
      if (planetaryHourResults.isValid)
      {
        planetOfDayID = planetaryHourResults.planetOfDayID;
        planetOfHourID = planetaryHourResults.planetOfHourID;
      }
    }

    // The rulership level is set before any dignity lookup below reads the tables.
    dignities.rulerships.rulershipLevel = almuten.almutenStruct.Rulerships;

    // Indexed by point number. hasDignity marks points that can hold any dignity under this
    // definition; peregrine starts true and is cleared when a dignity or, by definition flags, a
    // reception is found.
    bool[] hasDignity = new bool[51];
    bool[] peregrine = new bool[51];
    int[] pntScores = new int[51];

    for (int pt = 1; pt <= MaxSF7; pt++)
      peregrine[pt] = true;

    // Dignity pre-pass marks sign rulers, exaltation rulers and face rulers.
    for (int sgn_0b = 0; sgn_0b < 12; sgn_0b++)
    {
      // Setting signIndex first is required: signDigs is read after it and must describe this
      // sign.
      dignities.rulerships.signRulerShips.signIndex = sgn_0b;
      TSignDigs signDigs = dignities.rulerships.signRulerShips.signDigs;
      hasDignity[signDigs.Ruler] = true;
      hasDignity[signDigs.Exalted] = true;
      hasDignity[signDigs.Face0] = true;
      hasDignity[signDigs.Face1] = true;
      hasDignity[signDigs.Face2] = true;
    }

    // Dignity pre-pass marks triplicity and term rulers.
    for (int trp_0b = 0; trp_0b < 4; trp_0b++)
    {
      dignities.rulerships.triplicityIndex = trp_0b;
      TTripDigs tripDigs = dignities.rulerships.triplicityDignities.triplicity;
      // All three sect variants are marked, since which one applies depends on the place being
      // scored, not on the point.
      hasDignity[tripDigs.GetRuler(tripInSect, (TTripOrigin)almuten.almutenStruct.TriplicityType)] = true;
      hasDignity[tripDigs.GetRuler(tripOutSect, (TTripOrigin)almuten.almutenStruct.TriplicityType)] = true;
      hasDignity[tripDigs.GetRuler(TTripSect.tripParticipating, (TTripOrigin)almuten.almutenStruct.TriplicityType)] = true;
    }

    // Only the term table chosen by TermType is walked; any other term type marks no term rulers.
    for (int dg_0b = 0; dg_0b < 360; dg_0b++)
    {
      dignities.rulerships.degreeIndex = dg_0b;
      switch ((TTermType)almuten.almutenStruct.TermType)
      {
        case TTermType.termPtolemy:
          hasDignity[dignities.rulerships.degreeDignities.degree.PtolTerm] = true;
          break;
        case TTermType.termEgyptian:
          hasDignity[dignities.rulerships.degreeDignities.degree.EgypTerm] = true;
          break;
        case TTermType.termUser:
          hasDignity[dignities.rulerships.degreeDignities.degree.UserTerm] = true;
          break;
      }
    }

    // Day and hour rulers count as having dignity even if no table names them.
    if (planetOfDayID >= 0 && planetOfDayID <= MaxSF7)
      hasDignity[planetOfDayID] = true;
    if (planetOfHourID >= 0 && planetOfHourID <= MaxSF7)
      hasDignity[planetOfHourID] = true;

    // Points 20 and 21 are excluded from scoring even when a table named them, overriding the
    // pre-pass.
    hasDignity[20] = false;
    hasDignity[21] = false;

    int[] details = new int[51];
    int[] placementMap = new int[51];
    int scoredPlaces = 0;

    // With DegreeAlmutens set, every point 1 to 50 becomes its own place: its longitude goes into
    // places in order, placementMap records the point behind each slot, and points without dignity
    // get -99 up front. Without DegreeAlmutens only the -99 marks are made, indexed by point
    // number.
    for (int sf = 1; sf <= MaxSF7; sf++)
    {
      if (almuten.almutenStruct.DegreeAlmutens != 0)
      {
        placementMap[scoredPlaces] = sf;
        details[scoredPlaces] = 0;
        places[scoredPlaces] = chart.chartPoints.basicPointPositions.position[sf].celestial.longitude;
        if (!hasDignity[sf]) details[scoredPlaces] = -99;
        scoredPlaces++;
        // numberOfPlaces follows the slot count, replacing any count set by the switch above.
        numberOfPlaces = scoredPlaces;
      }
      else if (!hasDignity[sf])
      {
        details[sf] = -99;
      }
    }

    // The degree type restores its single place, because the DegreeAlmutens loop may have
    // overwritten places[0] and the count.
    if (calcType == CalculationType.CalcType_Degree)
    {
      numberOfPlaces = 1;
      places[0] = degreePos;
    }

    // For the plain dignities type without DegreeAlmutens, numberOfPlaces is 0 here, so no point
    // results are produced.
    for (int pt_idx = 0; pt_idx < numberOfPlaces; pt_idx++)
    {
      int[] tableItems = new int[10];
      AlmutenPointResult pntResult = new AlmutenPointResult();
      // A result is appended before the negative-place check, so a skipped place still leaves an
      // empty entry and result indices stay aligned with places.
      results.almutenPointResults.Add(pntResult);

      if (places[pt_idx] < 0) continue;

      // Adding 360 keeps the argument positive after SignBoundary is subtracted. trip0Based puts
      // signs 0, 4 and 8 in triplicity 0, signs 1, 5 and 9 in 1, and so on. face0Based is the 10°
      // third within the shifted sign: with SignBoundary 0, a place at 45.0 lies 15 into its sign,
      // and 15 / 10 truncates to face 1.
      int sign0Based = AngleMath.InSign(places[pt_idx] + 360d - almuten.almutenStruct.SignBoundary) - 1;
      int trip0Based = sign0Based % 4;
      int degree0Based = (int)Math.Truncate(places[pt_idx]);
      int face0Based  = (int)Math.Truncate(AngleMath.modulus(places[pt_idx] - almuten.almutenStruct.SignBoundary, 30d) / 10d);
      int placeInt    = (int)Math.Truncate(places[pt_idx]);
      // With SignBoundary 1, places whose whole degree satisfies (placeInt - 1) % 30 == 1 move the
      // term degree back one. Example: placeInt 32 gives 31 % 30 = 1, so degree 31 is used.
      if (almuten.almutenStruct.SignBoundary == 1 && (placeInt - 1) % 30 == 1)
        degree0Based = (degree0Based + 359) % 360;

      // The three cursor indices are set together so the three records read next all describe this
      // place.
      dignities.rulerships.signRulerShips.signIndex = sign0Based;
      dignities.rulerships.triplicityIndex = trip0Based;
      dignities.rulerships.degreeIndex = degree0Based;
      TSignDigs signDigs = dignities.rulerships.signRulerShips.signDigs;
      TTripDigs tripDigs = dignities.rulerships.triplicityDignities.triplicity;
      TDegDigs degDigs = dignities.rulerships.degreeDignities.degree;

      tableItems[(int)TDigTableType.dtRuler] = signDigs.Ruler;
      tableItems[(int)TDigTableType.dtExalted] = signDigs.Exalted;
      tableItems[(int)TDigTableType.dtTripIn] = tripDigs.GetRuler(tripInSect, (TTripOrigin)almuten.almutenStruct.TriplicityType);
      tableItems[(int)TDigTableType.dtTripOut] = tripDigs.GetRuler(tripOutSect, (TTripOrigin)almuten.almutenStruct.TriplicityType);
      tableItems[(int)TDigTableType.dtTripExtra] = tripDigs.GetRuler(TTripSect.tripParticipating, (TTripOrigin)almuten.almutenStruct.TriplicityType);
      // An unknown TermType leaves the term slot 0, meaning no ruler.
      tableItems[(int)TDigTableType.dtTerm] = (TTermType)almuten.almutenStruct.TermType switch
      {
        TTermType.termPtolemy => degDigs.PtolTerm,
        TTermType.termEgyptian => degDigs.EgypTerm,
        TTermType.termUser => degDigs.UserTerm,
        _ => 0
      };
      tableItems[(int)TDigTableType.dtFace] = face0Based switch
      {
        0 => signDigs.Face0,
        1 => signDigs.Face1,
        _ => signDigs.Face2
      };
      tableItems[(int)TDigTableType.dtDetriment] = signDigs.Detriment;
      tableItems[(int)TDigTableType.dtFall] = signDigs.Fall;
      // Only slots up to dtFall are copied; the dtPeregrine slot is reported through specialItems
      // instead.
      for (int i = 0; i <= (int)TDigTableType.dtFall; i++)
        pntResult.tableItems[i] = tableItems[i];

      // Point-by-point scoring happens only for the plain dignities type; the degree and compound
      // types are totalled later from tableItems.
      if (calcType == CalculationType.CalcType_Dignities)
      {
        int passStart;
        int passEnd;
        // With DegreeAlmutens each place is scored only for its own point in slot pt_idx;
        // otherwise slots 0 to 49 of placementMap are scanned.
        if (almuten.almutenStruct.DegreeAlmutens != 0)
        {
          passStart = passEnd = pt_idx;
        }
        else
        {
          passStart = 0;
          passEnd = 49;
        }

        for (int sf = passStart; sf <= passEnd; sf++)
        {
          int point = placementMap[sf];
          // An unmapped slot or a point without dignity sets this place's score to -99, and that
          // slot is not scored further.
          if (point == 0 || !hasDignity[point])
          {
            pntResult.almutenPointScore.score = -99;
            continue;
          }

          // Each dignity slot is compared with the point: a direct match scores, and a mismatch
          // tries mutual reception for that slot.
          for (int dg = (int)TDigTableType.dtRuler;
               dg <= (int)TDigTableType.dtFall;
               dg++)
          {
            // The out-of-sect and participating triplicity rulers earn no score here, but they
            // still remove peregrine status when the point holds them.
            if (dg == (int)TDigTableType.dtTripOut ||
                dg == (int)TDigTableType.dtTripExtra)
            {
              // Skip mutual reception for these triplicity rulers.
              if (tableItems[dg] == point)
                peregrine[point] = false;
              continue;
            }

            if (tableItems[dg] == point)
            {
              // Scores is indexed by the same slot numbers as TDigTableType here, so a match in
              // detriment or fall adds those slots' configured values too.
              details[sf] += almuten.almutenStruct.Scores[dg];
              pntResult.specialItems[dg] = kSpecialStrings[dg];
              // Only these five dignities clear peregrine; matching detriment or fall does not.
              if (dg is (int)TDigTableType.dtRuler or
                        (int)TDigTableType.dtExalted or
                        (int)TDigTableType.dtTripIn or
                        (int)TDigTableType.dtTerm or
                        (int)TDigTableType.dtFace)
              {
                peregrine[point] = false;
              }
            }
            else
            {
              // Score mutual reception in dignity order.
              ProcessMutualReception(almuten, chart, dignities,
                sign0Based, trip0Based, placeInt, face0Based,
                dg, point, tableItems, ref details, ref peregrine, hasDignity, tripInSect, pntResult);
            }
          }

          // Peregrine is judged after every slot, so any clearing match or reception in the loop
          // above counts.
          if (peregrine[point])
          {
            details[sf] += almuten.almutenStruct.PeregrineScore;
            pntResult.specialItems[(int)TDigTableType.dtPeregrine] = "p";
          }

          // With several passes, the last scored point overwrites this result's point and score.
          pntResult.almutenPointScore.point = point;
          pntResult.almutenPointScore.score = details[sf];
        }
      }
    }

    // The plain dignities type has no post-process and returns the per-place results as built.
    switch (calcType)
    {
      case CalculationType.CalcType_Degree:
        ApplyDegreePostProcess(results, almuten);
        break;
      case CalculationType.CalcType_CompoundAlmuten:
        ApplyCompoundPostProcess(results, almuten, chart, hasDignity, planetOfDayID, planetOfHourID);
        break;
    }

    return results;
  }

  // Compound place resolution.
  private static int ResolveCompoundPlaces(AlmutenDefn almuten, CalculatedChart chart,
    Dignities.Dignities dignities, TTripSect tripInSect, TTripSect tripOutSect,
    TArabicPartsSet arabicPartsSet, double[] places)
  {
    int numberOfPlaces = 0;
    for (int sf = 0; sf < 36; sf++)
    {
      int summationPoint = almuten.almutenStruct.SummationPoints[sf];
      if (summationPoint == 0)
      {
        numberOfPlaces = sf;
        break;
      }

      int dignType = summationPoint / 1000;
      int pointNo = summationPoint % 1000;
      // Point numbers up to 50 read chart longitudes, 201 to 212 read cusps 1 to 12, and above 300
      // read Arabic parts. All other numbers, including 51 to 200 and 213 to 300, go to
      // ResolveSpecialPoint.
      if (pointNo <= MaxSF7)
      {
        places[sf] = chart.chartPoints.basicPointPositions.position[pointNo].celestial.longitude;
        // For night charts with the OldPartFortune option, point 26 is recomputed as point 22 +
        // point 3 - point 1, reduced by mod360.
        if (pointNo == 26 && !chart.chartPoints.isDaytimeChart &&
            chart.chartPoints.calcOptions.OldPartFortune)
          places[sf] = AngleMath.mod360(chart.chartPoints.basicPointPositions.position[22].celestial.longitude +
                       chart.chartPoints.basicPointPositions.position[3].celestial.longitude -
                       chart.chartPoints.basicPointPositions.position[1].celestial.longitude);
      }
      else if (pointNo >= 201 && pointNo <= 212)
      {
        int cuspNo = pointNo - 200;
        places[sf] = chart.chartPoints.basicPointPositions.cusps[cuspNo];
      }
      else if (pointNo > 300)
      {
        // 301+ are Arabic parts, calculated on a temporary chart.
        int partNo = pointNo - 300;
        // Part numbers are 1-based in the summation code, so 301 selects parts[0]; an out-of-range
        // part leaves the place at its initial 0.
        if (arabicPartsSet != null && partNo >= 1 && partNo <= arabicPartsSet.parts.Count)
        {
          var part = arabicPartsSet.parts[partNo - 1];
          // A one-point temporary chart is calculated from this chart's data, options and aspect
          // set, and its only point is read back at index 0.
          TChartPoints tempPts = new TChartPoints();
          tempPts.addPointDefinition(TChartPointDefinition.AsArabicPart(part));
          CalculatedChart tempChart = new CalculatedChart();
          tempChart.calculateChart(chart.chart, chart.options, tempPts, chart.aspectSet);
          places[sf] = tempChart.chartPoints.points[0].positionCelestial.longitude;
        }
      }
      else
      {
        places[sf] = ResolveSpecialPoint(pointNo, chart);
      }

      // A dignType above 0 replaces the resolved place with the longitude of that place's ruler of
      // the chosen kind; a ruler of 0 leaves the place as resolved.
      int placeRulerRef = ResolveDispositor(dignType, places[sf], almuten, dignities, tripInSect, tripOutSect);
      if (placeRulerRef > 0) places[sf] = chart.chartPoints.basicPointPositions.position[placeRulerRef].celestial.longitude;
    }

    // The count can still be 0 here while SummationPoints[0] is non-zero only if all 36 entries
    // were non-zero, because an earlier 0 would have set the count.
    if (numberOfPlaces == 0 && almuten.almutenStruct.SummationPoints[0] != 0)
      numberOfPlaces = 36;
    return numberOfPlaces;
  }

  // Special summation place resolution.
  private static double ResolveSpecialPoint(int pnum, CalculatedChart chart)
  {
    var bp = chart.chartPoints.basicPointPositions.position;
    // The time comes from the event details, then from the stored natal details, and is 0 when
    // neither is available.
    double jd = chart.chartPoints.eventDetails?.JDUT ?? chart.chart?.StoredChart.NatalDetails.JDUT ?? 0;
    switch (pnum)
    {
      case 101:
        return bp[39].celestial.longitude;
      case 102:
        return bp[40].celestial.longitude;
      case 103:
        // Element 0 of xxCelestial is taken as the longitude; codes 104 and 108 return the
        // opposite points of 103 and 107.
        return TChartPoints.calcNextLunationFromJDUT(jd, -1, true).xxCelestial[0];
      case 104:
        return AngleMath.mod360(TChartPoints.calcNextLunationFromJDUT(jd, -1, true).xxCelestial[0] + 180);
      case 105:
      {
        // Whichever of the lunation point and its opposite lies closer to point 23.
        var lunation = TChartPoints.calcNextLunationFromJDUT(jd, -1, true);
        // Both distances come from range180, and only a strictly smaller one picks the lunation.
        // Example: point 23 at 100 and the lunation at 10 give 90 and -90, equal in size, so 190
        // is returned.
        double toLunation = AngleMath.range180(bp[23].celestial.longitude - lunation.xxCelestial[0]);
        double toOpposite = AngleMath.range180(bp[23].celestial.longitude - (lunation.xxCelestial[0] + 180));
        if (Math.Abs(toLunation) < Math.Abs(toOpposite))
          return AngleMath.mod360(lunation.xxCelestial[0]);
        return AngleMath.mod360(lunation.xxCelestial[0] + 180);
      }
      case 106:
        return TChartPoints.calcNextLunationFromJDUT(jd, 0, true).xxCelestial[0];
      case 107:
        return TChartPoints.calcNextLunationFromJDUT(jd, 180, true).xxCelestial[0];
      case 108:
        return AngleMath.mod360(TChartPoints.calcNextLunationFromJDUT(jd, 180, true).xxCelestial[0] + 180);
      default:
        return 0;
    }
  }

  // Place-level dispositor resolution.
  private static int ResolveDispositor(int ptype, double pos, AlmutenDefn almuten, Dignities.Dignities dignities, TTripSect tripInSect, TTripSect tripOutSect)
  {
    switch (ptype)
    {
      case 0: return 0; // the place itself
      case 1: // sign ruler
        dignities.rulerships.signRulerShips.signIndex = AngleMath.InSign(pos) - 1;
        return dignities.rulerships.signRulerShips.signDigs.Ruler;
      case 2: // triplicity ruler (in sect)
        {
          int spos = AngleMath.InSign(pos);
          dignities.rulerships.triplicityIndex = (spos - 1) % 4;
          return dignities.rulerships.triplicityDignities.triplicity.GetRuler(tripInSect, (TTripOrigin)almuten.almutenStruct.TriplicityType);
        }
      case 3: // term ruler
        {
          // Example: with SignBoundary 1, a place at 0.5 gives mod360(-0.5) = 359.5, so degree
          // index 359.
          int place0Based = (int)Math.Truncate(AngleMath.mod360(pos - almuten.almutenStruct.SignBoundary));
          dignities.rulerships.degreeIndex = place0Based;
          return (TTermType)almuten.almutenStruct.TermType switch
          {
            TTermType.termPtolemy => dignities.rulerships.degreeDignities.degree.PtolTerm,
            TTermType.termEgyptian => dignities.rulerships.degreeDignities.degree.EgypTerm,
            TTermType.termUser => dignities.rulerships.degreeDignities.degree.UserTerm,
            _ => 0
          };
        }
      case 4: // face ruler
        {
          // Faces are 10° thirds of the boundary-shifted sign; a place 25° into that sign gives
          // phase 2.
          int phase = (int)Math.Truncate(AngleMath.modulus(pos - almuten.almutenStruct.SignBoundary, 30d) / 10d);
          dignities.rulerships.signRulerShips.signIndex = AngleMath.InSign(pos) - 1;
          TSignDigs signDigs = dignities.rulerships.signRulerShips.signDigs;
          return phase switch { 0 => signDigs.Face0, 1 => signDigs.Face1, _ => signDigs.Face2 };
        }
      case 5: // triplicity ruler (contrary to sect)
        {
          int spos = AngleMath.InSign(pos);
          dignities.rulerships.triplicityIndex = (spos - 1) % 4;
          return dignities.rulerships.triplicityDignities.triplicity.GetRuler(tripOutSect, (TTripOrigin)almuten.almutenStruct.TriplicityType);
        }
      case 6: // triplicity ruler (participating)
        {
          int spos = AngleMath.InSign(pos);
          dignities.rulerships.triplicityIndex = (spos - 1) % 4;
          return dignities.rulerships.triplicityDignities.triplicity.GetRuler(TTripSect.tripParticipating, (TTripOrigin)almuten.almutenStruct.TriplicityType);
        }
      default: return 0;
    }
  }

  // Mutual-reception scoring and the {m} marker.
  private static void ProcessMutualReception(AlmutenDefn almuten, CalculatedChart chart,
    Dignities.Dignities dignities, int sign, int trip, int degree, int face,
    int cat, int SFPoint, int[] table, ref int[] pntScores, ref bool[] peregrine, bool[] hasDignity,
    TTripSect tripInSect, AlmutenPointResult result)
  {
    int idx_0b = SFPoint - 1;
    TAlmutenDefn almBits = almuten.almutenStruct;
    TPointAllSystems[] bp  = chart.chartPoints.basicPointPositions.position;
    int itemI = 0; // ruler of the place for this dignity
    int itemJ = 0; // ruler of itemI's own position for this dignity

    switch (cat)
    {
      case (int)TDigTableType.dtRuler:
      {
        dignities.rulerships.signRulerShips.signIndex = sign;
        itemI = dignities.rulerships.signRulerShips.signDigs.Ruler;
        // The sign of itemI's position uses the same boundary shift as the place's own sign.
        int anti = AngleMath.InSign(bp[itemI].celestial.longitude + 360 - almBits.SignBoundary) - 1;
        dignities.rulerships.signRulerShips.signIndex = anti;
        itemJ = dignities.rulerships.signRulerShips.signDigs.Ruler;
        if (itemJ > 0 && SFPoint == itemJ) // cancels peregrine regardless of hasDignity
        {
          pntScores[idx_0b] += almBits.Scores[(int)AlmutenScoreType.as_MRSign];
          if (almBits.CancelPeregrineMRs[0] == -1) peregrine[SFPoint] = false;
        }
        break;
      }
      case (int)TDigTableType.dtExalted:
      {
        dignities.rulerships.signRulerShips.signIndex = sign;
        itemI = dignities.rulerships.signRulerShips.signDigs.Exalted;
        // A sign without an exaltation ruler gives 0 and is skipped. Unlike the rulership case,
        // both points must also have dignity.
        if (itemI > 0)
        {
          int anti = AngleMath.InSign(bp[itemI].celestial.longitude + 360 - almBits.SignBoundary) - 1;
          dignities.rulerships.signRulerShips.signIndex = anti;
          itemJ = dignities.rulerships.signRulerShips.signDigs.Exalted;
          if (SFPoint == itemJ && hasDignity[itemI] && hasDignity[itemJ])
          {
            pntScores[idx_0b] += almBits.Scores[(int)AlmutenScoreType.as_MRExaltation];
            if (almBits.CancelPeregrineMRs[1] == -1) peregrine[SFPoint] = false;
          }
        }
        break;
      }
      case (int)TDigTableType.dtTripIn:
      {
        dignities.rulerships.triplicityIndex = trip;
        itemI = dignities.rulerships.triplicityDignities.triplicity.GetRuler(tripInSect, (TTripOrigin)almBits.TriplicityType);
        // Both lookups use the in-sect ruler; the triplicity of itemI's position is its 0-based
        // sign modulo 4.
        int anti = (AngleMath.InSign(bp[itemI].celestial.longitude + 360 - almBits.SignBoundary) - 1) % 4;
        dignities.rulerships.triplicityIndex = anti;
        itemJ = dignities.rulerships.triplicityDignities.triplicity.GetRuler(tripInSect, (TTripOrigin)almBits.TriplicityType);
        if (SFPoint == itemJ)
        {
          pntScores[idx_0b] += almBits.Scores[(int)AlmutenScoreType.as_MRTriplicityInTerm];
          if (almBits.CancelPeregrineMRs[2] == -1) peregrine[SFPoint] = false;
        }
        break;
      }
      case (int)TDigTableType.dtTerm:
      {
        dignities.rulerships.degreeIndex = degree;
        itemI = (TTermType)almBits.TermType switch
        {
          TTermType.termPtolemy => dignities.rulerships.degreeDignities.degree.PtolTerm,
          TTermType.termEgyptian => dignities.rulerships.degreeDignities.degree.EgypTerm,
          TTermType.termUser => dignities.rulerships.degreeDignities.degree.UserTerm,
          _ => 0
        };
        // itemI's degree is its truncated longitude without the SignBoundary shift. When
        // SignBoundary is 1 and that degree starts a sign, e.g. 30, the index becomes the degree
        // before the place's own degree, so place degree 0 gives 359.
        int anti = (int)Math.Truncate(bp[itemI].celestial.longitude);
        if (almBits.SignBoundary == 1 && anti % 30 == 0)
          anti = (degree + 359) % 360;
        dignities.rulerships.degreeIndex = anti;
        itemJ = (TTermType)almBits.TermType switch
        {
          TTermType.termPtolemy => dignities.rulerships.degreeDignities.degree.PtolTerm,
          TTermType.termEgyptian => dignities.rulerships.degreeDignities.degree.EgypTerm,
          TTermType.termUser => dignities.rulerships.degreeDignities.degree.UserTerm,
          _ => 0
        };
        if (SFPoint == itemJ)
        {
          pntScores[idx_0b] += almBits.Scores[(int)AlmutenScoreType.as_MRTerm];
          if (almBits.CancelPeregrineMRs[3] == -1) peregrine[SFPoint] = false;
        }
        break;
      }
      case (int)TDigTableType.dtFace:
      {
        dignities.rulerships.signRulerShips.signIndex = sign;
        TSignDigs signDigs = dignities.rulerships.signRulerShips.signDigs;
        itemI = face switch { 0 => signDigs.Face0, 1 => signDigs.Face1, _ => signDigs.Face2 };
        int anti = AngleMath.InSign(bp[itemI].celestial.longitude + 360 - almBits.SignBoundary) - 1;
        dignities.rulerships.signRulerShips.signIndex = anti;
        // The face of itemI comes from its own longitude's offset within the boundary-shifted
        // sign.
        int phase = (int)Math.Truncate(AngleMath.modulus(bp[itemI].celestial.longitude - almBits.SignBoundary, 30d) / 10d);
        TSignDigs signDigs2 = dignities.rulerships.signRulerShips.signDigs;
        itemJ = phase switch { 0 => signDigs2.Face0, 1 => signDigs2.Face1, _ => signDigs2.Face2 };
        if (SFPoint == itemJ)
        {
          pntScores[idx_0b] += almBits.Scores[(int)AlmutenScoreType.as_MRFace];
          if (almBits.CancelPeregrineMRs[4] == -1) peregrine[SFPoint] = false;
        }
        break;
      }
    }

    // Every marker condition includes SFPoint == itemJ, so the marker only appears on slots where
    // a reception score was added above.
    if (cat is (int)TDigTableType.dtRuler or (int)TDigTableType.dtExalted or (int)TDigTableType.dtTripIn or (int)TDigTableType.dtTerm or
      (int)TDigTableType.dtFace)
    {
      // The "m" marker requires both hasDignity flags and CancelPeregrineMRs[0] == -1.
      if (itemI > 0 && SFPoint == itemJ && hasDignity[itemI] &&
          hasDignity[itemJ] && almBits.CancelPeregrineMRs[0] == -1)
      {
        result.specialItems[cat] = "m";
      }
    }
  }

  // Degree-almuten post-processing: keeps the highest-scoring planets.
  private static void ApplyDegreePostProcess(AlmutenResults results, AlmutenDefn almuten)
  {
    int[] sfScores = new int[51];
    // sfScores[0] collects slots with no ruler and is never read afterwards.
    if (results.almutenPointResults.Count == 0) return;
    AlmutenPointResult pntResult = results.almutenPointResults[0];
    for (int dg = 0; dg <= (int)TDigTableType.dtFall; dg++)
    {
      int ptRef = pntResult.tableItems[dg];
      if (ptRef >= 0 && ptRef <= MaxSF7)
        sfScores[ptRef] += almuten.almutenStruct.Scores[dg];
    }
    var winners = new List<int>();
    int high = 1;
    for (int pt = 1; pt < 12; pt++)
    {
      if (sfScores[pt] > high)
      {
        winners.Clear();
        winners.Add(pt);
        high = sfScores[pt];
      }
      else if (sfScores[pt] == high)
      {
        winners.Add(pt);
      }
    }
    // The detailed table for the degree is discarded; the results then hold only the winners, each
    // carrying the shared high score.
    results.almutenPointResults.Clear();
    foreach (int ptNo in winners)
    {
      results.almutenPointResults.Add(new AlmutenPointResult
      {
        almutenPointScore = new AlmutenPointScore { point = ptNo, score = high }
      });
    }
  }

  // Compound-almuten post-processing for dignity, house-placement, and day/hour scores.
  private static void ApplyCompoundPostProcess(AlmutenResults results, AlmutenDefn almuten,
    CalculatedChart chart, bool[] hasDignity, int planetOfDay, int planetOfHour)
  {
    int[] sfScores = new int[51];
    foreach (var pntResult in results.almutenPointResults)
      for (int dg = 0; dg <= (int)TDigTableType.dtFall; dg++)
      {
        int ptRef = pntResult.tableItems[dg];
        if (ptRef >= 0 && ptRef <= MaxSF7)
          sfScores[ptRef] += almuten.almutenStruct.Scores[dg];
      }

    if (planetOfDay > 0 && planetOfDay <= MaxSF7)
      sfScores[planetOfDay] += almuten.almutenStruct.Scores[(int)AlmutenScoreType.as_DayPlanet];
    if (planetOfHour > 0 && planetOfHour <= MaxSF7)
      sfScores[planetOfHour] += almuten.almutenStruct.Scores[(int)AlmutenScoreType.as_HourPlanet];

    for (int pt = 1; pt < 12; pt++)
    {
      if (hasDignity[pt])
      {
        double loc = chart.chartPoints.basicPointPositions.position[pt].celestial.longitude;
        int housePnt = chart.chartPoints.isInHouse(loc);
        // CuspOffset is chosen by house number modulo 3. If moving the point forward by that
        // offset enters another house, it counts as the next house, with 12 wrapping to 1.
        // Example: offset 5 and a point 3° before the 10th cusp counts as house 10.
        int quadrant = housePnt % 3;
        float cuspOffset = almuten.almutenStruct.CuspOffset[quadrant];
        if (cuspOffset > 0f)
        {
          int cuspHouse = chart.chartPoints.isInHouse(AngleMath.mod360(loc + cuspOffset));
          if (cuspHouse != housePnt) housePnt = housePnt % 12 + 1;
        }
        // HousePoints is 0-based, so house 1 reads index 0.
        sfScores[pt] += almuten.almutenStruct.HousePoints[housePnt - 1];
      }
    }

    results.almutenPointResults.Clear();
    for (int pt = 1; pt < 12; pt++)
    {
      if (sfScores[pt] > 0)
      {
        results.almutenPointResults.Add(new AlmutenPointResult
        {
          almutenPointScore = new AlmutenPointScore { point = pt, score = sfScores[pt] }
        });
      }
    }
    results.almutenPointResults.Sort((a, b) => b.almutenPointScore.score.CompareTo(a.almutenPointScore.score));
  }

  /// <summary>
  /// Returns isValid false when chart points or event details are missing, or when the Sun does not
  /// cross the horizon. Otherwise it fills the weekday ruler, the hour ruler, the hour number (day
  /// hours counted from 0, night hours offset by 12) and the minutes elapsed and left in the
  /// current hour.
  /// </summary>
  public static PlanetaryHourResults calcPlanetaryHourForChart(CalculatedChart chart)
  {
    PlanetaryHourResults rats = new() { isValid = false };
    if (chart.chartPoints == null || chart.chartPoints.eventDetails == null)
      return rats;

    // Planet ruling each weekday, Sunday first.
    int[] daysOfWeek = new int[] { 3, 1, 7, 5, 8, 6, 9 };

    // Offset into the hour sequence for the first hour of each weekday.
    int[] hoursOfDayBegin = new int[] { 0, 3, 6, 2, 5, 1, 4 };

    // Planetary hour rulers in Chaldean order, starting with the Sun.
    int[] hoursOfDay = new int[] { 3, 6, 5, 1, 9, 8, 7 };

    // Day of week uses the chart's time zone.
    double jdUtForWeekDay = chart.chartPoints.calcParameters.JDUTCalc -
                            (chart.chartPoints.eventDetails.TimeZone.Zone / 24d);
    // The day index is JD + 1.5 truncated, taken modulo 7, which gives 0 for Sunday to match the
    // Sunday-first tables. The double modulo keeps a negative remainder within 0 to 6.
    int idxOfDayOfWeek = (int)Math.Truncate(jdUtForWeekDay + 1.5);
    idxOfDayOfWeek = ((idxOfDayOfWeek % 7) + 7) % 7;

    TPointAllSystems sunInfo = chart.chartPoints.basicPointPositions.position[3];

    double raSunLocal = sunInfo.equatorial.RA;
    double decSunLocal = sunInfo.equatorial.Declination;

    // The Sun's hour angle in degrees, reduced by range180: 0 at upper culmination and negative
    // before it.
    double howFarSunRising = AngleMath.range180(
      chart.chartPoints.calcParameters.RAMCRadix - raSunLocal);

    TPointSpeculum speculumInfo = TPointSpeculum.getSpeculumForRAMC(
      chart.chartPoints.calcParameters.RAMCRadix,
      chart.chartPoints.eventDetails.Place.Lati,
      raSunLocal,
      decSunLocal);

    if (!speculumInfo.CrossesHorizon)
    {
      // Circumpolar Sun: no planetary hour.
      return rats;
    }

    double jdHourFraction;
    double periodMinsRef;
    // Beyond the day semi-arc on either side the Sun is below the horizon, so the night branch is
    // used.
    if (howFarSunRising > speculumInfo.DaySemiArc || howFarSunRising <= -speculumInfo.DaySemiArc)
    {
      // When the fraction of JD + 0.5 is under 0.5, meaning before noon by this time value, the
      // night belongs to the previous weekday's planetary day, so the index steps back one.
      double beenUpNoonForHalfAnHour = jdUtForWeekDay + 0.5;
      bool okToUseBeenUpVlaue = AngleMath.modulus(beenUpNoonForHalfAnHour, 1) < 0.5;
      if (okToUseBeenUpVlaue)
        idxOfDayOfWeek = (int)((idxOfDayOfWeek + 6) % 7);

      // Example: NightSemiArc 90 and an hour angle of 180 give mod360(450) = 90 and 12 * 90 / 180
      // = 6, so hour 18.
      int num = 12 + (int)Math.Truncate(12.0 * AngleMath.mod360(speculumInfo.NightSemiArc + howFarSunRising + 180) / (2.0 * speculumInfo.NightSemiArc));
      // Hour length in minutes: 2 × semi-arc degrees span twelve hours and 1° of hour angle is 4
      // minutes, so 2 × SA × 4 / 12 = 2 × SA / 3. A 90° semi-arc gives 60 minutes.
      double N = (speculumInfo.NightSemiArc * 2.0) / 3.0;
      jdHourFraction = AngleMath.modulus(12.0 * AngleMath.mod360(speculumInfo.NightSemiArc + howFarSunRising + 180) / (2.0 * speculumInfo.NightSemiArc), 1.0);
      periodMinsRef = N;
      rats.hourNoOfDay = num;
    }
    else
    {
      // Example: DaySemiArc 90 and an hour angle of 0 give 12 * 90 / 180 = 6; an hour angle of -90
      // gives 0.
      int num = (int)Math.Truncate(12.0 * (speculumInfo.DaySemiArc + howFarSunRising) / (2.0 * speculumInfo.DaySemiArc));
      double N = (speculumInfo.DaySemiArc * 2.0) / 3.0;
      jdHourFraction = AngleMath.modulus(12.0 * (speculumInfo.DaySemiArc + howFarSunRising) / (2.0 * speculumInfo.DaySemiArc), 1.0);
      periodMinsRef = N;
      rats.hourNoOfDay = num;
    }

    // Minutes already elapsed and still remaining in the current planetary hour, taken from the
    // fractional part of the hour count.
    rats.prevMins = (int)Math.Round(periodMinsRef * jdHourFraction, MidpointRounding.AwayFromZero);
    rats.nextMins = (int)Math.Round(periodMinsRef * (1.0 - jdHourFraction), MidpointRounding.AwayFromZero);
    rats.planetOfDayID = daysOfWeek[idxOfDayOfWeek];
    // The hour cycle starts at the weekday's own ruler. Monday (index 1) begins at offset 3, and
    // hoursOfDay[3] = 1 = daysOfWeek[1]; each later hour steps one place around the seven-item
    // cycle.
    int rowIdx = (hoursOfDayBegin[idxOfDayOfWeek] + rats.hourNoOfDay) % 7;
    rats.planetOfHourID = hoursOfDay[rowIdx];

    rats.isValid = true;
    return rats;
  }

  // Returns all profection periods for the requested level within the parent period.
  public static ProfectionPeriodsListForLevel profectionLevel(ProfectionLevel level,
    ProfectionYearType yearType, ProfectionMonthType monthType, ProfectionDayType dayType,
    ProfectionPeriodItem parentItem, CalculatedChart chart)
  {
    // Periods follow each other from the parent start until their sum reaches the parent length
    // less one second, or the level's item cap. Each item takes the next sign and house, except at
    // the 12-year level, where every item keeps the parent's.
    System.DateTime startDate = parentItem.startDateTime;
    System.DateTime endDate = parentItem.endDateTime;
    double durationDays = (endDate - startDate).TotalDays;

    int sign = parentItem.sign_0Based + 1;
    int house = parentItem.house_0Based + 1;
    System.DateTime dateForPeriodProcessing = startDate;

    ProfectionPeriodsListForLevel retVal =
      new ProfectionPeriodsListForLevel { level = level };

    int fromSign_0 = sign - 1;
    int fromHouse_0 = house - 1;

    double periodDaysSum = 0;

    // Levels without a cap are bounded only by the parent duration.
    int? maxItems = MaxItemsForProfectionLevel(level);
    while (periodDaysSum < durationDays - PeriodBoundaryToleranceDays &&
           (!maxItems.HasValue || retVal.items.Count < maxItems.Value))
    {
      ProfectionPeriodItem profPeriod = new ProfectionPeriodItem
      {
        sign_0Based = fromSign_0,
        house_0Based = fromHouse_0,
        startDateTime = dateForPeriodProcessing
      };

      double totalDaysForPeriod = PeriodDaysForLevel(
        level, yearType, monthType, dayType,
        startDate, dateForPeriodProcessing, retVal.items.Count);
      // A period length at or below one second, e.g. from an unknown level, ends the list, since
      // the sum would otherwise never grow.
      if (totalDaysForPeriod <= PeriodBoundaryToleranceDays) break;

      // The last item's duration stops at the parent period end.
      double remainingParentDays = durationDays - periodDaysSum;
      // The capped last item is stretched or shrunk to end exactly at the parent end; any other
      // item is only shortened when it would overshoot. Example: 100 days left with a 360-day
      // period gives a 100-day item.
      bool isSpecialLast = maxItems.HasValue && retVal.items.Count == maxItems.Value - 1;
      if (totalDaysForPeriod > remainingParentDays || isSpecialLast)
        totalDaysForPeriod = remainingParentDays;

      profPeriod.durationDays = totalDaysForPeriod;
      retVal.items.Add(profPeriod);

      periodDaysSum += totalDaysForPeriod;
      dateForPeriodProcessing = DateTimeSafe.AddSecondsClamped(
        dateForPeriodProcessing, totalDaysForPeriod * 86400d);

      if (level != ProfectionLevel.ProfectionLevel_12Year)
      {
        fromSign_0 = (fromSign_0 + 1) % 12;
        fromHouse_0 = (fromHouse_0 + 1) % 12;
      }
    }

    return retVal;
  }

  // Maximum number of periods per level.
  private static int? MaxItemsForProfectionLevel(ProfectionLevel level)
  {
    return level switch
    {
      ProfectionLevel.ProfectionLevel_12Year => 10,
      ProfectionLevel.ProfectionLevel_Year => 12,
      ProfectionLevel.ProfectionLevel_Month => 12,
      _ => null
    };
  }

  // Profection period-day arithmetic.
  private static double PeriodDaysForLevel(ProfectionLevel level, ProfectionYearType yearType,
    ProfectionMonthType monthType, ProfectionDayType dayType, System.DateTime startDate,
    System.DateTime currentDate, int existingCount)
  {
    // Calendar variants measure from the fixed startDate advanced by existingCount + 1 units,
    // minus the current item's start, so month-end clamping does not build up. From 31 January,
    // the first month ends on 28 or 29 February and the second on 31 March. Other variants return
    // fixed day counts.
    switch (level)
    {
      case ProfectionLevel.ProfectionLevel_12Year:
        return yearType switch
        {
          ProfectionYearType.ProfectionYear_Calendar =>
            (CalendarAdvanceYears(startDate, 12 * (existingCount + 1)) - currentDate).TotalDays,
          ProfectionYearType.ProfectionYear_Tropical => 4382.906388840001,
          _ => 4320d
        };
      case ProfectionLevel.ProfectionLevel_Year:
        return yearType switch
        {
          ProfectionYearType.ProfectionYear_Calendar =>
            (CalendarAdvanceYears(startDate, existingCount + 1) - currentDate).TotalDays,
          ProfectionYearType.ProfectionYear_Tropical => PlanetConstants.YearTropical,
          _ => 360d
        };
      case ProfectionLevel.ProfectionLevel_Month:
        return monthType switch
        {
          ProfectionMonthType.ProfectionMonth_Calendar =>
            (CalendarAdvanceMonths(startDate, existingCount + 1) - currentDate).TotalDays,
          ProfectionMonthType.ProfectionMonth_28Day => 28d,
          ProfectionMonthType.ProfectionMonth_30Day => 30d,
          _ => 30.436849922500002
        };
      case ProfectionLevel.ProfectionLevel_Day:
        return dayType == ProfectionDayType.ProfectionDay_Calendar ? 1d : 2.5364041602083334;
      default:
        return 0d;
    }
  }

  /// <summary>
  /// Adds whole years in local time, clamping the year to 1 to 9999 and the day to the target
  /// month's length, so 29 February moves to 28 February in a common year. Milliseconds are
  /// dropped.
  /// </summary>
  private static System.DateTime CalendarAdvanceYears(System.DateTime start, int years)
  {
    System.DateTime local = ToLocalUnspecified(start);
    int targetYear = Math.Clamp(local.Year + years, 1, 9999);
    int targetMonth = local.Month;
    int targetDay = local.Day;
    int maxDay = System.DateTime.DaysInMonth(targetYear, targetMonth);
    if (targetDay > maxDay) targetDay = maxDay;
    return FromLocalUnspecified(new System.DateTime(targetYear, targetMonth, targetDay,
      local.Hour, local.Minute, local.Second, System.DateTimeKind.Unspecified));
  }

  private static System.DateTime CalendarAdvanceMonths(System.DateTime start, int months)
  {
    System.DateTime local = ToLocalUnspecified(start);
    // total counts months from January of the start year. Example: March (3) plus 11 gives total
    // 13, so the year goes up by one and the month becomes 13 % 12 + 1 = 2, February.
    int total = local.Month - 1 + months;
    int targetYear = Math.Clamp(local.Year + total / 12, 1, 9999);
    int targetMonth = (total % 12 + 12) % 12 + 1;
    int targetDay = local.Day;
    int maxDay = System.DateTime.DaysInMonth(targetYear, targetMonth);
    if (targetDay > maxDay) targetDay = maxDay;
    return FromLocalUnspecified(new System.DateTime(targetYear, targetMonth, targetDay,
      local.Hour, local.Minute, local.Second, System.DateTimeKind.Unspecified));
  }

  /// <summary>
  /// Unspecified dates are treated as UTC before conversion to the machine's local zone; the result
  /// is marked Unspecified so later constructors take its wall-clock fields as they are.
  /// </summary>
  private static System.DateTime ToLocalUnspecified(System.DateTime date)
  {
    System.DateTime utc = date.Kind switch
    {
      System.DateTimeKind.Utc => date,
      System.DateTimeKind.Local => date.ToUniversalTime(),
      _ => System.DateTime.SpecifyKind(date, System.DateTimeKind.Utc)
    };
    return System.DateTime.SpecifyKind(
      System.TimeZoneInfo.ConvertTimeFromUtc(utc, System.TimeZoneInfo.Local),
      System.DateTimeKind.Unspecified);
  }

  /// <summary>
  /// Converts a local wall-clock time back to UTC, stepping forward a minute at a time past times
  /// that a daylight-saving change skips.
  /// </summary>
  private static System.DateTime FromLocalUnspecified(System.DateTime localDate)
  {
    TimeZoneInfo tz = TimeZoneInfo.Local;
    while (tz.IsInvalidTime(localDate))
      localDate = localDate.AddMinutes(1); // DST gap: round forward into valid local time
    return System.DateTime.SpecifyKind(System.TimeZoneInfo.ConvertTimeToUtc(localDate, tz),
      System.DateTimeKind.Utc);
  }

  // Builds the 12-year, year and month profection lists and marks the current item of each.
  public static ProfectionPeriodsListsAllLevels calcProfectionsForYearType(
    ProfectionYearType yearType, ProfectionMonthType monthType, ProfectionDayType dayType,
    ProfectionHouseType houseType, System.DateTime date, System.DateTime currentDate,
    CalculatedChart chart, double pos)
  {
    // Each of levels 0 to 2 is built inside the current item of the level above, where the current
    // item is the first one ending after currentDate. If a level has none, the next level reuses
    // the previous parent.
    ProfectionPeriodsListsAllLevels listsAllLevels = new ProfectionPeriodsListsAllLevels();
    ProfectionPeriodItem parentItem = new ProfectionPeriodItem();
    System.DateTime chartUtcDateTime = chart.chart.StoredChart.NatalDetails.dateUtc;
    parentItem.startDateTime = chartUtcDateTime;

    // Non-whole-sign house systems back up the profection start by
    // (pos mod 30) / 360 * 12 tropical years.
    if (houseType == ProfectionHouseType.ProfectionHouse_NonWholeSign)
    {
      // Example: pos 45 lies 15° past its sign start, so the start moves back 15 / 360 × 12 = 0.5
      // tropical years.
      double howFarBeyondHouse = AngleMath.modulus(pos, 30d);
      double daysAdd = -PlanetConstants.YearTropical * (howFarBeyondHouse / 360d) * 12d;

      parentItem.startDateTime = DateTimeSafe.AddSecondsClamped(parentItem.startDateTime,
        daysAdd * 86400d);
    }

    // 120 tropical years.
    parentItem.durationDays = 43829.0638884;

    // The sign comes from pos directly and the house from the chart's house placement of pos, both
    // made 0-based.
    parentItem.sign_0Based = AngleMath.InSign(pos) - 1;
    parentItem.house_0Based = chart.chartPoints.isInHouse(pos) - 1;

    for (int idx = 0; idx <= 2; idx++)
    {
      ProfectionPeriodsListForLevel pperiods = profectionLevel((ProfectionLevel)idx,
        yearType, monthType, dayType, parentItem, chart);
      listsAllLevels.listByLevel.Add(pperiods);

      pperiods.indexofCurrentItem = -1;
      for (int i = 0; i < pperiods.items.Count; i++)
      {
        ProfectionPeriodItem pperiod = pperiods.items[i];
        if (pperiod.endDateTime > currentDate)
        {
          pperiods.indexofCurrentItem = i;
          parentItem = pperiod;
          break;
        }
      }
    }

    // Non-whole-sign first shortened year begins on the chart UTC date, so remove overlapped
    // frontals (endDate < chartDateUTC removed, startDate < chartDateUTC clamped).
    if (houseType == ProfectionHouseType.ProfectionHouse_NonWholeSign)
    {
      // Lists and items are walked backwards so that RemoveAt does not skip the item after a
      // removed one.
      for (int idx = listsAllLevels.listByLevel.Count - 1; idx >= 0; idx--)
      {
        var pperiods = listsAllLevels.listByLevel[idx];
        for (int idx2 = pperiods.items.Count - 1; idx2 >= 0; idx2--)
        {
          ProfectionPeriodItem pperiod = pperiods.items[idx2];
          if (pperiod.startDateTime < chartUtcDateTime)
          {
            if (pperiod.endDateTime < chartUtcDateTime)
              pperiods.items.RemoveAt(idx2);
            else
              pperiod.startDateTime = chartUtcDateTime;
          }
        }
      }
    }

    return listsAllLevels;
  }

  // Builds the four zodiacal releasing levels for a single releasing type and marks the
  // current item of each.
  public static ZodiacalReleasingListsAllLevels calcReleasingsforReleasingType(
    int releasingType, System.DateTime date, System.DateTime currentDate, int durationDays,
    CalculatedChart chart)
  {
    // The same cascade as profections, over four levels: level 0 comes from the chart, and each
    // deeper level subdivides the first item ending after currentDate. A level with no such item
    // passes the previous parent on to the next.
    var retVal = new ZodiacalReleasingListsAllLevels();

    ZodiacalReleasingItem? parentItem = null;
    for (int idx = 0; idx <= 3; idx++)
    {
      ZodiacalReleasingListForLevel zlPeriods = zodiacalReleasingLevel(idx,
        (ZodiacalReleasingType)releasingType, parentItem, chart);

      retVal.listByLevel.Add(zlPeriods);

      zlPeriods.indexofCurrentItem = -1;
      for (int i = 0; i < zlPeriods.items.Count; i++)
      {
        ZodiacalReleasingItem zlPeriod = zlPeriods.items[i];
        if (zlPeriod.endDateTime > currentDate)
        {
          zlPeriods.indexofCurrentItem = i;
          parentItem = zlPeriod;
          break;
        }
      }
    }

    return retVal;
  }

  /// <summary>
  /// Example: 120 degrees gives 28 × (10 - 1) × 10 = 2520 days, and 0 degrees gives 0.
  /// </summary>
  public static double lifetimeArcAgeDaysAtArcDegs(double degs)
  {
    // ageDays = 28 * (10^(arcDegs/120) - 1) * 10
    return 28.0d * (Math.Pow(10.0d, degs / 120.0d) - 1.0d) * 10.0d;
  }

  /// <summary>
  /// Without a parent, level 0 starts at the natal UTC time and covers 43200 days from a sign
  /// chosen by releasingType; with a parent, the level takes over its start, length, sign and peak.
  /// </summary>
  public static ZodiacalReleasingListForLevel zodiacalReleasingLevel(int level0Based,
    ZodiacalReleasingType releasingType, ZodiacalReleasingItem? parentItem, CalculatedChart chart)
  {
    int localSignOfPeriod;
    System.DateTime startDate;
    double totalDays;

    int localPeakSign;
    if (parentItem != null)
    {
      startDate = parentItem.startDateTime;
      totalDays = parentItem.durationDays;
      localSignOfPeriod = parentItem.sign_0Based + 1;
      localPeakSign = parentItem.signPeak0Based;
    }
    else
    {
      startDate = chart.chart.StoredChart.NatalDetails.dateUtc;
      totalDays = 43200.0;
      bool isDayChart = chart.chartPoints.isDaytimeChart;
      int fortSign = AngleMath.InSign(chart.chartPoints.basicPointPositions.position[26].celestial.longitude);
      // The peak value is the 0-based sign of point 26 modulo 3.
      localPeakSign = (fortSign - 1) % 3;
      double dFortuna = chart.chartPoints.basicPointPositions.position[22].celestial.longitude;
      double dSun     = chart.chartPoints.basicPointPositions.position[3].celestial.longitude;
      double dMoon    = chart.chartPoints.basicPointPositions.position[1].celestial.longitude;
      // dSpirit is dFortuna + dSun - dMoon by day and dFortuna + dMoon - dSun by night; dNecesse
      // swaps its two terms by sect in the same way.
      double dSpirit  = isDayChart ? AngleMath.mod360(dFortuna + dSun - dMoon)
                                    : AngleMath.mod360(dFortuna + dMoon - dSun);
      int spiritSign = AngleMath.InSign(dSpirit);
      // If the computed lot falls in the sign used for Fortune, it moves one sign forward, with 12
      // wrapping to 1.
      if (spiritSign == fortSign)
      {
        spiritSign++;
        if (spiritSign > 12) spiritSign = 1;
      }
      double dEros = chart.chartPoints.basicPointPositions.position[6].celestial.longitude;
      double dNecesse = isDayChart ? AngleMath.mod360(dFortuna + dEros - dSpirit)
                                   : AngleMath.mod360(dFortuna + dSpirit - dEros);
      int necesseSign = AngleMath.InSign(dNecesse);

      // Types after the three lots give fixed signs: a type value of 3 gives sign 1, and 4 gives
      // sign 2.
      int computedSignOfPeriod = releasingType switch
      {
        ZodiacalReleasingType.ZodiacalReleasing_LotOfSpirit => spiritSign,
        ZodiacalReleasingType.ZodiacalReleasing_LotOfFortune => fortSign,
        ZodiacalReleasingType.ZodiacalReleasing_LotOfEros => necesseSign,
        _ => (int)releasingType - 3 + 1
      };
      localSignOfPeriod = computedSignOfPeriod;
    }

    // Each period lasts the level's unit length times the sign's period count from the tables. The
    // loop stops once the sum reaches totalDays, so the last period can run past the parent's end,
    // and a totalDays of 0 gives an empty list.
    double periodDaysDuration = ZodiacalReleasingTables.releasingDaysPerPeriodForLevel[level0Based];
    ZodiacalReleasingListForLevel retVal = new ZodiacalReleasingListForLevel { level_0Based = level0Based };

    double fromSign0 = localSignOfPeriod - 1;
    double daysSum = 0;
    bool firstYearSplit = false;
    while (daysSum < totalDays)
    {
      ZodiacalReleasingItem zPeriod = new ZodiacalReleasingItem();
      zPeriod.sign_0Based = (int)fromSign0;
      zPeriod.signPeak0Based = localPeakSign;
      zPeriod.startDateTime = startDate;
      zPeriod.durationDays = periodDaysDuration * ZodiacalReleasingTables.releasingPeriodCountForSign[(int)fromSign0];
      zPeriod.isLoosingOfBond = firstYearSplit;

      retVal.items.Add(zPeriod);
      daysSum += zPeriod.durationDays;
      startDate = DateTimeSafe.AddSecondsClamped(startDate,
        zPeriod.durationDays * 86400d);

      fromSign0++;
      if (fromSign0 > 11) fromSign0 = 0;
      firstYearSplit = false;
      // On sub-levels, once twelve periods exist, the sign jumps six further, so the thirteenth
      // period starts opposite the first period's sign. Only that thirteenth period carries
      // isLoosingOfBond, because the flag is reset on every pass.
      if (level0Based > 0 && retVal.items.Count == 12)
      {
        firstYearSplit = true;
        fromSign0 = (fromSign0 + 6) % 12;
      }
    }

    return retVal;
  }
}
