/*
 * Loads, repairs and saves the list of dynamic report jobs, and keeps the selected job index in
 * AppDefaults. The parameterless constructor reads a DynamicJobsStore from settings and turns each
 * DynReportJobDto back into a job through the DTO classes. It drops any job that fails to convert
 * and runs an aspect orb repair, and any change that repair makes triggers an immediate save. When
 * nothing loads, the list is filled with predefined jobs instead. save() reverses the path: jobs
 * become DTOs, aspect sets become base64 blobs, the store is written, and then the selected index
 * is written.
 */
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;
using System;
using System.Collections.Generic;
using System.Linq;

using RalreVia.Common.Settings;
using RalreVia.Common.ChartSearch;

namespace RalreVia.Common.Dynamic;

#region DynReportJobs



public class DynReportJobs {
    private static DynReportJobs _sharedInstance;
    /// <summary>
    /// Kept in range by SetIndexOfSelectedJob and save, both of which reset an out-of-range value
    /// to 0.
    /// </summary>
    private int _indexOfSelectedJob = 0;

    public int indexOfSelectedJob {
        get { return _indexOfSelectedJob; }
        // Assigning writes the index to AppDefaults at once, unless the value already matches both
        // the in-memory and the stored index.
        set { SetIndexOfSelectedJob(value, true); }
    }

    public List<DynReportJob> items { get; }
        = new List<DynReportJob>();


    public string filenameNoPath { get; set; } = "dynjobs.bin";

    // load the jobs
    public DynReportJobs() {
        DynamicJobsStore store = AppSettings.LoadOrDefault<DynamicJobsStore>(SettingsPaths.DynamicJobsFile);
        bool changed = false;
        foreach (DynReportJobDto dto in store.Jobs) {
            DynReportJob job = dto.ToJob();
            // Jobs whose ToJob returns null, because conversion threw, are skipped without
            // affecting the other jobs.
            if (job != null) {
                // changed records whether any job's aspect orbs were rewritten, so the repaired
                // list is saved once below rather than once per job.
                changed |= RepairEarlyBetaDynamicJobAspectOrbs(job);
                items.Add(job);
            }
        }

        // The predefined jobs are only created in memory here; nothing sets changed for them, so
        // they reach the file on the next save.
        if (items.Count == 0) {
            // no jobs available, so we store a few predefined ones
            for (TPredefinedReportJobType aType = TPredefinedReportJobType.PRJ_TransitsOuters1Yr;
                (int)aType < 12; aType += 1) {
                // Adds one job per enum value, starting at PRJ_TransitsOuters1Yr, while the value
                // cast to int stays below 12, so the count depends on that member's numeric value.
                items.Add(DynReportJob.createJobWithPreDefinedType(aType));
            }
        }
        // Applies the stored index; an out-of-range value becomes 0, and the AppDefaults write is
        // skipped only when the stored and in-memory values already equal the result.
        SetIndexOfSelectedJob(AppDefaults.shared.dynamicSelectedJobIndex, true);
        if (changed) {
            save();
        }
    }

    /// <summary>
    /// Wraps a single job without reading settings or AppDefaults; setting the field directly
    /// leaves the stored selection untouched.
    /// </summary>
    public DynReportJobs(DynReportJob job) {
        items.Add(job);
        _indexOfSelectedJob = 0;
    }

    /// <summary>
    /// Created on the first call, which loads from settings; later calls return the same object.
    /// </summary>
    public static DynReportJobs sharedInstance() {
        return _sharedInstance ?? (_sharedInstance = new DynReportJobs());
    }

    public bool save() {
        // Items may have been removed since the index was set, so it is reset to 0 before being
        // persisted.
        if (_indexOfSelectedJob >= items.Count) {
            _indexOfSelectedJob = 0;
        }
        DynamicJobsStore store = new DynamicJobsStore();
        foreach (DynReportJob job in items) {
            store.Jobs.Add(DynReportJobDto.FromJob(job));
        }
        // The selected index is written after the job file whatever this save returns; the return
        // value reflects only the job file.
        bool result = AppSettings.Save(SettingsPaths.DynamicJobsFile, store);
        SaveIndexOfSelectedJob();
        return result;
    }

    private void SetIndexOfSelectedJob(int index, bool persist) {
        if (index < 0 || index >= items.Count) {
            index = 0;
        }
        // Returning early when both values already match avoids a redundant AppDefaults.Save.
        if (_indexOfSelectedJob == index && AppDefaults.shared.dynamicSelectedJobIndex == index) {
            return;
        }
        _indexOfSelectedJob = index;
        if (persist) {
            SaveIndexOfSelectedJob();
        }
    }

    private void SaveIndexOfSelectedJob() {
        AppDefaults.shared.dynamicSelectedJobIndex = _indexOfSelectedJob;
        AppDefaults.shared.Save();
    }

    /// <summary>
    /// Returns true if any selection's aspect set was rewritten; every selection is visited,
    /// because |= does not short-circuit.
    /// </summary>
    private static bool RepairEarlyBetaDynamicJobAspectOrbs(DynReportJob job) {
        bool changed = false;
        foreach (DynMethodSelection dynMethodSelection in job.dynMethodSelections) {
            changed |= RepairEarlyBetaDynamicAspectOrbs(dynMethodSelection.aspectSet);
        }
        return changed;
    }

    private static bool RepairEarlyBetaDynamicAspectOrbs(RalreVia.Common.Aspects.TAspectSet aspectSet) {
        // Only sets whose maxTransitOrb exceeds 1 (with a small tolerance) and whose transit orbs
        // match the standard pattern are rewritten; all others are left as they are.
        if (aspectSet == null || aspectSet.maxTransitOrb <= 1.000001) {
            return false;
        }
        if (!LooksLikeEarlyBetaSyntheticStandardAspectSet(aspectSet)) {
            return false;
        }
        // Each aspect with an orb array of at least 12 entries gets four transit orbs set to 1.0:
        // applying and separating motion, each for luminary and other planet types. Shorter arrays
        // are skipped.
        foreach (RalreVia.Common.Aspects.TAspectDefn aspectDefn in aspectSet.AspectRecs) {
            if (aspectDefn.AspectDefn.Orb == null || aspectDefn.AspectDefn.Orb.Length < 12) {
                continue;
            }
            foreach (RalreVia.Common.Aspects.TAspMotion motion in DynamicAspectOrbMotions) {
                foreach (RalreVia.Common.Aspects.TAspPlanetType planetType in DynamicAspectOrbPlanetTypes) {
                    aspectDefn.AspectDefn.Orb[RalreVia.Common.Aspects.TSFAspectDefn.OrbIndex(motion, planetType,
                        RalreVia.Common.Aspects.TAspChartType.AS_Tran)] = 1.0;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Shared by the check and the repair, so both look at the same four transit orb entries.
    /// </summary>
    private static readonly RalreVia.Common.Aspects.TAspMotion[] DynamicAspectOrbMotions =
        { RalreVia.Common.Aspects.TAspMotion.AS_Applying, RalreVia.Common.Aspects.TAspMotion.AS_Separating };
    private static readonly RalreVia.Common.Aspects.TAspPlanetType[] DynamicAspectOrbPlanetTypes =
        { RalreVia.Common.Aspects.TAspPlanetType.AS_Luminary, RalreVia.Common.Aspects.TAspPlanetType.AS_Other };

    /// <summary>
    /// The set must carry exactly these transit orbs in all four motion and planet type
    /// combinations; a single mismatch leaves the set unrepaired.
    /// </summary>
    private static bool LooksLikeEarlyBetaSyntheticStandardAspectSet(RalreVia.Common.Aspects.TAspectSet aspectSet) {
        return TransitOrbsMatch(aspectSet, RalreVia.Common.Aspects.TAspectID.Conjunction, 10.0) &&
            TransitOrbsMatch(aspectSet, RalreVia.Common.Aspects.TAspectID.Opposition, 9.0) &&
            TransitOrbsMatch(aspectSet, RalreVia.Common.Aspects.TAspectID.Trine, 8.0) &&
            TransitOrbsMatch(aspectSet, RalreVia.Common.Aspects.TAspectID.Square, 7.0) &&
            TransitOrbsMatch(aspectSet, RalreVia.Common.Aspects.TAspectID.Sextile, 4.0);
    }

    private static bool TransitOrbsMatch(RalreVia.Common.Aspects.TAspectSet aspectSet,
        RalreVia.Common.Aspects.TAspectID aspectID, double expectedOrb) {
        RalreVia.Common.Aspects.TAspectDefn aspectDefn = aspectSet.aspectDefnForID(aspectID);
        // A missing aspect or an orb array shorter than 12 counts as no match.
        if (aspectDefn?.AspectDefn.Orb == null || aspectDefn.AspectDefn.Orb.Length < 12) {
            return false;
        }
        foreach (RalreVia.Common.Aspects.TAspMotion motion in DynamicAspectOrbMotions) {
            foreach (RalreVia.Common.Aspects.TAspPlanetType planetType in DynamicAspectOrbPlanetTypes) {
                // Compared with a 0.000001 tolerance rather than exact equality, so a stored
                // 7.0000000001 still counts as 7.
                if (Math.Abs(aspectDefn.orbForMotionType(motion, planetType,
                    RalreVia.Common.Aspects.TAspChartType.AS_Tran) - expectedOrb) > 0.000001) {
                    return false;
                }
            }
        }
        return true;
    }
}
#endregion

#region Dynamic job storage -------------------------

/// <summary>
/// Root object of the jobs file: a version number plus one DTO per job, in list order.
/// </summary>
internal class DynamicJobsStore {
    public int Version { get; set; } = 1;
    public List<DynReportJobDto> Jobs { get; set; } = new List<DynReportJobDto>();
}

internal class DynReportJobDto {
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public TimeSpanDto TimeSpan { get; set; } = new TimeSpanDto();
    public List<MethodSelectionDto> Selections { get; set; } = new List<MethodSelectionDto>();

    public static DynReportJobDto FromJob(DynReportJob job) {
        return new DynReportJobDto {
            Name = job.name,
            Description = job.description,
            TimeSpan = TimeSpanDto.FromTimeSpan(job.timeSpan),
            Selections = job.dynMethodSelections.Select(MethodSelectionDto.FromSelection).ToList()
        };
    }

    /// <summary>
    /// Any exception during conversion, such as an aspect blob that Convert.FromBase64String
    /// rejects, yields null, so the caller drops only this job.
    /// </summary>
    public DynReportJob ToJob() {
        try {
            List<DynMethodSelection> ms = Selections.Select(sel => sel.ToSelection()).ToList();
            return new DynReportJob(Name, Description, TimeSpan.ToTimeSpan(), ms);
        }
        catch {
            return null;
        }
    }
}

/// <summary>
/// Mirrors the report TimeSpan type of this namespace, not System.TimeSpan; it carries the time
/// zone, duration, base date and adjustment settings.
/// </summary>
internal class TimeSpanDto {
    public double TimezoneHours { get; set; }
    public string TimezoneAbbr { get; set; } = "";
    public TDurationUnits DurationUnits { get; set; }
    public int Duration { get; set; }
    public TimeSpanBaseDateType BaseDateType { get; set; }
    public bool GotoStartOf { get; set; }
    public TTimeAdjustUnits StartOfUnit { get; set; }
    public bool ThenAdjust { get; set; }
    public TTimeAdjustUnits AdjustUnits { get; set; }
    public int AdjustAmount { get; set; }
    public byte[] SpecifiedEventDetailsData { get; set; }
    public DateTime SpecifiedDateTimeUtc { get; set; }

    /// <summary>
    /// Stores both the specified event details as raw bytes and the specified date time; ToTimeSpan
    /// restores only one of the two.
    /// </summary>
    public static TimeSpanDto FromTimeSpan(TimeSpan ts) {
        return new TimeSpanDto {
            TimezoneHours = ts.timezoneHours,
            TimezoneAbbr = ts.timezoneAbbr,
            DurationUnits = ts.durationUnits,
            Duration = ts.duration,
            BaseDateType = ts.baseDateType,
            GotoStartOf = ts.gotoStartOf,
            StartOfUnit = ts.startOfUnit,
            ThenAdjust = ts.thenAdjust,
            AdjustUnits = ts.adjustUnits,
            AdjustAmount = ts.adjustAmount,
            SpecifiedEventDetailsData = ts.specifiedEventDetails.toData(),
            SpecifiedDateTimeUtc = ts.specifiedDateTime
        };
    }

    public TimeSpan ToTimeSpan() {
        TimeSpan ts = new TimeSpan {
            timezoneHours = TimezoneHours,
            timezoneAbbr = TimezoneAbbr,
            durationUnits = DurationUnits,
            duration = Duration,
            baseDateType = BaseDateType,
            gotoStartOf = GotoStartOf,
            startOfUnit = StartOfUnit,
            thenAdjust = ThenAdjust,
            adjustUnits = AdjustUnits,
            adjustAmount = AdjustAmount
        };
        // Only a payload of exactly 115 bytes is decoded as event details; null or any other
        // length falls back to the stored date time, which is tagged as UTC however it was
        // deserialized.
        if (SpecifiedEventDetailsData != null && SpecifiedEventDetailsData.Length == 115) {
            ts.specifiedEventDetails = ETEventDetails.fromData(SpecifiedEventDetailsData, 0);
        }
        else {
            ts.specifiedDateTime = DateTime.SpecifyKind(SpecifiedDateTimeUtc, DateTimeKind.Utc);
        }
        // Reassigned last, so any change that the branch's assignments make to these two fields
        // does not survive.
        ts.timezoneHours = TimezoneHours;
        ts.timezoneAbbr = TimezoneAbbr;
        return ts;
    }
}

/// <summary>
/// Field-for-field copy of TDynType in both directions; a new TDynType field needs a property here
/// and an entry in both mappings, or it is lost on save.
/// </summary>
internal class DynTypeDto {
    public TDynamicType DynamicType { get; set; }
    public TProgType ProgType { get; set; }
    public TProgMode ProgMode { get; set; }
    public double ProgUserRate { get; set; }
    public ProgAngType ProgAngType { get; set; }
    public ProgDayType ProgDayType { get; set; }
    public TDirType DirType { get; set; }
    public TDirectionArcMultiplier DirArcMultiplier { get; set; }
    public double DirUserRate { get; set; }
    public TPrimRateMethod PrimRateMethod { get; set; }
    public bool Precessed { get; set; }
    public bool Converse { get; set; }

    public static DynTypeDto FromDynType(TDynType t) {
        return new DynTypeDto {
            DynamicType = t.dynamicType,
            ProgType = t.progType,
            ProgMode = t.progMode,
            ProgUserRate = t.progUserRate,
            ProgAngType = t.progAngType,
            ProgDayType = t.progDayType,
            DirType = t.dirType,
            DirArcMultiplier = t.dirArcMultiplier,
            DirUserRate = t.dirUserRate,
            PrimRateMethod = t.primRateMethod,
            Precessed = t.precessed,
            Converse = t.converse
        };
    }

    public TDynType ToDynType() {
        return new TDynType {
            dynamicType = DynamicType,
            progType = ProgType,
            progMode = ProgMode,
            progUserRate = ProgUserRate,
            progAngType = ProgAngType,
            progDayType = ProgDayType,
            dirType = DirType,
            dirArcMultiplier = DirArcMultiplier,
            dirUserRate = DirUserRate,
            primRateMethod = PrimRateMethod,
            precessed = Precessed,
            converse = Converse
        };
    }
}

internal class MethodSelectionDto {
    public DynTypeDto DynTypeFrom { get; set; } = new DynTypeDto();
    public DynTypeDto DynTypeTo { get; set; } = new DynTypeDto();
    /// <summary>
    /// Events are stored as their integer values, so renumbering TDynEvent changes the meaning of
    /// saved files.
    /// </summary>
    public List<int> DynEvents { get; set; } = new List<int>();
    public List<ChartPointDto> PointsFrom { get; set; } = new List<ChartPointDto>();
    public List<ChartPointDto> PointsTo { get; set; } = new List<ChartPointDto>();
    /// <summary>
    /// Holds the base64 of aspectSet.toData(); an empty string stands for a null aspect set.
    /// </summary>
    public string AspectBlob { get; set; } = "";

    public static MethodSelectionDto FromSelection(DynMethodSelection dms) {
        return new MethodSelectionDto {
            DynTypeFrom = DynTypeDto.FromDynType(dms.dynTypeFrom),
            DynTypeTo = DynTypeDto.FromDynType(dms.dynTypeTo),
            DynEvents = dms.dynEvents.Select(e => (int)e).ToList(),
            PointsFrom = dms.pointDefinitionsFrom.Select(ChartPointDto.FromPoint).ToList(),
            PointsTo = dms.pointDefinitionsTo.Select(ChartPointDto.FromPoint).ToList(),
            AspectBlob = dms.aspectSet == null ? "" : Convert.ToBase64String(dms.aspectSet.toData())
        };
    }

    public DynMethodSelection ToSelection() {
        DynMethodSelection dms = new DynMethodSelection {
            dynTypeFrom = DynTypeFrom.ToDynType(),
            dynTypeTo = DynTypeTo.ToDynType(),
            dynEvents = new HashSet<TDynEvent>(DynEvents.Select(e => (TDynEvent)e)),
            pointDefinitionsFrom = PointsFrom.Select(p => p.ToPoint()).ToList(),
            pointDefinitionsTo = PointsTo.Select(p => p.ToPoint()).ToList()
        };
        // A blob that is not valid base64 throws here, and ToJob then returns null for the whole
        // job.
        if (!string.IsNullOrEmpty(AspectBlob)) {
            RalreVia.Common.Aspects.TAspectSet aspectSet = new RalreVia.Common.Aspects.TAspectSet();
            aspectSet.setFromData(Convert.FromBase64String(AspectBlob));
            dms.aspectSet = aspectSet;
        }
        else {
            dms.aspectSet = null;
        }
        return dms;
    }
}
#endregion
