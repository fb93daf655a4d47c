/*
 * Declares five enums for subsidiary chart selection, none with explicit values, so each member's
 * number is its position from zero. They cover location update mode, location source, subsidiary
 * chart kind, dynamic technique and transform kind. The first member of each is the value a
 * default-initialized variable holds.
 */
using System.Data.Common;
using System.Printing;
using System.Text.Json.Serialization;
using RalreVia.App.Services;
using RalreVia.Common;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Dynamic;
using RalreVia.Common.Planets;
using RalreVia.Common.Settings;
using RalreVia.Rendering;
using RalreVia.SwissEph;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using Environment = System.Environment;
using MessageBox = System.Windows.MessageBox;
using PrintDialog = System.Windows.Controls.PrintDialog;
using TimeSpan = System.TimeSpan;

namespace RalreVia.App.Windows;

public enum LocationMode
{
    LocationMode_InstantUpdate,
    LocationMode_WithButtonClick
}

public enum LocationOption
{
    LocationOption_Natal,
    LocationOption_Home,
    LocationOption_Other
}

/// <summary>
/// Seven chart kinds, numbered from 0 for Dynamic to 6 for Relocated.
/// </summary>
public enum SubsidChartType
{
    SubsidChartType_Dynamic,
    SubsidChartType_ReturnPoint,
    SubsidChartType_ReturnPhase,
    SubsidChartType_Composite,
    SubsidChartType_Davison,
    SubsidChartType_Transform,
    SubsidChartType_Relocated
}

/// <summary>
/// Fifteen techniques, numbered from 0 for Transits to 14 for LunarReturn; inserting a member would
/// shift every number after it.
/// </summary>
public enum SubsidDynamicType
{
    SubsidDynamicType_Transits,
    SubsidDynamicType_SecProg,
    SubsidDynamicType_TertProgMean,
    SubsidDynamicType_TertProgTrue,
    SubsidDynamicType_MinorProgMean,
    SubsidDynamicType_SolarArcDirns,
    SubsidDynamicType_AscArcDirns,
    SubsidDynamicType_VtxArcDirns,
    SubsidDynamicType_ProfectionAnnualDirns,
    SubsidDynamicType_ProfectionMonthlyDirns,
    SubsidDynamicType_ProfectionAnnualWholeSignDirns,
    SubsidDynamicType_ProfectionMonthlyWholeSignDirns,
    SubsidDynamicType_VanDamDirns,
    SubsidDynamicType_SolarReturn,
    SubsidDynamicType_LunarReturn
}

/// <summary>
/// Six transforms, numbered from 0 for Harmonic to 5 for PortmanDuads.
/// </summary>
public enum SubsidTransformType
{
    SubsidTransformType_Harmonic,
    SubsidTransformType_HarmonicAge,
    SubsidTransformType_HarmonicAgePlus1,
    SubsidTransformType_Antiscia,
    SubsidTransformType_ContraAntiscia,
    SubsidTransformType_PortmanDuads
}
