using System;
using System.Collections.Generic;
using RalreVia.Common.Aspects;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;

namespace RalreVia.Common.Dynamic
{
    public class DynamicRun
    {
        private static readonly object DynamicRunLock = new();

        public DynReportRun dynReportRun { get; set; }
        public ETPlace reportLocation { get; private set; }
        public DynamicReportEvents dynReportEvents { get; private set; }
        public DynamicGEphemEvents dynGEphemEvents { get; private set; }
        public string lastRunMessage { get; private set; } = "";
        public IDynamicRunProgressUpdateProtocol @delegate { get; set; }

        public int dynMethodIndex { get; private set; }

        public DynamicRunStatus runStatus { get; private set; }
        public bool isInSearchMode { get; private set; }
        public bool isRunningBackward { get; private set; }

        public DynamicRun(IDynamicRunProgressUpdateProtocol aDelegate)
        {
            @delegate = aDelegate;
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
        }

        private double getTimeStepDays(List<TChartPointDefinition> dynamicPointDefinitions, TDynType dynPrimary, bool isGEphem)
        {
            double h = 0.0;
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            bool flag4 = false;
            bool flag5 = false;
            int num = 100;
            HashSet<int> hashSet = new();
            foreach (TChartPointDefinition dynamicPointDefinition in dynamicPointDefinitions)
            {
                switch (dynamicPointDefinition.pointType)
                {
                    case TChartPointType.CP_Point:
                        hashSet.Add(dynamicPointDefinition.pointID1);
                        num = Math.Min(num, PointTables.BasicPointTypicalRetroDurationDays[dynamicPointDefinition.pointID1]);
                        break;
                    case TChartPointType.CP_MidPoint:
                        hashSet.Add(dynamicPointDefinition.pointID1);
                        hashSet.Add(dynamicPointDefinition.pointID2);
                        flag5 = true;
                        break;
                    case TChartPointType.CP_Part:
                    case TChartPointType.CP_HouseCusp:
                        flag = true;
                        break;
                }
            }

            foreach (int item in hashSet)
            {
                if (item >= 22 && item <= 26)
                {
                    flag = true;
                }

                if (item == 1 || item == 36)
                {
                    flag3 = true;
                }

                if (item is 20 or 21)
                {
                    flag2 = true;
                }

                if (item >= 2 && item <= 7)
                {
                    flag4 = true;
                }
            }

            switch (dynPrimary.dynamicType)
            {
                case TDynamicType.Dyn_Transits:
                    h = 7.0;
                    if (num > 0)
                    {
                        h = Math.Round(num * 0.8);
                    }

                    if (flag5)
                    {
                        h = 7.0;
                    }

                    if (flag4)
                    {
                        h = 2.5;
                    }

                    if (flag2 && AppDefaults.shared.defPlanetOptions.UseTrueNode)
                    {
                        h = 1.0;
                    }

                    if (flag3)
                    {
                        h = 1.0;
                        if (isGEphem)
                        {
                            h = 0.25;
                        }
                    }

                    if (flag)
                    {
                        h = 0.010416666666666666;
                    }

                    break;
                case TDynamicType.Dyn_Progs:
                    switch (dynPrimary.progType)
                    {
                        case TProgType.Prog_Secondary:
                            h = 60.0;
                            break;
                        case TProgType.Prog_Tertiary:
                            h = 5.0;
                            break;
                        case TProgType.Prog_Minor:
                            h = 3.0;
                            break;
                        case TProgType.Prog_User:
                            h = 0.16427399999999999 / dynPrimary.progUserRate;
                            break;
                        default:
                            h = 60.0;
                            break;
                    }

                    if (dynPrimary.progAngType == ProgAngType.ProgAng_MeanQuotidian)
                    {
                        h /= 6.0;
                    }

                    break;
                case TDynamicType.Dyn_Dirns:
                    h = ((dynPrimary.dirType == TDirType.Dir_UserRate)
                        ? (60.0 / dynPrimary.dirUserRate)
                        : 60.0);
                    break;
                default:
                    h = 1.0;
                    break;
            }

            return h;
        }

        public void setupWithJob(DynReportJob job, CalculatedChart radixChart, TPlanetOptions dynOptions,
            ETPlace place)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)place.Clone();

            ApplyRadixDateIfNeeded(job, radixChart);

            CalculatedChart calculatedChart = new();
            if (radixChart.chart != null && radixChart.chartPoints != null && radixChart.aspectSet != null)
            {
                calculatedChart.calculateChart(radixChart.chart, dynOptions, radixChart.chartPoints, radixChart.aspectSet);
                if (calculatedChart.chart != null)
                {
                    calculatedChart.chart.StoredChart.EventDetails.Place.setFromPlace(place);
                }
            }

            dynReportRun = new DynReportRun(calculatedChart, radixChart, true, job);
        }

        public void setupWithJob(DynReportJob job, CalculatedChart radixChart, ETPlace place)
        {
            setupWithJob(job, radixChart, radixChart.options, place);
        }

        public void setupWithPreDefinedJobType(TPredefinedReportJobType jobType, CalculatedChart radixChart)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)AppDefaults.shared.defPlaceHome.Clone();
            DynReportJob job = DynReportJob.createJobWithPreDefinedType(jobType);
            ApplyRadixDateIfNeeded(job, radixChart);
            setupWithJob(job, radixChart, reportLocation);
        }

        public void setupWithPreDefinedJobType2(TPredefinedReportJobType2 jobType, CalculatedChart radixChart)
        {
            runStatus = DynamicRunStatus.DynamicRun_Unstarted;
            dynReportEvents = null;
            reportLocation = (ETPlace)AppDefaults.shared.defPlaceHome.Clone();
            DynReportJob job = DynReportJob.createJobWithPreDefinedType2(jobType);
            ApplyRadixDateIfNeeded(job, radixChart);
            setupWithJob(job, radixChart, reportLocation);
        }

        private void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
        {
            @delegate?.dynamicRunProgressUpdate(methodName, status, itemsToDo, itemsDone);
        }

        private void runFinished()
        {
            @delegate?.runFinished();
        }

        private bool abortRun()
        {
            bool flag = @delegate?.abortRun() ?? false;
            if (flag)
            {
                runStatus = DynamicRunStatus.DynamicRun_Aborted;
            }

            return flag;
        }

        public void request()
        {
            runStatus = DynamicRunStatus.DynamicRun_Requested;
        }

        public void runListing()
        {
            runWithGEphem(false, false, true);
        }

        public void runGraphicEphemeris()
        {
            runWithGEphem(true, false, true);
        }

        public void runSearchGoingForward(bool forward)
        {
            runWithGEphem(false, true, forward);
        }

        private void runWithGEphem(bool gEphem, bool search, bool forward)
        {
            isInSearchMode = search;
            isRunningBackward = !forward;
            if (dynReportRun?.dynReportJob == null)
            {
                runStatus = DynamicRunStatus.DynamicRun_Running;
                dynamicRunProgressUpdate("", "Starting", 1f, 0f);

                dynReportEvents = new DynamicReportEvents();
                dynGEphemEvents = gEphem ? new DynamicGEphemEvents() : null;

                dynamicRunProgressUpdate("", "Ending", 1f, 1f);
                runStatus = DynamicRunStatus.DynamicRun_Complete;
                lastRunMessage = "DynamicRun has not been set up with a job.";

                runFinished();
            }
            else
            {
                if (isInSearchMode)
                {
                    dynMethodIndex = 0;
                    while (dynMethodIndex < dynReportRun.dynReportJob.dynMethodSelections.Count)
                    {
                        DynMethodSelection dynMethodSel = dynReportRun.dynReportJob.dynMethodSelections[dynMethodIndex];
                        bool flag3 = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_EnterLeave);
                        bool flag4 = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_SignsAtStartEnd);
                        bool flag5 = dynMethodSel.dynEvents.Contains(TDynEvent.Evt_HousesAtStartEnd);
                        dynMethodIndex++;
                    }
                }

                runStatus = DynamicRunStatus.DynamicRun_Running;

                double reportStartJdutLocalTZ = dynReportRun.dynReportJob.timeSpan.getReportStartJDUTLocalTZ();
                if (isInSearchMode && dynReportRun.dynReportJob.timeSpan.baseDateType ==
                    TimeSpanBaseDateType.TimeSpanBaseDate_UseSpecifiedDate)
                {
                    reportStartJdutLocalTZ = dynReportRun.dynReportJob.timeSpan.getExactSpecifiedStartJDUT();
                }

                double durationInDaysForStartJdut =
                    dynReportRun.dynReportJob.timeSpan.getDurationInDaysForStartJDUT(reportStartJdutLocalTZ);
                dynamicRunProgressUpdate("", "Starting", 1f, 0f);

                dynReportEvents = new DynamicReportEvents();
                if (gEphem)
                {
                    dynGEphemEvents = new DynamicGEphemEvents();
                }
                else
                {
                    dynGEphemEvents = null;
                }

                dynMethodIndex = 0;
                while (dynMethodIndex < dynReportRun.dynReportJob.dynMethodSelections.Count)
                {
                    DynMethodSelection dynMethodSel = dynReportRun.dynReportJob.dynMethodSelections[dynMethodIndex];
                    dynMethodSel = dynMethodSel.Clone();
                    TDynType dynTypeFrom = dynMethodSel.dynTypeFrom;
                    dynTypeFrom.progAngType = AppDefaults.shared.defPlanetOptions.progAnglesType;
                    dynTypeFrom.progDayType = AppDefaults.shared.defPlanetOptions.progDayType;
                    dynMethodSel.dynTypeFrom = dynTypeFrom;
                    TDynType dynTypeTo = dynMethodSel.dynTypeTo;
                    dynTypeTo.progAngType = AppDefaults.shared.defPlanetOptions.progAnglesType;
                    dynTypeTo.progDayType = AppDefaults.shared.defPlanetOptions.progDayType;
                    dynMethodSel.dynTypeTo = dynTypeTo;
                    string methodName = DynMethodSelection.getDynTypeName(dynMethodSel.dynTypeFrom, false) + " to " +
                                         DynMethodSelection.getDynTypeName(dynMethodSel.dynTypeTo, false);
                    dynamicRunProgressUpdate(methodName, "", 1f, 0f);
                    if (dynReportRun.baseDynChart?.options.Coords == ChartCoords.coordsHeliocentric)
                    {
                        TChartPointSet tChartPointSet = new(dynMethodSel.pointDefinitionsFrom, "");
                        dynMethodSel.pointDefinitionsFrom = tChartPointSet.pointDefinitionsHelio;
                    }

                    dynMethodSel.pointsFrom.addPointDefinitions(dynMethodSel.pointDefinitionsFrom);
                    if (dynMethodSel.pointDefinitionsTo.Count == 0)
                    {
                        dynMethodSel.pointDefinitionsTo = dynMethodSel.pointDefinitionsFrom;
                    }

                    if (dynReportRun.radixPosChart?.options.Coords == ChartCoords.coordsHeliocentric)
                    {
                        TChartPointSet tChartPointSet2 = new(dynMethodSel.pointDefinitionsTo, "");
                        dynMethodSel.pointDefinitionsTo = tChartPointSet2.pointDefinitionsHelio;
                    }

                    dynMethodSel.pointsTo.addPointDefinitions(dynMethodSel.pointDefinitionsTo);
                    int count = dynReportEvents.dynamicEvents.Count;
                    TChartPoints tChartPoints2 = new();
                    tChartPoints2.addPointDefinitions(dynMethodSel.pointDefinitionsTo);
                    tChartPoints2.calculateChartPointsForStoredChart(dynReportRun.radixPosChart.chart.StoredChart,
                        dynReportRun.radixPosChart.chartPoints.calcOptions);

                    if (dynMethodSel.dynTypeTo.dynamicType == TDynamicType.Dyn_Transits)
                    {
                        SensitiveRadixPoints sensitiveRadixPoints = new();
                        TPositionCoordinate positionCoordinateFromDynType =
                            DynMethodSelection.getPositionCoordinateFromDynType(dynMethodSel.dynTypeFrom);
                        sensitiveRadixPoints.setPointsFromChartPoints(tChartPoints2, dynMethodSel.aspectSet,
                            positionCoordinateFromDynType, dynMethodSel.dynEvents);
                        SensitiveRadixPoints sensitiveRadixPllDecs = null;
                        if (dynMethodSel.dynEvents.Contains(TDynEvent.Evt_ParallelsDec))
                        {
                            sensitiveRadixPllDecs = new SensitiveRadixPoints();
                            sensitiveRadixPllDecs.setPointsFromChartPoints(tChartPoints2, dynMethodSel.aspectSet,
                                TPositionCoordinate.PC_Decl, dynMethodSel.dynEvents);
                        }

                        SensitiveRadixPoints sensitiveRadixPllLats = null;
                        if (dynMethodSel.dynEvents.Contains(TDynEvent.Evt_ParallelsLat))
                        {
                            sensitiveRadixPllLats = new SensitiveRadixPoints();
                            sensitiveRadixPllLats.setPointsFromChartPoints(tChartPoints2, dynMethodSel.aspectSet,
                                TPositionCoordinate.PC_Lat, dynMethodSel.dynEvents);
                        }

                        calcDynToRadix(reportStartJdutLocalTZ, durationInDaysForStartJdut, tChartPoints2,
                            dynMethodSel.aspectSet, dynMethodSel.pointDefinitionsFrom, dynMethodSel.dynTypeFrom,
                            dynMethodSel.dynEvents, dynReportRun.dynReportJob.timeSpan, sensitiveRadixPoints,
                            sensitiveRadixPllLats, sensitiveRadixPllDecs, dynReportEvents, dynGEphemEvents);
                    }
                    else
                    {
                        if (dynMethodSel.aspectSet != null)
                        {
                            TAspectSet aspectSet = dynMethodSel.aspectSet;
                            if (aspectSet.sensitiveAngles == null)
                            {
                                aspectSet.sensitiveAngles = new TSensitiveAngles();
                            }

                            dynMethodSel.aspectSet.sensitiveAngles.setOptions(dynMethodSel.aspectSet,
                                TAspChartType.AS_Tran,
                                TAspPlanetType.AS_Other, dynMethodSel.dynEvents.Contains(TDynEvent.Evt_EnterLeave));
                        }

                        bool fromToIdentical = true;
                        if (!DynMethodSelection.dynType(dynMethodSel.dynTypeFrom, dynMethodSel.dynTypeTo))
                        {
                            fromToIdentical = false;
                        }

                        if (fromToIdentical)
                        {
                            fromToIdentical = dynMethodSel.pointDefinitionsTo.Count == dynMethodSel.pointDefinitionsFrom.Count;
                        }
                        if (fromToIdentical)
                        {
                            for (int i = 0; i < dynMethodSel.pointDefinitionsFrom.Count; i++)
                            {
                                TChartPointDefinition chartPointDefinition = dynMethodSel.pointDefinitionsFrom[i];
                                if (!dynMethodSel.pointDefinitionsTo[i].isSamePoint(chartPointDefinition))
                                {
                                    fromToIdentical = false;
                                    break;
                                }
                            }
                        }

                        if (dynMethodSel.pointDefinitionsTo.Count == 0)
                        {
                            fromToIdentical = true;
                        }

                        calcDynToDyn(reportStartJdutLocalTZ, durationInDaysForStartJdut,
                            tChartPoints2, dynMethodSel.pointDefinitionsFrom, dynMethodSel.aspectSet, dynMethodSel.pointDefinitionsTo,
                            dynMethodSel.dynTypeFrom, dynMethodSel.dynTypeTo, fromToIdentical, dynMethodSel.dynEvents,
                            dynReportRun.dynReportJob.timeSpan, dynReportEvents, dynGEphemEvents);
                    }

                    if (dynReportRun.useRadixChartForHouses)
                    {
                        for (int j = count; j < dynReportEvents.dynamicEvents.Count; j++)
                        {
                            TDynamicEvent value = dynReportEvents.dynamicEvents[j];
                            if (value.positionCoordinate == TPositionCoordinate.PC_Long)
                            {
                                for (int k = 0; k <= 1; k++)
                                {
                                    switch (value.dynEventType)
                                    {
                                        case TReportEvent.Hit_HouseIngress:
                                        case TReportEvent.Hit_HouseEgress:
                                            continue;
                                    }

                                    value.houseP[k] = value.dynPos[k] >= 0.0
                                        ? dynReportRun.radixPosChart.chartPoints.isInHouse(value.dynPos[k])
                                        : 0;
                                }

                                dynReportEvents.dynamicEvents[j] = value;
                            }
                        }
                    }

                    for (int l = count; l < dynReportEvents.dynamicEvents.Count; l++)
                    {
                        TDynamicEvent value2 = dynReportEvents.dynamicEvents[l];
                        TChartPointDefinition tChartPointDefinition2 = null;
                        if (value2.dynPointID[0] >= 0 && value2.dynPointID[0] < dynMethodSel.pointDefinitionsFrom.Count)
                        {
                            tChartPointDefinition2 = dynMethodSel.pointDefinitionsFrom[value2.dynPointID[0]];
                        }
                        else
                        {
                            value2.dynPointSortIndex[0] = value2.dynPointID[0];
                        }

                        value2.dynPointSortIndex[0] = tChartPointDefinition2?.sortIndex ?? 0;
                        switch (value2.dynEventType)
                        {
                            case TReportEvent.Hit_SignIngress:
                            case TReportEvent.Hit_SignEgress:
                            case TReportEvent.Hit_SignAtStart:
                            case TReportEvent.Hit_SignAtEnd:
                                value2.dynPointSortIndex[1] = value2.dynPointID[1];
                                break;
                            case TReportEvent.Hit_HouseIngress:
                            case TReportEvent.Hit_HouseEgress:
                            case TReportEvent.Hit_HouseAtStart:
                            case TReportEvent.Hit_HouseAtEnd:
                                value2.dynPointSortIndex[1] = value2.houseP[0];
                                break;
                            case TReportEvent.Hit_ExactAsp:
                            case TReportEvent.Hit_EnterAsp:
                            case TReportEvent.Hit_LeaveAsp:
                            case TReportEvent.Hit_InOrbAtStart:
                            case TReportEvent.Hit_InOrbAtEnd:
                                if (value2.dynPointID[1] >= 0 && value2.dynPointID[1] < dynMethodSel.pointDefinitionsTo.Count)
                                {
                                    tChartPointDefinition2 = dynMethodSel.pointDefinitionsTo[value2.dynPointID[1]];
                                    value2.dynPointSortIndex[1] = tChartPointDefinition2.sortIndex;
                                }
                                else
                                {
                                    value2.dynPointSortIndex[1] = value2.dynPointID[1];
                                }

                                break;
                            default:
                                value2.dynPointSortIndex[1] = value2.dynPointID[1];
                                break;
                        }

                        dynReportEvents.dynamicEvents[l] = value2;
                    }

                    dynMethodIndex++;
                }

                dynamicRunProgressUpdate("", "Ending", 1f, 1f);
                if (runStatus != DynamicRunStatus.DynamicRun_Aborted &&
                    runStatus != DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds)
                {
                    runStatus = DynamicRunStatus.DynamicRun_Complete;
                }
                lastRunMessage = $"Dynamic run completed with {dynReportEvents.dynamicEvents.Count} event(s).";

                runFinished();
            }
        }

        private void calcDynPoints(TDynType dynType, double jdutDyn, TChartPoints baseChartPoints,
            TChartPoints dynChartPoints)
        {
            dynChartPoints.setJDUTDynamic(jdutDyn, dynType, baseChartPoints);
        }

        private double exactDynStationaryAngleJD(TDynType dynTypeFrom, TDynType dynTypeTo, double jdut1, double jdut2,
            double speed1, double speed2, int pointFrom, int pointTo, TPositionCoordinate positionCoordinate,
            TChartPoints pointsFrom, TChartPoints pointsTo, TChartPoints dynamicChartPointsFromTemp,
            TChartPoints dynamicChartPointsToTemp)
        {
            const double num = 1.1574074074074074E-06;
            double num2;
            double num3 = jdut1 - 1.0;
            while (true)
            {
                num2 = AngleMath.LinearInterpY(speed1, jdut1, speed2, jdut2, 0.0);
                if (double.IsNaN(num2))
                {
                    num2 = 0.0;
                    break;
                }

                calcDynPoints(dynTypeFrom, num2, pointsFrom, dynamicChartPointsFromTemp);
                calcDynPoints(dynTypeTo, num2, pointsTo, dynamicChartPointsToTemp);
                if (Math.Abs(num2 - num3) < num)
                {
                    break;
                }

                double num4 = dynamicChartPointsToTemp.points[pointTo].speedValue(positionCoordinate) -
                              dynamicChartPointsFromTemp.points[pointFrom].speedValue(positionCoordinate);
                if (Math.CopySign(1.0, num4) == Math.CopySign(1.0, speed1))
                {
                    speed1 = num4;
                    jdut1 = num2;
                }
                else
                {
                    speed2 = num4;
                    jdut2 = num2;
                }

                num3 = num2;
            }

            return num2;
        }

        private double exactDynStationaryJD(TDynType dynPrimary, double jdut1, double jdut2, double speed1,
            double speed2, int point, TPositionCoordinate speedCoordinate, TChartPoints radixChartPoints,
            TChartPoints dynamicChartPointsTemp)
        {
            const double num = 1.1574074074074074E-06;
            double num2;
            double num3 = jdut1 - 1.0;
            while (true)
            {
                num2 = AngleMath.LinearInterpY(speed1, jdut1, speed2, jdut2, 0.0);
                if (double.IsNaN(num2))
                {
                    num2 = 0.0;
                    break;
                }

                calcDynPoints(dynPrimary, num2, radixChartPoints, dynamicChartPointsTemp);
                if (Math.Abs(num2 - num3) < num)
                {
                    break;
                }

                double num4 = dynamicChartPointsTemp.points[point].speedValue(speedCoordinate);
                if (Math.CopySign(1.0, num4) == Math.CopySign(1.0, speed1))
                {
                    speed1 = num4;
                    jdut1 = num2;
                }
                else
                {
                    speed2 = num4;
                    jdut2 = num2;
                }

                num3 = num2;
            }

            return num2;
        }

        private TStationFoundInfo findStation(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TChartPoints points1, TChartPoints points2, int point, TDynType dynType, double jdut1, double jdut2,
            TChartPoints pointsTemp)
        {
            TStationFoundInfo result = default;
            result.found = false;
            result.xxCelestial = new double[6];
            const double num = 1e-10;
            double num2 = points1.points[point].positionValue(positionCoordinate);
            double speed1 = points1.points[point].speedValue(positionCoordinate);
            double num3 = points2.points[point].positionValue(positionCoordinate);
            double speed2 = points2.points[point].speedValue(positionCoordinate);
            if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate] &&
                Math.Abs(AngleMath.range180(num3 - num2)) > 90.0)
            {
                return result;
            }

            if (Math.CopySign(1.0, speed1) != Math.CopySign(1.0, speed2))
            {
                result.finalJD = exactDynStationaryJD(dynType, jdut1, jdut2, speed1, speed2, point,
                    positionCoordinate, radixPoints, pointsTemp);
                if (result.finalJD != 0.0)
                {
                    double[] array = new double[6];
                    pointsTemp.points[point].positionCelestial.asCArray(array);
                    result.xxCelestial = array;
                    result.thisPos = pointsTemp.points[point].positionValue(positionCoordinate);
                    if (points2.points[point].speedValue(positionCoordinate) >= 0.0)
                    {
                        result.eventType = positionCoordinate == TPositionCoordinate.PC_Radius
                            ? TReportEvent.Hit_Peri
                            : TReportEvent.Hit_StationDirect;
                        result.stationSpeed = num;
                    }
                    else
                    {
                        result.eventType = positionCoordinate == TPositionCoordinate.PC_Radius
                            ? TReportEvent.Hit_Apo
                            : TReportEvent.Hit_StationRetro;
                        result.stationSpeed = 0.0 - num;
                    }
                }

                result.found = true;
            }

            return result;
        }

        private double exactDynToDynHitJD(TPositionCoordinate positionCoordinate, TChartPoints fromPoints,
            TChartPoints toPoints, TDynType dynTypeFrom, TDynType dynTypeTo, double jdut1, double jdut2, double pos1,
            double pos2, double requiredHitPos, int pointFrom, int pointTo, TChartPoints dynamicChartPointsFromTemp,
            TChartPoints dynamicChartPointsToTemp)
        {
            const double num = 1.1574074074074074E-06;
            const double num2 = 0.0;
            double num3 = AngleMath.range180(pos2 - pos1);
            double[] array = new double[2];
            double[] array2 = new double[2];
            array2[0] = jdut1;
            array2[1] = jdut2;
            array[0] = AngleMath.range180(pos1 - requiredHitPos);
            array[1] = AngleMath.range180(pos2 - requiredHitPos);
            double num4 = num2;
            double num5;
            double num8 = num5 = 999.0;
            while (num8 > num)
            {
                num4 = array2[0] + ((array2[1] - array2[0]) * (-array[0] / (array[1] - array[0])));
                if (double.IsNaN(num4))
                {
                    num4 = 0.0;
                    break;
                }

                calcDynPoints(dynTypeFrom, num4, fromPoints, dynamicChartPointsFromTemp);
                calcDynPoints(dynTypeTo, num4, toPoints, dynamicChartPointsToTemp);
                TChartPoint tChartPoint = dynamicChartPointsFromTemp.points[pointFrom];
                TChartPoint tChartPoint2 = dynamicChartPointsToTemp.points[pointTo];
                num5 = AngleMath.range180(tChartPoint2.positionValue(positionCoordinate) -
                                           tChartPoint.positionValue(positionCoordinate) - requiredHitPos);
                if (num3 > 0.0 ^ num5 > 0.0)
                {
                    num8 = Math.Abs(num4 - array2[0]);
                    array2[0] = num4;
                    array[0] = num5;
                }
                else
                {
                    num8 = Math.Abs(num4 - array2[1]);
                    array2[1] = num4;
                    array[1] = num5;
                }

                if (num4 >= jdut1 && num4 <= jdut2)
                {
                    continue;
                }

                num4 = 0.0;
                break;
            }

            return num4;
        }

        private double exactDynToRadixHitJD(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TDynType dynPrimary, double jdut1, double jdut2, double pos1, double pos2, double requiredHitPos,
            int point, TChartPoints dynamicChartPointsTemp)
        {
            const double num = 1.1574074074074074E-06;
            const double num2 = 0.0;
            double num3 = AngleMath.range180(pos2 - pos1);
            double[] array = new double[2];
            double[] array2 = new double[2];
            array2[0] = jdut1;
            array2[1] = jdut2;
            array[0] = AngleMath.range180(pos1 - requiredHitPos);
            array[1] = AngleMath.range180(pos2 - requiredHitPos);
            double num4 = num2;
            double num5;
            double num8 = num5 = 999.0;
            while (num8 > num)
            {
                num4 = array2[0] + ((array2[1] - array2[0]) * (-array[0] / (array[1] - array[0])));
                if (double.IsNaN(num4))
                {
                    num4 = num2;
                    break;
                }

                calcDynPoints(dynPrimary, num4, radixPoints, dynamicChartPointsTemp);
                num5 = AngleMath.range180(
                    dynamicChartPointsTemp.points[point].positionValue(positionCoordinate) - requiredHitPos);
                if (num3 > 0.0 ^ num5 > 0.0)
                {
                    num8 = Math.Abs(num4 - array2[0]);
                    array2[0] = num4;
                    array[0] = num5;
                }
                else
                {
                    num8 = Math.Abs(num4 - array2[1]);
                    array2[1] = num4;
                    array[1] = num5;
                }

                if (num4 >= jdut1 && num4 <= jdut2)
                {
                    continue;
                }

                num4 = num2;
                break;
            }

            return num4;
        }

        private void addDynamicEventWithOrb(TReportEvent dynEventType, int dynPointID1, int dynAspectID, int dynPointID2,
            double juldayUT, double dynPos1, double dynPos2, double dynSpeed1, double dynSpeed2, int houseP1,
            int houseP2, float weightP1, float weightP2, TPositionCoordinate positionCoordinate, double orb,
            TAspMotion aspMotion)
        {
            TDynamicEvent item = TDynamicEvent.CreateDefault();
            item.dynEventType = dynEventType;
            item.dynPointID[0] = dynPointID1;
            item.dynPointWeight[0] = weightP1;
            item.dynAspectID = (TAspectID)dynAspectID;
            item.dynPointID[1] = dynPointID2;
            item.dynPointWeight[1] = weightP2;
            item.julDayUT = juldayUT;
            item.dynPos[0] = dynPos1;
            item.dynSpeed[0] = dynSpeed1;
            item.houseP[0] = houseP1;
            item.dynPos[1] = dynPos2;
            item.dynSpeed[1] = dynSpeed2;
            item.houseP[1] = houseP2;
            item.positionCoordinate = positionCoordinate;
            item.orb = orb;
            item.aspMotion = aspMotion;
            item.methodID = dynMethodIndex;
            item.exlGroupID = dynMethodIndex * 1000000 + dynPointID1 * 10000 + dynPointID2 * 100 + dynAspectID;
            item.juldayUTExlGroupFirstItem = juldayUT;
            dynReportEvents?.dynamicEvents.Add(item);
        }

        private void addDynamicEvent(TReportEvent dynEventType, int dynPointID1, int dynAspectID, int dynPointID2,
            double juldayUT, double dynPos1, double dynPos2, double dynSpeed1, double dynSpeed2, int houseP1,
            int houseP2, float weightP1, float weightP2, TPositionCoordinate positionCoordinate)
        {
            addDynamicEventWithOrb(dynEventType, dynPointID1, dynAspectID, dynPointID2, juldayUT, dynPos1, dynPos2,
                dynSpeed1, dynSpeed2, houseP1, houseP2, weightP1, weightP2, positionCoordinate, 0.0,
                TAspMotion.AS_Applying);
        }

        private void findDynToDynIngress(double Pos1, double Pos2, TChartPoints radixPoints, TDynType dynTypeFrom,
            TChartPoints dynamicPointsFrom1, TChartPoints dynamicPointsFromTemp, double jdut1, double jdut2,
            int lastDiv, int pointFrom, TChartPoint pointFrom1, TChartPoint pointFrom2,
            TPositionCoordinate positionCoordinate, int thisDiv)
        {
            if (thisDiv != lastDiv)
            {
                int num = Math.Max(thisDiv, lastDiv);
                if (Math.Abs(lastDiv - thisDiv) > 6)
                {
                    num = Math.Min(thisDiv, lastDiv);
                }

                double num2 = (num - 1) * 30.0;
                double num3 = exactDynToRadixHitJD(TPositionCoordinate.PC_Long, radixPoints, dynTypeFrom, jdut1, jdut2,
                    Pos1, Pos2, num2, pointFrom, dynamicPointsFromTemp);
                if (num3 != 0.0)
                {
                    double num4 = dynamicPointsFromTemp.points[pointFrom].speedValue(positionCoordinate);
                    if (num4 < 0.0)
                    {
                        num += 10;
                        num %= 12;
                        num++;
                    }

                    addDynamicEvent(TReportEvent.Hit_SignIngress, pointFrom, 1, num, num3, num2, -1.0,
                        dynamicPointsFromTemp.points[pointFrom].speedValue(positionCoordinate), 0.0, 0, 0, (float)num4,
                        num, positionCoordinate);
                }
            }
        }

        private void findDynToDynHits(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TChartPoints fromPoints, TAspectSet dynamicAspects, TChartPoints toPoints, TDynType dynTypeFrom,
            TDynType dynTypeTo, bool fromToIdentical, HashSet<TDynEvent> extraEvents, bool findStations,
            int onePointOnlyFrom, int onePointOnlyTo, double jdut1, double jdut2, TChartPoints dynamicPointsFrom1,
            TChartPoints dynamicPointsFrom2, TChartPoints dynamicPointsTo1, TChartPoints dynamicPointsTo2,
            TChartPoints dynamicPointsFromTemp, TChartPoints dynamicPointsToTemp, DynamicReportEvents dynamicReport)
        {
            int num;
            int num2;
            if (onePointOnlyFrom >= 0)
            {
                num = onePointOnlyFrom;
                num2 = onePointOnlyFrom;
            }
            else
            {
                num = 0;
                num2 = dynamicPointsFrom1.points.Count - 1;
            }

            int num3;
            int num4;
            if (onePointOnlyTo >= 0)
            {
                num3 = onePointOnlyTo;
                num4 = onePointOnlyTo;
            }
            else
            {
                num3 = 0;
                num4 = dynamicPointsTo1.points.Count - 1;
            }

            for (int i = num; i <= num2; i++)
            {
                TChartPoint tChartPoint = dynamicPointsFrom1.points[i];
                TChartPoint tChartPoint2 = dynamicPointsFrom2.points[i];
                double speed = tChartPoint.positionValue(positionCoordinate);
                double speed2 = tChartPoint2.positionValue(positionCoordinate);
                if (tChartPoint.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                    tChartPoint2.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                {
                    continue;
                }

                if (fromToIdentical && onePointOnlyTo < 0)
                {
                    num3 = i + 1;
                }

                TStationFoundInfo tStationFoundInfo = default;
                tStationFoundInfo.found = false;
                tStationFoundInfo.finalJD = -1.0;
                if ((findStations && extraEvents.Contains(TDynEvent.Evt_Stationary) &&
                     dynTypeFrom.dynamicType != TDynamicType.Dyn_Dirns) ||
                    extraEvents.Contains(TDynEvent.Evt_SignIngress))
                {
                    tStationFoundInfo = findStation(positionCoordinate, radixPoints, dynamicPointsFrom1,
                        dynamicPointsFrom2, i, dynTypeFrom, jdut1, jdut2, dynamicPointsFromTemp);
                    if (findStations && tStationFoundInfo.found && extraEvents.Contains(TDynEvent.Evt_Stationary))
                    {
                        double item;
                        if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                        {
                            item = -1.0;
                        }
                        else
                        {
                            item = -99.0;
                        }

                        addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                            tStationFoundInfo.thisPos, item, tStationFoundInfo.stationSpeed, 0.0, 0, 0,
                            tChartPoint.pointWeight, -1f, positionCoordinate);
                    }
                }

                if (extraEvents.Contains(TDynEvent.Evt_SignIngress))
                {
                    if (tStationFoundInfo.found)
                    {
                        double lastPos = tChartPoint.positionValue(TPositionCoordinate.PC_Long);
                        double thisPos = tStationFoundInfo.thisPos;
                        int num5 = AngleMath.InSign(thisPos);
                        int lastDiv = AngleMath.InSign(lastPos);
                        findDynToDynIngress(lastPos, thisPos, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, jdut1, tStationFoundInfo.finalJD, lastDiv, i, tChartPoint, tChartPoint2,
                            positionCoordinate, num5);
                        lastPos = tStationFoundInfo.thisPos;
                        thisPos = tChartPoint2.positionValue(TPositionCoordinate.PC_Long);
                        num5 = AngleMath.InSign(thisPos);
                        lastDiv = AngleMath.InSign(lastPos);
                        findDynToDynIngress(lastPos, thisPos, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, tStationFoundInfo.finalJD, jdut2, lastDiv, i, tChartPoint, tChartPoint2, positionCoordinate,
                            num5);
                    }
                    else
                    {
                        double lastPos2 = tChartPoint.positionValue(TPositionCoordinate.PC_Long);
                        double num6 = tChartPoint2.positionValue(TPositionCoordinate.PC_Long);
                        int num7 = AngleMath.InSign(num6);
                        int num8 = AngleMath.InSign(lastPos2);
                        findDynToDynIngress(lastPos2, num6, radixPoints, dynTypeFrom, dynamicPointsFrom1,
                            dynamicPointsFromTemp, jdut1, jdut2, num8, i, tChartPoint, tChartPoint2, positionCoordinate,
                            num7);
                    }
                }

                for (int j = num3; j <= num4; j++)
                {
                    TChartPoint tChartPoint3 = dynamicPointsTo1.points[j];
                    TChartPoint tChartPoint4 = dynamicPointsTo2.points[j];
                    double speed3 = tChartPoint3.positionValue(positionCoordinate);
                    double speed4 = tChartPoint4.positionValue(positionCoordinate);
                    if (tChartPoint3.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                        tChartPoint4.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                    {
                        continue;
                    }

                    double angle = AngleMath.mod360(tChartPoint3.positionValue(positionCoordinate) -
                                                    tChartPoint.positionValue(positionCoordinate));
                    double angle2 = AngleMath.mod360(tChartPoint4.positionValue(positionCoordinate) -
                                                     tChartPoint2.positionValue(positionCoordinate));
                    double speed5 = AngleMath.range180(tChartPoint3.speedValue(positionCoordinate) -
                                                       tChartPoint.speedValue(positionCoordinate));
                    double speed6 = AngleMath.range180(tChartPoint4.speedValue(positionCoordinate) -
                                                       tChartPoint2.speedValue(positionCoordinate));
                    double speed7 = AngleMath.range180(angle2 - angle);
                    if (findStations && Math.CopySign(1.0, speed5) != Math.CopySign(1.0, speed6))
                    {
                        double num10 = exactDynStationaryAngleJD(dynTypeFrom, dynTypeTo, jdut1, jdut2, speed5, speed6,
                            i, j, positionCoordinate, fromPoints, toPoints, dynamicPointsFromTemp,
                            dynamicPointsToTemp);
                        if (num10 != 0.0)
                        {
                            TChartPoints tChartPoints = new();
                            tChartPoints.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                            tChartPoints.calcOptions = dynReportRun.baseDynChart.options;
                            TChartPoints tChartPoints2 = new();
                            tChartPoints2.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                            tChartPoints2.calcOptions = dynReportRun.baseDynChart.options;
                            tChartPoints.addPointDefinitions(dynamicPointsFrom1.points);
                            tChartPoints2.addPointDefinitions(dynamicPointsTo1.points);
                            calcDynPoints(dynTypeFrom, num10, fromPoints, tChartPoints);
                            calcDynPoints(dynTypeTo, num10, toPoints, tChartPoints2);
                            if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                            {
                                if (dynamicAspects is not { } || !dynamicAspects.hasApplySepOrbsSameForChartType(TAspChartType.AS_Tran))
                                {
                                    TChartPoint tChartPoint5 = tChartPoints.points[i];
                                    TChartPoint tChartPoint6 = tChartPoints2.points[j];
                                    double angle3 =
                                        AngleMath.mod360(tChartPoint6.positionValue(positionCoordinate) -
                                                         tChartPoint5.positionValue(positionCoordinate));
                                    double speed8 = AngleMath.range180(tChartPoint6.speedValue(positionCoordinate) -
                                                                       tChartPoint5.speedValue(positionCoordinate));
                                    findAspectInOrb(positionCoordinate, fromPoints, toPoints, dynamicAspects, extraEvents,
                                        num10, i, j, angle3, speed8, speed8 >= 0.0, false, false, dynamicReport);
                                }
                            }

                            findDynToDynHits(positionCoordinate, radixPoints, fromPoints, dynamicAspects, toPoints,
                                dynTypeFrom, dynTypeTo, fromToIdentical, extraEvents, false, i, j, jdut1, num10,
                                dynamicPointsFrom1, tChartPoints, dynamicPointsTo1, tChartPoints2,
                                dynamicPointsFromTemp, dynamicPointsToTemp, dynamicReport);
                            findDynToDynHits(positionCoordinate, radixPoints, fromPoints, dynamicAspects, toPoints,
                                dynTypeFrom, dynTypeTo, fromToIdentical, extraEvents, false, i, j, num10, jdut2,
                                tChartPoints, dynamicPointsFrom2, tChartPoints2, dynamicPointsTo2,
                                dynamicPointsFromTemp, dynamicPointsToTemp, dynamicReport);
                            continue;
                        }
                    }

                    if ((dynamicAspects?.sensitiveAngles?.angles.Count ?? 0) > 0)
                    {
                        foreach (TSensitiveAngle current in
                                 dynamicAspects.sensitiveAngles.sensitiveAnglesBetweenAngle1(angle, angle2, speed7 < 0.0))
                        {
                            double longitude = current.longitude;
                            double num12 = exactDynToDynHitJD(positionCoordinate, fromPoints, toPoints, dynTypeFrom,
                                dynTypeTo, jdut1, jdut2, angle, angle2, longitude, i, j, dynamicPointsFromTemp,
                                dynamicPointsToTemp);
                            if (num12 == 0.0)
                            {
                                continue;
                            }

                            bool flag = false;
                            TReportEvent tReportEvent = TReportEvent.Hit_ExactAsp;
                            if (speed7 >= 0.0)
                            {
                                switch (current.enterLeave)
                                {
                                    case TEnterLeaveOrb.EL_EnterDLeaveR:
                                    case TEnterLeaveOrb.EL_EnterDirect:
                                        tReportEvent = TReportEvent.Hit_EnterAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_LeaveDEnterR:
                                    case TEnterLeaveOrb.EL_LeaveDirect:
                                        tReportEvent = TReportEvent.Hit_LeaveAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_Exact:
                                        tReportEvent = TReportEvent.Hit_ExactAsp;
                                        break;
                                    default:
                                        flag = true;
                                        break;
                                }
                            }
                            else
                            {
                                switch (current.enterLeave)
                                {
                                    case TEnterLeaveOrb.EL_EnterDLeaveR:
                                    case TEnterLeaveOrb.EL_EnterDirect:
                                        tReportEvent = TReportEvent.Hit_LeaveAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_LeaveDEnterR:
                                    case TEnterLeaveOrb.EL_LeaveDirect:
                                        tReportEvent = TReportEvent.Hit_EnterAsp;
                                        break;
                                    case TEnterLeaveOrb.EL_Exact:
                                        tReportEvent = TReportEvent.Hit_ExactAsp;
                                        break;
                                    default:
                                        flag = true;
                                        break;
                                }
                            }

                            if (!flag)
                            {
                                TAspMotion aspMotion = TAspMotion.AS_Applying;
                                double orb = current.orb;
                                switch (tReportEvent)
                                {
                                    case TReportEvent.Hit_ExactAsp:
                                        orb = 0.0;
                                        break;
                                    case TReportEvent.Hit_LeaveAsp:
                                        aspMotion = TAspMotion.AS_Separating;
                                        break;
                                }

                                addDynamicEventWithOrb(tReportEvent, i, (int)current.aspectID, j, num12,
                                    dynamicPointsFromTemp.points[i].positionValue(positionCoordinate),
                                    dynamicPointsToTemp.points[j].positionValue(positionCoordinate),
                                    dynamicPointsFromTemp.points[i].speedValue(positionCoordinate),
                                    dynamicPointsToTemp.points[j].speedValue(positionCoordinate), 0, 0,
                                    dynamicPointsFromTemp.points[i].pointWeight,
                                    dynamicPointsToTemp.points[j].pointWeight, positionCoordinate, orb, aspMotion);
                            }
                        }
                    }
                }
            }
        }

        private void findDynToRadixHits(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TAspectSet dynamicAspects, TDynType dynPrimary, HashSet<TDynEvent> extraEvents,
            SensitiveRadixPoints sensitiveRadixPoints, bool findStations, int onePointOnly, double jdut1, double jdut2,
            TChartPoints dynamicChartPoints1, TChartPoints dynamicChartPoints2, TChartPoints dynamicChartPointsTemp,
            DynamicReportEvents dynamicReport)
        {
            int num;
            int num2;
            if (onePointOnly >= 0)
            {
                num = onePointOnly;
                num2 = onePointOnly;
            }
            else
            {
                num = 0;
                num2 = dynamicChartPoints1.points.Count - 1;
            }

            for (int i = num; i <= num2; i++)
            {
                TChartPoint tChartPoint = dynamicChartPoints1.points[i];
                TChartPoint tChartPoint2 = dynamicChartPoints2.points[i];
                double num3 = tChartPoint.positionValue(positionCoordinate);
                double num4 = tChartPoint2.positionValue(positionCoordinate);
                if (tChartPoint.positionValue(TPositionCoordinate.PC_Long) == -1.0 ||
                    tChartPoint2.positionValue(TPositionCoordinate.PC_Long) == -1.0)
                {
                    continue;
                }

                double speed = AngleMath.range180(num4 - num3);
                if (Math.Abs(speed) > 90.0)
                {
                    continue;
                }

                if (findStations && dynPrimary.dynamicType != TDynamicType.Dyn_Dirns)
                {
                    TStationFoundInfo tStationFoundInfo = findStation(positionCoordinate, radixPoints,
                        dynamicChartPoints1, dynamicChartPoints2, i, dynPrimary, jdut1, jdut2, dynamicChartPointsTemp);
                    if (tStationFoundInfo.found)
                    {
                        if (extraEvents.Contains(TDynEvent.Evt_Stationary))
                        {
                            double item;
                            if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                            {
                                item = -1.0;
                            }
                            else
                            {
                                item = -99.0;
                            }

                            addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                                tStationFoundInfo.thisPos, item, tStationFoundInfo.stationSpeed, 0.0, 0, 0,
                                tChartPoint.pointWeight, -1f, positionCoordinate);
                        }

                        TChartPoints tChartPoints = new();
                        tChartPoints.setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                        tChartPoints.calcOptions = dynReportRun.baseDynChart.options;
                        tChartPoints.addPointDefinitions(dynamicChartPoints1.points);
                        calcDynPoints(dynPrimary, tStationFoundInfo.finalJD, radixPoints, tChartPoints);
                        findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                            sensitiveRadixPoints, false, i, jdut1, tStationFoundInfo.finalJD, dynamicChartPoints1,
                            tChartPoints, dynamicChartPointsTemp, dynamicReport);
                        findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                            sensitiveRadixPoints, false, i, tStationFoundInfo.finalJD, jdut2, tChartPoints,
                            dynamicChartPoints2, dynamicChartPointsTemp, dynamicReport);
                        continue;
                    }
                }

                if ((sensitiveRadixPoints?.sensitivePoints.Count ?? 0) <= 0)
                {
                    continue;
                }

                int num5 = sensitiveRadixPoints.nearestSensitivePoint(num3);
                int num6;
                if (speed >= 0.0)
                {
                    num6 = 1;
                    num5 += num6;
                    if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                    {
                        num5 %= sensitiveRadixPoints.sensitivePoints.Count;
                    }
                    else if (num5 >= sensitiveRadixPoints.sensitivePoints.Count)
                    {
                        continue;
                    }
                }
                else
                {
                    num6 = -1;
                }

                int num7 = num5;
                do
                {
                    SensitiveRadixPoint sensitiveRadixPoint = sensitiveRadixPoints.sensitivePoints[num5];
                    double longitude = sensitiveRadixPoint.longitude;
                    if (!AngleMath.InsideShortArc(longitude, num3, num4))
                    {
                        break;
                    }

                    double num8 = exactDynToRadixHitJD(positionCoordinate, radixPoints, dynPrimary, jdut1, jdut2,
                        num3, num4, longitude, i, dynamicChartPointsTemp);
                    if (num8 != 0.0)
                    {
                        TSensitiveRadixPointType radixPointType = sensitiveRadixPoint.RadixPointType;
                        bool flag;
                        TReportEvent tReportEvent;
                        TAspMotion aspMotion;
                        double orb;
                        int num9;
                        int num10;
                        switch (radixPointType)
                        {
                            case TSensitiveRadixPointType.SRP_ChartPoint:
                                flag = false;
                                tReportEvent = TReportEvent.Hit_ExactAsp;
                                if (speed >= 0.0)
                                {
                                    switch (sensitiveRadixPoint.EnterLeave)
                                    {
                                        case TEnterLeaveOrb.EL_EnterDLeaveR:
                                        case TEnterLeaveOrb.EL_EnterDirect:
                                            tReportEvent = TReportEvent.Hit_EnterAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_LeaveDEnterR:
                                        case TEnterLeaveOrb.EL_LeaveDirect:
                                            tReportEvent = TReportEvent.Hit_LeaveAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_Exact:
                                            tReportEvent = TReportEvent.Hit_ExactAsp;
                                            break;
                                        default:
                                            flag = true;
                                            break;
                                    }
                                }
                                else
                                {
                                    switch (sensitiveRadixPoint.EnterLeave)
                                    {
                                        case TEnterLeaveOrb.EL_EnterDLeaveR:
                                        case TEnterLeaveOrb.EL_EnterDirect:
                                            tReportEvent = TReportEvent.Hit_LeaveAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_LeaveDEnterR:
                                        case TEnterLeaveOrb.EL_LeaveDirect:
                                            tReportEvent = TReportEvent.Hit_EnterAsp;
                                            break;
                                        case TEnterLeaveOrb.EL_Exact:
                                            tReportEvent = TReportEvent.Hit_ExactAsp;
                                            break;
                                        default:
                                            flag = true;
                                            break;
                                    }
                                }

                                if (flag)
                                {
                                    break;
                                }

                                aspMotion = TAspMotion.AS_Applying;
                                orb = sensitiveRadixPoint.orb;
                                switch (tReportEvent)
                                {
                                    case TReportEvent.Hit_ExactAsp:
                                        orb = 0.0;
                                        break;
                                    case TReportEvent.Hit_LeaveAsp:
                                        aspMotion = TAspMotion.AS_Separating;
                                        break;
                                }

                                addDynamicEventWithOrb(tReportEvent, i, (int)sensitiveRadixPoint.DynamicAspectID,
                                    sensitiveRadixPoint.RadixPointID, num8, sensitiveRadixPoint.longitude,
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].positionValue(
                                        positionCoordinate),
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate),
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].speedValue(positionCoordinate),
                                    0, 0, dynamicChartPointsTemp.points[i].pointWeight,
                                    radixPoints.points[sensitiveRadixPoint.RadixPointID].pointWeight,
                                    positionCoordinate, orb, aspMotion);
                                break;
                            case TSensitiveRadixPointType.SRP_HouseCusp:
                                num9 = sensitiveRadixPoint.RadixPointID;
                                num10 = sensitiveRadixPoint.RadixPointID + 10;
                                num10 %= 12;
                                num10++;
                                if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                                {
                                    int num12 = (speed >= 0.0) ? num10 : num9;
                                    addDynamicEvent(TReportEvent.Hit_HouseEgress, i, 1, -1, num8,
                                        sensitiveRadixPoint.longitude, sensitiveRadixPoint.longitude,
                                        dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, num12,
                                        num12, dynamicChartPointsTemp.points[i].pointWeight, num12, positionCoordinate);
                                }

                                int num13 = (speed >= 0.0) ? num9 : num10;
                                addDynamicEvent(TReportEvent.Hit_HouseIngress, i, 1, -1, num8,
                                    sensitiveRadixPoint.longitude, sensitiveRadixPoint.longitude,
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, num13,
                                    num13, dynamicChartPointsTemp.points[i].pointWeight, num13, positionCoordinate);
                                break;
                            case TSensitiveRadixPointType.SRP_SignCusp:
                            {
                                num9 = sensitiveRadixPoint.RadixPointID;
                                num10 = sensitiveRadixPoint.RadixPointID + 10;
                                num10 %= 12;
                                num10++;
                                if (extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                                {
                                    int num14 = (speed >= 0.0) ? num10 : num9;
                                    addDynamicEvent(TReportEvent.Hit_SignEgress, i, 1, num14, num8,
                                        sensitiveRadixPoint.longitude, -1.0,
                                        dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, 0, 0,
                                        dynamicChartPointsTemp.points[i].pointWeight, num14, positionCoordinate);
                                }

                                int num15 = (speed >= 0.0) ? num9 : num10;
                                addDynamicEvent(TReportEvent.Hit_SignIngress, i, 1, num15, num8,
                                    sensitiveRadixPoint.longitude, -1.0,
                                    dynamicChartPointsTemp.points[i].speedValue(positionCoordinate), 0.0, 0, 0,
                                    dynamicChartPointsTemp.points[i].pointWeight, num15, positionCoordinate);
                                break;
                            }
                        }
                    }

                    int num16 = sensitiveRadixPoints.sensitivePoints.Count;
                    num5 += num6;
                    if (PointTables.PositionCoordinateIsCircular[(int)positionCoordinate])
                    {
                        if (num5 < 0)
                        {
                            num5 = num16 - 1;
                        }

                        if (num5 > num16 - 1)
                        {
                            num5 = 0;
                        }
                    }
                    else if (num5 < 0 || num5 > num16 - 1)
                    {
                        break;
                    }
                } while (num5 != num7);
            }
        }

        private void findPeriApoHits(TChartPoints radixPoints, TDynType dynPrimary, double jdut1, double jdut2,
            TChartPoints dynamicChartPoints1, TChartPoints dynamicChartPoints2, bool isFromPoint,
            TChartPoints dynamicChartPointsTemp, DynamicReportEvents dynamicReport)
        {
            TPositionCoordinate positionCoordinate = TPositionCoordinate.PC_Radius;
            int num = 0;
            int num2 = dynamicChartPoints1.points.Count - 1;
            for (int i = num; i <= num2; i++)
            {
                TChartPoint tChartPoint = dynamicChartPoints1.points[i];
                TChartPoint tChartPoint2 = dynamicChartPoints2.points[i];
                if (tChartPoint.positionValue(TPositionCoordinate.PC_Long) != -1.0 &&
                    tChartPoint2.positionValue(TPositionCoordinate.PC_Long) != -1.0 && !tChartPoint.isPrimaryAxisPoint &&
                    !tChartPoint.isNonPrimaryAxisPoint)
                {
                    TStationFoundInfo tStationFoundInfo = findStation(positionCoordinate, radixPoints,
                        dynamicChartPoints1, dynamicChartPoints2, i, dynPrimary, jdut1, jdut2, dynamicChartPointsTemp);
                    if (tStationFoundInfo.found)
                    {
                        if (isFromPoint)
                        {
                            addDynamicEvent(tStationFoundInfo.eventType, i, -1, -1, tStationFoundInfo.finalJD,
                                tStationFoundInfo.xxCelestial[0], tStationFoundInfo.thisPos, 0.0, 0.0,
                                radixPoints.isInHouse(tStationFoundInfo.xxCelestial[0]), 0,
                                tChartPoint.pointWeight, -1f, positionCoordinate);
                        }
                        else
                        {
                            addDynamicEvent(tStationFoundInfo.eventType, -1, -1, i, tStationFoundInfo.finalJD,
                                tStationFoundInfo.xxCelestial[0], tStationFoundInfo.thisPos, 0.0, 0.0,
                                radixPoints.isInHouse(tStationFoundInfo.xxCelestial[0]), 0, 0f,
                                tChartPoint2.pointWeight, positionCoordinate);
                        }
                    }
                }
            }
        }

        private void findAspectInOrb(TPositionCoordinate positionCoordinate, TChartPoints pointsFrom,
            TChartPoints pointsTo, TAspectSet dynamicAspects, HashSet<TDynEvent> extraEvents, double thisJDUT,
            int pointFrom, int pointTo, double thisAngle, double thisSpeed, bool isDirect, bool isReportStart,
            bool isReportEnd, DynamicReportEvents dynamicReport)
        {
            if ((dynamicAspects?.sensitiveAngles?.angles.Count ?? 0) < 1)
            {
                return;
            }

            TSensitiveAngles sensitiveAngles = dynamicAspects.sensitiveAngles;
            int num = sensitiveAngles.prevSensitiveAngle(thisAngle);
            for (int i = 0; i <= 1; i++)
            {
                int sign;
                int num2;
                if (i == 0)
                {
                    sign = 1;
                    num2 = (num + 1) % sensitiveAngles.angles.Count;
                }
                else
                {
                    if (sensitiveAngles.numExactAspects <= 1)
                    {
                        break;
                    }

                    sign = -1;
                    num2 = num;
                }

                num2 = sensitiveAngles.nextExactAngle(num2, sign, thisAngle);
                if (num2 < 0)
                {
                    break;
                }

                num = num2;
                while (true)
                {
                    int indexInUnsortedArray = sensitiveAngles.angles[num2].indexInUnsortedArray;
                    if (isReportStart || isReportEnd)
                    {
                        if (!extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                        {
                            return;
                        }

                        TSensitiveAngleFound tSensitiveAngleFound = sensitiveAngles.angleIsInOrb(thisAngle,
                            thisSpeed > 0.0,
                            num2);
                        if (tSensitiveAngleFound.found)
                        {
                            TSensitiveAngle tSensitiveAngle = sensitiveAngles.angles[num2];
                            TReportEvent dynEventType = isReportStart ? TReportEvent.Hit_InOrbAtStart : TReportEvent.Hit_InOrbAtEnd;
                            TChartPoint tChartPoint = pointsFrom.points[pointFrom];
                            TChartPoint tChartPoint2 = pointsTo.points[pointTo];
                            addDynamicEventWithOrb(dynEventType, pointFrom, (int)tSensitiveAngle.aspectID, pointTo,
                                thisJDUT, tChartPoint.positionValue(positionCoordinate),
                                tChartPoint2.positionValue(positionCoordinate),
                                tChartPoint.positionValue(positionCoordinate),
                                tChartPoint2.positionValue(positionCoordinate), 0, 0,
                                tChartPoint.pointWeight, tChartPoint2.pointWeight, positionCoordinate,
                                tSensitiveAngleFound.orb, tSensitiveAngleFound.aspMotion);
                        }
                    }
                    else
                    {
                        int index = indexInUnsortedArray - sign;
                        int index2 = indexInUnsortedArray - sign * 2;
                        if (index >= 0 && index < sensitiveAngles.anglesUnsorted.Count && index2 >= 0 &&
                            index2 < sensitiveAngles.anglesUnsorted.Count)
                        {
                            TSensitiveAngle tSensitiveAngle2 = sensitiveAngles.anglesUnsorted[index];
                            TSensitiveAngle tSensitiveAngle3 = sensitiveAngles.anglesUnsorted[index2];
                            if (AngleMath.InsideShortArc(thisAngle, tSensitiveAngle2.longitude,
                                    tSensitiveAngle3.longitude))
                            {
                                double num3 = AngleMath.range180(tSensitiveAngle3.longitude - tSensitiveAngle2.longitude);
                                TReportEvent dynEventType;
                                TAspMotion aspMotion;
                                bool flag = false;
                                if (num3 > 0.0 ^ isDirect ^ sign == -1)
                                {
                                    dynEventType = TReportEvent.Hit_LeaveAsp;
                                    aspMotion = TAspMotion.AS_Separating;
                                }
                                else
                                {
                                    dynEventType = TReportEvent.Hit_EnterAsp;
                                    aspMotion = TAspMotion.AS_Applying;
                                }

                                double orb = AngleMath.range180(thisAngle - sensitiveAngles.angles[num2].longitude);
                                TChartPoint tChartPoint3 = pointsFrom.points[pointFrom];
                                TChartPoint tChartPoint4 = pointsTo.points[pointTo];
                                addDynamicEventWithOrb(dynEventType, pointFrom, (int)tSensitiveAngle2.aspectID, pointTo,
                                    thisJDUT, tChartPoint3.positionValue(positionCoordinate),
                                    tChartPoint4.positionValue(positionCoordinate),
                                    tChartPoint3.positionValue(positionCoordinate),
                                    tChartPoint4.positionValue(positionCoordinate),
                                    pointsFrom.isInHouse(tChartPoint3.positionValue(TPositionCoordinate.PC_Long)),
                                    pointsTo.isInHouse(tChartPoint4.positionValue(TPositionCoordinate.PC_Long)),
                                    tChartPoint3.pointWeight,
                                    tChartPoint4.pointWeight, positionCoordinate, orb, aspMotion);
                            }
                        }
                    }

                    num2 += (int)Math.CopySign(1.0, sign);
                    num2 = (num2 + sensitiveAngles.angles.Count) % sensitiveAngles.angles.Count;
                    num2 = sensitiveAngles.nextExactAngle(num2, sign, thisAngle);
                    if (num2 < 0 || num2 == num)
                    {
                        break;
                    }
                }
            }
        }

        private void findPointInOrb(TPositionCoordinate positionCoordinate, TChartPoints radixPoints,
            TAspectSet dynamicAspects, TDynType dynPrimary, HashSet<TDynEvent> extraEvents,
            SensitiveRadixPoints sensitiveRadixPoints, double thisJDUT, int point, float pointWeight, double thisPos,
            double thisSpeed, bool isDirect, bool isReportStart, bool isReportEnd, DynamicReportEvents dynamicReport)
        {
            if ((sensitiveRadixPoints?.sensitivePoints.Count ?? 0) < 1)
            {
                return;
            }

            SensitiveRadixPoints sensitiveRadixPoints2 = sensitiveRadixPoints;
            int num = sensitiveRadixPoints2.nearestSensitivePoint(thisPos);
            for (int i = 0; i <= 1; i++)
            {
                int num2;
                int value;
                if (i == 0)
                {
                    num2 = 1;
                    value = (num + 1) % sensitiveRadixPoints2.sensitivePoints.Count;
                }
                else
                {
                    num2 = -1;
                    value = num;
                }

                while (true)
                {
                    value = sensitiveRadixPoints2.nextExactAspect(value, num2, thisPos,
                        dynamicAspects?.maxTransitOrb ?? 0.0);
                    if (value < 0)
                    {
                        break;
                    }

                    int indexInUnsortedArray = sensitiveRadixPoints2.sensitivePoints[value].indexInUnsortedArray;
                    if (isReportStart || isReportEnd)
                    {
                        if (!extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                        {
                            return;
                        }

                        bool flag = true;
                        if (dynamicAspects is { } && dynamicAspects.hasApplySepOrbsSameForChartType(TAspChartType.AS_Tran))
                        {
                            if (indexInUnsortedArray - 1 >= 0 &&
                                indexInUnsortedArray + 1 < sensitiveRadixPoints2.sensitivePointsUnsorted.Count)
                            {
                                double longitude = sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray - 1].longitude;
                                double longitude2 = sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray + 1].longitude;
                                if (AngleMath.InsideShortArc(thisPos, longitude, longitude2))
                                {
                                    flag = false;
                                }
                            }
                        }
                        else if (isDirect)
                        {
                            if (indexInUnsortedArray - 1 >= 0 &&
                                indexInUnsortedArray + 1 < sensitiveRadixPoints2.sensitivePointsUnsorted.Count)
                            {
                                double longitude3 =
                                    sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray - 1].longitude;
                                double longitude4 =
                                    sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray + 1].longitude;
                                if (AngleMath.InsideShortArc(thisPos, longitude3, longitude4))
                                {
                                    flag = false;
                                }
                            }
                        }
                        else if (indexInUnsortedArray - 2 >= 0 &&
                                 indexInUnsortedArray + 2 < sensitiveRadixPoints2.sensitivePointsUnsorted.Count)
                        {
                            double longitude5 =
                                sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray - 2].longitude;
                            double longitude6 =
                                sensitiveRadixPoints2.sensitivePointsUnsorted[indexInUnsortedArray + 2].longitude;
                            if (AngleMath.InsideShortArc(thisPos, longitude5, longitude6))
                            {
                                flag = false;
                            }
                        }

                        if (!flag)
                        {
                            TReportEvent dynEventType = isReportStart ? TReportEvent.Hit_InOrbAtStart : TReportEvent.Hit_InOrbAtEnd;
                            SensitiveRadixPoint sensitiveRadixPoint =
                                sensitiveRadixPoints2.sensitivePoints[value];
                            double orb = AngleMath.range180(thisPos - sensitiveRadixPoint.longitude);
                            TAspMotion aspMotion = (isDirect ^ (orb < 0.0)) ? TAspMotion.AS_Separating :
                                TAspMotion.AS_Applying;

                            addDynamicEventWithOrb(dynEventType, point, (int)sensitiveRadixPoint.DynamicAspectID,
                                sensitiveRadixPoint.RadixPointID, thisJDUT, thisPos, radixPoints
                                    .points[sensitiveRadixPoint.RadixPointID]
                                    .positionValue(positionCoordinate), thisSpeed,
                                radixPoints.points[sensitiveRadixPoint.RadixPointID]
                                    .speedValue(positionCoordinate), 0, 0, pointWeight,
                                radixPoints.points[sensitiveRadixPoint.RadixPointID].pointWeight, positionCoordinate,
                                orb, aspMotion);
                        }
                    }
                    else
                    {
                        int index = indexInUnsortedArray - num2;
                        int index2 = indexInUnsortedArray - num2 * 2;
                        if (index >= 0 && index < sensitiveRadixPoints2.sensitivePointsUnsorted.Count && index2 >= 0 &&
                            index2 < sensitiveRadixPoints2.sensitivePointsUnsorted.Count)
                        {
                            double longitude7 = sensitiveRadixPoints2.sensitivePointsUnsorted[index].longitude;
                            double longitude8 = sensitiveRadixPoints2.sensitivePointsUnsorted[index2].longitude;
                            if (AngleMath.InsideShortArc(thisPos, longitude7, longitude8))
                            {
                                double num3 = AngleMath.range180(longitude8 - longitude7);
                                bool flag2 = false;
                                TReportEvent dynEventType;
                                TAspMotion aspMotion;
                                if (num3 > 0.0 ^ isDirect ^ num2 == -1)
                                {
                                    dynEventType = TReportEvent.Hit_LeaveAsp;
                                    aspMotion = TAspMotion.AS_Separating;
                                }
                                else
                                {
                                    dynEventType = TReportEvent.Hit_EnterAsp;
                                    aspMotion = TAspMotion.AS_Applying;
                                }

                                if (!flag2)
                                {
                                    SensitiveRadixPoint sensitiveRadixPoint2 =
                                        sensitiveRadixPoints2.sensitivePointsUnsorted[index];
                                    double orb2 = AngleMath.range180(thisPos -
                                                                     sensitiveRadixPoints2
                                                                         .sensitivePointsUnsorted[indexInUnsortedArray]
                                                                         .longitude);
                                    addDynamicEventWithOrb(dynEventType, point,
                                        (int)sensitiveRadixPoint2.DynamicAspectID,
                                        sensitiveRadixPoint2.RadixPointID, thisJDUT, thisPos,
                                        radixPoints.points[sensitiveRadixPoint2.RadixPointID]
                                            .positionValue(positionCoordinate),
                                        thisSpeed,
                                        radixPoints.points[sensitiveRadixPoint2.RadixPointID]
                                            .speedValue(positionCoordinate), 0, 0, pointWeight,
                                        radixPoints.points[sensitiveRadixPoint2.RadixPointID].pointWeight,
                                        positionCoordinate, orb2, aspMotion);
                                }
                            }
                        }
                    }

                    value += (int)Math.CopySign(1.0, num2);
                    value = (value + sensitiveRadixPoints2.sensitivePoints.Count) %
                            sensitiveRadixPoints2.sensitivePoints.Count;
                }
            }
        }

        private void calcDynToRadix(double jdutStart, double durationDays, TChartPoints radixPoints,
            TAspectSet dynamicAspects, List<TChartPointDefinition> dynamicPointDefinitions, TDynType dynPrimary,
            HashSet<TDynEvent> extraEvents, TimeSpan timeSpan, SensitiveRadixPoints sensitiveRadixPoints,
            SensitiveRadixPoints sensitiveRadixPllLats, SensitiveRadixPoints sensitiveRadixPllDecs,
            DynamicReportEvents dynamicReport, DynamicGEphemEvents ephemEvents)
        {
            lock (DynamicRunLock)
            {
                TPositionCoordinate positionCoordinate = DynMethodSelection.getPositionCoordinateFromDynType(dynPrimary);
                List<TChartPoints> list = [];
                for (int i = 0; i < 3; i++)
                {
                    list.Add(new TChartPoints());
                    list[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    list[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition dynamicPointDefinition in dynamicPointDefinitions)
                    {
                        list[i].addPointDefinition(dynamicPointDefinition);
                    }

                    if (dynPrimary.dynamicType == TDynamicType.Dyn_Dirns &&
                        dynPrimary.dirType == TDirType.Dir_PrimaryVD)
                    {
                        list[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynPrimary, radixPoints.calcParameters.JDUTCalc, radixPoints, list[i]);
                    }
                }

                double num;
                if (isRunningBackward)
                {
                    num = jdutStart - durationDays;
                }
                else
                {
                    num = jdutStart + durationDays;
                }

                dynamicReport.jdut1 = jdutStart;
                dynamicReport.jdut2 = num;
                double num2 = getTimeStepDays(dynamicPointDefinitions, dynPrimary, dynGEphemEvents != null);
                double num3 = jdutStart;
                int num4 = 0;
                int num5 = 1;
                calcDynPoints(dynPrimary, num3, radixPoints, list[num4]);
                if (ephemEvents != null)
                {
                    double num10 = durationDays / 50.0;
                    if (num2 > num10)
                    {
                        num2 = num10;
                    }

                    ephemEvents.jdut1 = jdutStart;
                    ephemEvents.jdut2 = num;
                    for (int j = 0; j < list[num4].points.Count; j++)
                    {
                        TChartPoint tChartPoint11 = list[num4].points[j];
                        ephemEvents.ephemEvents.Add(new GEphemEvent
                        {
                            eventType = GEphemEventType.GEphemEvent_Point, itemID = j,
                            positionValue = tChartPoint11.positionValue(positionCoordinate),
                            julDayUT = num3, methodID = dynMethodIndex
                        });
                    }
                }

                if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                {
                    for (int k = 0; k < list[num4].points.Count; k++)
                    {
                        TChartPoint tChartPoint12 = list[num4].points[k];
                        double num19 = tChartPoint12.positionValue(positionCoordinate);
                        double num22 = tChartPoint12.speedValue(positionCoordinate);
                        if (num19 != -1.0)
                        {
                            findPointInOrb(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                                sensitiveRadixPoints, num3, k, tChartPoint12.pointWeight, num19, num22,
                                num22 >= 0.0, true, false, dynamicReport);
                            double num23;
                            double num24;
                            if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                            {
                                num23 = tChartPoint12.positionValue(TPositionCoordinate.PC_Decl);
                                num24 = tChartPoint12.speedValue(TPositionCoordinate.PC_Decl);
                                findPointInOrb(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                                    extraEvents, sensitiveRadixPllDecs, num3, k,
                                    tChartPoint12.pointWeight, num23, num24, num24 >= 0.0, true, false, dynamicReport);
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                            {
                                num23 = tChartPoint12.positionValue(TPositionCoordinate.PC_Lat);
                                num24 = tChartPoint12.speedValue(TPositionCoordinate.PC_Lat);
                                findPointInOrb(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                                    extraEvents, sensitiveRadixPllLats, num3, k,
                                    tChartPoint12.pointWeight, num23, num24, num24 >= 0.0, true, false, dynamicReport);
                            }
                        }

                        if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                        {
                            double num29 = tChartPoint12.positionValue(TPositionCoordinate.PC_Long);
                            double num30 = tChartPoint12.speedValue(TPositionCoordinate.PC_Long);
                            int num31 = radixPoints.isInHouse(tChartPoint12.positionValue(TPositionCoordinate.PC_Long));
                            addDynamicEvent(TReportEvent.Hit_HouseAtStart, k, 1, -1, num3, num29,
                                radixPoints.getHouseCusp(num31), num30, 0.0, num31, num31, tChartPoint12.pointWeight,
                                num31, TPositionCoordinate.PC_Long);
                        }

                        if (!extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                        {
                            continue;
                        }

                        double num32 = tChartPoint12.positionValue(TPositionCoordinate.PC_Long);
                        double dynSpeed = tChartPoint12.speedValue(TPositionCoordinate.PC_Long);
                        int num33 = (int)Math.Truncate(num32 / 30.0);
                        num33++;
                        int num34 = radixPoints.isInHouse(tChartPoint12.positionValue(TPositionCoordinate.PC_Long));
                        addDynamicEvent(TReportEvent.Hit_SignAtStart, k, 1, num33, num3, num32,
                            (num33 - 1) * 30.0, dynSpeed, 0.0, num34, num34, tChartPoint12.pointWeight, num34,
                            TPositionCoordinate.PC_Long);
                    }
                }

                while (isRunningBackward ? (num3 > num) : (num3 < num))
                {
                    double num6;
                    double lastPos;
                    double thisPos;
                    int num7;
                    int num8;
                    if (isRunningBackward)
                    {
                        num6 = num3 - num2;
                        if (num6 < num)
                        {
                            num6 = num;
                        }

                        lastPos = num6;
                        thisPos = num3;
                        num7 = num5;
                        num8 = num4;
                    }
                    else
                    {
                        num6 = num3 + num2;
                        if (num6 > num)
                        {
                            num6 = num;
                        }

                        lastPos = num3;
                        thisPos = num6;
                        num7 = num4;
                        num8 = num5;
                    }

                    ETDateTime eTDateTime2 = new();
                    eTDateTime2.setFromJD(num6);
                    dynamicRunProgressUpdate("Dynamic Events", eTDateTime2.dateAsString(), (float)durationDays,
                        (float)Math.Abs(num6 - jdutStart));
                    calcDynPoints(dynPrimary, num6, radixPoints, list[num5]);
                    if (isInSearchMode)
                    {
                        bool flag2 = false;
                        foreach (TChartPoint point in list[num5].points)
                        {
                            if (point.positionCelestial.longitude == -1.0)
                            {
                                flag2 = true;
                                break;
                            }
                        }

                        if (flag2)
                        {
                            runStatus = DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds;
                            break;
                        }
                    }

                    if (ephemEvents != null)
                    {
                        for (int i3 = 0; i3 < list[num5].points.Count; i3++)
                        {
                            TChartPoint tChartPoint10 = list[num5].points[i3];
                            ephemEvents.ephemEvents.Add(new GEphemEvent
                            {
                                eventType = GEphemEventType.GEphemEvent_Point, itemID = i3,
                                positionValue = tChartPoint10.positionValue(positionCoordinate),
                                julDayUT = num6, methodID = dynMethodIndex
                            });
                        }
                    }

                    findDynToRadixHits(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                        sensitiveRadixPoints, true, -1, lastPos, thisPos, list[num7], list[num8], list[2],
                        dynamicReport);
                    if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                    {
                        findDynToRadixHits(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                            extraEvents, sensitiveRadixPllDecs, true, -1, lastPos, thisPos, list[num7],
                            list[num8], list[2], dynamicReport);
                    }

                    if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                    {
                        findDynToRadixHits(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                            extraEvents, sensitiveRadixPllLats, true, -1, lastPos, thisPos, list[num7],
                            list[num8], list[2], dynamicReport);
                    }

                    if (extraEvents.Contains(TDynEvent.Evt_PeriApo))
                    {
                        findPeriApoHits(radixPoints, dynPrimary, lastPos, thisPos, list[num7], list[num8], true, list[2],
                            dynamicReport);
                    }

                    if (num6 == num && extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                    {
                        for (int l = 0; l < list[num4].points.Count; l++)
                        {
                            TChartPoint tChartPoint = list[num5].points[l];
                            double num12 = tChartPoint.positionValue(positionCoordinate);
                            double num13 = tChartPoint.speedValue(positionCoordinate);
                            if (num12 != -1.0)
                            {
                                findPointInOrb(positionCoordinate, radixPoints, dynamicAspects, dynPrimary, extraEvents,
                                    sensitiveRadixPoints, num6, l, tChartPoint.pointWeight, num12, num13, num13 >= 0.0,
                                    false, true, dynamicReport);
                                if (extraEvents.Contains(TDynEvent.Evt_ParallelsDec))
                                {
                                    double positionValue =
                                        tChartPoint.positionValue(TPositionCoordinate.PC_Decl);
                                    double speedValue =
                                        tChartPoint.speedValue(TPositionCoordinate.PC_Decl);
                                    findPointInOrb(TPositionCoordinate.PC_Decl, radixPoints, dynamicAspects, dynPrimary,
                                        extraEvents, sensitiveRadixPllDecs, num6, l, tChartPoint.pointWeight,
                                        positionValue, speedValue, speedValue >= 0.0, false, true, dynamicReport);
                                }

                                if (extraEvents.Contains(TDynEvent.Evt_ParallelsLat))
                                {
                                    double positionValue2 =
                                        tChartPoint.positionValue(TPositionCoordinate.PC_Lat);
                                    double speedValue2 = tChartPoint.speedValue(TPositionCoordinate.PC_Lat);
                                    findPointInOrb(TPositionCoordinate.PC_Lat, radixPoints, dynamicAspects, dynPrimary,
                                        extraEvents, sensitiveRadixPllLats, num6, l, tChartPoint.pointWeight,
                                        positionValue2, speedValue2, speedValue2 >= 0.0, false, true, dynamicReport);
                                }
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_HousesAtStartEnd))
                            {
                                double num45 = tChartPoint.positionValue(TPositionCoordinate.PC_Long);
                                double num46 = tChartPoint.speedValue(TPositionCoordinate.PC_Long);
                                int num41 = radixPoints.isInHouse(
                                    tChartPoint.positionValue(TPositionCoordinate.PC_Long));
                                addDynamicEvent(TReportEvent.Hit_HouseAtEnd, l, 1, -1, num6, num45,
                                    radixPoints.getHouseCusp(num41), num46, 0.0, num41, num41,
                                    tChartPoint.pointWeight, num41, TPositionCoordinate.PC_Long);
                            }

                            if (extraEvents.Contains(TDynEvent.Evt_SignsAtStartEnd))
                            {
                                double num47 = tChartPoint.positionValue(TPositionCoordinate.PC_Long);
                                double num48 = tChartPoint.speedValue(TPositionCoordinate.PC_Long);
                                int num49 = (int)Math.Truncate(num47 / 30.0);
                                num49++;
                                int num50 = radixPoints.isInHouse(
                                    tChartPoint.positionValue(TPositionCoordinate.PC_Long));
                                addDynamicEvent(TReportEvent.Hit_SignAtEnd, l, 1, num49, num6, num47,
                                    (num49 - 1) * 30.0, num48, 0.0, num50, num50, tChartPoint.pointWeight, num49,
                                    TPositionCoordinate.PC_Long);
                            }
                        }
                    }

                    num3 = num6;
                    num4 = num5;
                    num5 = 1 - num5;
                    if (isInSearchMode && dynReportEvents.dynamicEvents.Count > 0)
                    {
                        break;
                    }

                    if (abortRun())
                    {
                        return;
                    }
                }

                if (!extraEvents.Contains(TDynEvent.Evt_Eclipse))
                {
                    return;
                }

                TEclipses sharedInstance = TEclipses.sharedInstance;
                double jdut = jdutStart;
                while (true)
                {
                    TEclipse eclipse = sharedInstance.getNextEclipseFromJD(jdut, isRunningBackward);
                    if (eclipse == null)
                    {
                        break;
                    }

                    if (isRunningBackward ? (eclipse.jdUT_exactPhase < num) : (eclipse.jdUT_exactPhase > num))
                    {
                        break;
                    }

                    jdut = eclipse.jdUT_exactPhase;
                    TChartPoints tChartPoints = dynReportRun.radixPosChart.chartPoints;
                    double longitudeTropicalExactPhase = eclipse.longitudeTropicalExactPhase;
                    int num51 = tChartPoints.isInHouse(longitudeTropicalExactPhase);
                    double num52 = eclipse.longitudeTropicalExactPhase +
                                   tChartPoints.getSDForZodiac(tChartPoints.calcOptions.Zodiac);
                    TReportEvent tReportEvent =
                        eclipse.isSolarEclipse ? TReportEvent.Hit_EclipseSolar : TReportEvent.Hit_EclipseLunar;
                    ChartPoint chartPoint =
                        eclipse.isSolarEclipse ? ChartPoint.SouthNode : ChartPoint.NorthNode;
                    addDynamicEvent(tReportEvent, (int)chartPoint, -1, -1, jdut, num52, -1.0, 0.0, 0.0, num51,
                        num51, 1f, 1f, TPositionCoordinate.PC_Long);
                    jdut = isRunningBackward ? (jdut - 1.0) : (jdut + 1.0);
                }
            }
        }

        private void calcDynToDyn(double jdutStart, double durationDays, TChartPoints radixPoints,
            List<TChartPointDefinition> fromPointDefinitions, TAspectSet dynamicAspects,
            List<TChartPointDefinition> toPointDefinitions, TDynType dynTypeFrom, TDynType dynTypeTo,
            bool fromToIdentical, HashSet<TDynEvent> extraEvents, TimeSpan timeSpan, DynamicReportEvents dynamicReport,
            DynamicGEphemEvents ephemEvents)
        {
            lock (DynamicRunLock)
            {
                TPositionCoordinate positionCoordinateFromDynType =
                    DynMethodSelection.getPositionCoordinateFromDynType(dynTypeFrom);
                TPositionCoordinate positionCoordinateFromDynType2 =
                    DynMethodSelection.getPositionCoordinateFromDynType(dynTypeTo);
                if (positionCoordinateFromDynType != positionCoordinateFromDynType2)
                {
                    return;
                }

                TChartPoints[] array = new TChartPoints[3];
                TChartPoints[] array2 = new TChartPoints[3];
                for (int i = 0; i < 3; i++)
                {
                    array[i] = new TChartPoints();
                    array2[i] = new TChartPoints();

                    array[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    array[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition fromPointDefinition in fromPointDefinitions)
                    {
                        array[i].addPointDefinition(fromPointDefinition);
                    }

                    if (dynTypeFrom.dynamicType == TDynamicType.Dyn_Dirns &&
                        dynTypeFrom.dirType == TDirType.Dir_PrimaryVD)
                    {
                        array[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynTypeFrom, radixPoints.calcParameters.JDUTCalc, radixPoints, array[i]);
                    }

                    array2[i].setPlace(dynReportRun.baseDynChart.chart.StoredChart.EventDetails.Place);
                    array2[i].calcOptions = dynReportRun.baseDynChart.options;
                    foreach (TChartPointDefinition toPointDefinition in toPointDefinitions)
                    {
                        array2[i].addPointDefinition(toPointDefinition);
                    }

                    if (dynTypeTo.dynamicType == TDynamicType.Dyn_Dirns && dynTypeTo.dirType == TDirType.Dir_PrimaryVD)
                    {
                        array2[i].calculateChartPointsForStoredChart(radixPoints.storedChart, radixPoints.calcOptions);
                        calcDynPoints(dynTypeTo, radixPoints.calcParameters.JDUTCalc, radixPoints, array2[i]);
                    }
                }

                double num;
                if (isRunningBackward)
                {
                    num = jdutStart - durationDays;
                }
                else
                {
                    num = jdutStart + durationDays;
                }

                dynamicReport.jdut1 = jdutStart;
                dynamicReport.jdut2 = num;
                double num2 = Math.Min(getTimeStepDays(fromPointDefinitions, dynTypeFrom, dynGEphemEvents != null),
                    getTimeStepDays(toPointDefinitions, dynTypeTo, dynGEphemEvents != null));
                double num3 = jdutStart;
                int num4 = 0;
                int num5 = 1;
                calcDynPoints(dynTypeFrom, num3, dynReportRun.baseDynChart.chartPoints, array[num4]);
                calcDynPoints(dynTypeTo, num3, dynReportRun.baseDynChart.chartPoints, array2[num4]);
                if (ephemEvents != null)
                {
                    double num6 = durationDays / 50.0;
                    if (num2 > num6)
                    {
                        num2 = num6;
                    }

                    ephemEvents.jdut1 = jdutStart;
                    ephemEvents.jdut2 = num;
                    for (int j = 0; j < array[num4].points.Count; j++)
                    {
                        TChartPoint tChartPoint = array[num4].points[j];
                        ephemEvents.ephemEvents.Add(new GEphemEvent
                        {
                            eventType = GEphemEventType.GEphemEvent_Point, itemID = j,
                            positionValue = tChartPoint.positionValue(positionCoordinateFromDynType),
                            julDayUT = num3, methodID = dynMethodIndex
                        });
                    }
                }

                if (extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                {
                    for (int k = 0; k < array[num4].points.Count; k++)
                    {
                        TChartPoint tChartPoint2 = array[num4].points[k];
                        double num9 = tChartPoint2.positionValue(positionCoordinateFromDynType);
                        double num10 = tChartPoint2.speedValue(positionCoordinateFromDynType);
                        if (num9 == -1.0)
                        {
                            continue;
                        }

                        int num11;
                        if (fromToIdentical)
                        {
                            num11 = k + 1;
                        }
                        else
                        {
                            num11 = 0;
                        }

                        for (int l = num11; l < array2[num4].points.Count; l++)
                        {
                            TChartPoint tChartPoint3 = array2[num4].points[l];
                            double num12 = tChartPoint3.positionValue(positionCoordinateFromDynType);
                            double num13 = tChartPoint3.speedValue(positionCoordinateFromDynType);
                            if (num12 == -1.0)
                            {
                                continue;
                            }

                            double num14 = AngleMath.mod360(num12 - num9);
                            double num15 = num13 - num10;
                            findAspectInOrb(positionCoordinateFromDynType, array[num4], array2[num4], dynamicAspects,
                                extraEvents, num3, k, l, num14, num15, num15 >= 0.0, true, false,
                                dynamicReport);
                        }
                    }
                }

                while (isRunningBackward ? (num3 > num) : (num3 < num))
                {
                    double requiredHitPos;
                    double num36;
                    double num37;
                    int num25;
                    int num26;
                    if (isRunningBackward)
                    {
                        requiredHitPos = num3 - num2;
                        if (requiredHitPos < num)
                        {
                            requiredHitPos = num;
                        }

                        num36 = requiredHitPos;
                        num37 = num3;
                        num25 = num5;
                        num26 = num4;
                    }
                    else
                    {
                        requiredHitPos = num3 + num2;
                        if (requiredHitPos > num)
                        {
                            requiredHitPos = num;
                        }

                        num36 = num3;
                        num37 = requiredHitPos;
                        num25 = num4;
                        num26 = num5;
                    }

                    ETDateTime eTDateTime = new();
                    eTDateTime.setFromJD(requiredHitPos);
                    dynamicRunProgressUpdate("Dynamic Events", eTDateTime.dateAsString(), (float)durationDays,
                        (float)Math.Abs(requiredHitPos - jdutStart));
                    calcDynPoints(dynTypeFrom, requiredHitPos, dynReportRun.baseDynChart.chartPoints, array[num5]);
                    calcDynPoints(dynTypeTo, requiredHitPos, dynReportRun.baseDynChart.chartPoints, array2[num5]);
                    bool outOfBounds = false;
                    foreach (TChartPoint fromPoint in array[num5].points)
                    {
                        if (fromPoint.positionCelestial.longitude == -1.0)
                        {
                            outOfBounds = true;
                            break;
                        }
                    }

                    foreach (TChartPoint toPoint in array2[num5].points)
                    {
                        if (toPoint.positionCelestial.longitude == -1.0)
                        {
                            outOfBounds = true;
                            break;
                        }
                    }

                    if (outOfBounds)
                    {
                        runStatus = DynamicRunStatus.DynamicRun_TerminatedEphemerisOutOfBounds;
                        break;
                    }

                    if (ephemEvents != null)
                    {
                        for (int m = 0; m < array[num5].points.Count; m++)
                        {
                            TChartPoint tChartPoint4 = array[num5].points[m];
                            ephemEvents.ephemEvents.Add(new GEphemEvent
                            {
                                eventType = GEphemEventType.GEphemEvent_Point, itemID = m,
                                positionValue = tChartPoint4.positionValue(positionCoordinateFromDynType),
                                julDayUT = requiredHitPos, methodID = dynMethodIndex
                            });
                        }
                    }

                    findDynToDynHits(positionCoordinateFromDynType, radixPoints, dynReportRun.baseDynChart.chartPoints,
                        dynamicAspects, dynReportRun.baseDynChart.chartPoints, dynTypeFrom, dynTypeTo, fromToIdentical,
                        extraEvents, true, -1, -1, num36, num37, array[num25], array[num26], array2[num25],
                        array2[num26], array[2], array2[2], dynamicReport);
                    if (extraEvents.Contains(TDynEvent.Evt_PeriApo))
                    {
                        findPeriApoHits(dynReportRun.baseDynChart.chartPoints, dynTypeFrom, num36, num37,
                            array[num25], array[num26], true, array[2], dynamicReport);
                        if (!fromToIdentical)
                        {
                            findPeriApoHits(dynReportRun.baseDynChart.chartPoints, dynTypeTo, num36, num37,
                                array2[num25], array2[num26], false, array2[2], dynamicReport);
                        }
                    }

                    if (requiredHitPos == num && extraEvents.Contains(TDynEvent.Evt_EnterLeave))
                    {
                        for (int n = 0; n < array[num5].points.Count; n++)
                        {
                            TChartPoint tChartPoint5 = array[num5].points[n];
                            double num42 = tChartPoint5.positionValue(positionCoordinateFromDynType);
                            double num43 = tChartPoint5.speedValue(positionCoordinateFromDynType);
                            if (num42 == -1.0)
                            {
                                continue;
                            }

                            int num44;
                            if (fromToIdentical)
                            {
                                num44 = n + 1;
                            }
                            else
                            {
                                num44 = 0;
                            }

                            for (int num45 = num44; num45 < array2[num5].points.Count; num45++)
                            {
                                TChartPoint tChartPoint6 = array2[num5].points[num45];
                                double num46 = tChartPoint6.positionValue(positionCoordinateFromDynType);
                                double num47 = tChartPoint6.speedValue(positionCoordinateFromDynType);
                                if (num46 == -1.0)
                                {
                                    continue;
                                }

                                double num48 = AngleMath.mod360(num46 - num42);
                                double num49 = num47 - num43;
                                findAspectInOrb(positionCoordinateFromDynType, array[num5], array2[num5],
                                    dynamicAspects, extraEvents, requiredHitPos, n, num45, num48, num49, num49 >= 0.0,
                                    false, true, dynamicReport);
                            }
                        }
                    }

                    num3 = requiredHitPos;
                    num4 = num5;
                    num5 = 1 - num5;
                    if ((isInSearchMode && dynReportEvents.dynamicEvents.Count > 0) || abortRun())
                    {
                        break;
                    }
                }

                if (!extraEvents.Contains(TDynEvent.Evt_Eclipse))
                {
                    return;
                }

                TEclipses sharedInstance = TEclipses.sharedInstance;
                double jdut = jdutStart;
                while (true)
                {
                    TEclipse eclipse = sharedInstance.getNextEclipseFromJD(jdut, isRunningBackward);
                    if (eclipse == null)
                    {
                        return;
                    }

                    if (isRunningBackward ? (eclipse.jdUT_exactPhase < num) : (eclipse.jdUT_exactPhase > num))
                    {
                        return;
                    }

                    jdut = eclipse.jdUT_exactPhase;
                    TChartPoints chartPoints = dynReportRun.radixPosChart.chartPoints;
                    double longitudeTropicalExactPhase = eclipse.longitudeTropicalExactPhase;
                    int num50 = chartPoints.isInHouse(longitudeTropicalExactPhase);
                    double num51 = eclipse.longitudeTropicalExactPhase +
                                   chartPoints.getSDForZodiac(chartPoints.calcOptions.Zodiac);
                    TReportEvent tReportEvent =
                        eclipse.isSolarEclipse ? TReportEvent.Hit_EclipseSolar : TReportEvent.Hit_EclipseLunar;
                    ChartPoint chartPoint =
                        eclipse.isSolarEclipse ? ChartPoint.SouthNode : ChartPoint.NorthNode;
                    addDynamicEvent(tReportEvent, -1, (int)chartPoint, -1, jdut, num51, -1.0, 0.0, 0.0, num50,
                        num50, 1f, 1f, TPositionCoordinate.PC_Long);
                    jdut = isRunningBackward ? (jdut - 1.0) : (jdut + 1.0);
                }
            }
        }

        public TEventListLocation createEventListForLocation(ETPlace location, bool fallbackToUT)
        {
            TimeSpan timeSpan = dynReportRun?.dynReportJob?.timeSpan;
            if (timeSpan == null)
            {
                return TEventListLocation.eventListLocationForUT();
            }

            double startJd = timeSpan.getReportStartJDUTLocalTZ();
            double dur = timeSpan.getDurationInDaysForStartJDUT(startJd);
            double end = startJd + dur;
            if (isRunningBackward)
            {
                end = startJd;
                startJd = end - dur;
            }

            return TEventListLocation.eventListLocationFor(location, startJd, end,
                fallbackToUT);
        }


        public static void ApplyRadixDateIfNeeded(DynReportJob job, CalculatedChart radixChart)
        {
            if (job.timeSpan.baseDateType != TimeSpanBaseDateType.TimeSpanBaseDate_UseRadixChartDate)
            {
                return;
            }

            ETEventDetails natal = radixChart.chart?.StoredChart.NatalDetails;
            if (natal is null) return;

            job.timeSpan.specifiedEventDetails = natal;
        }

        private struct TStationFoundInfo
        {
            public bool found;
            public TReportEvent eventType;
            public double stationSpeed;
            public double finalJD;
            public double thisPos;
            public double[] xxCelestial;
        }
    }
}
