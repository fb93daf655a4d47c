/*
 * Builds the editable property rows for one ring of a chart wheel and keeps each row tied to the
 * data it edits. Each row holds display metadata, a value, and an update closure that writes edits
 * back into either the wheel definition or the ring object. The value setter normalizes its input
 * by property type and then runs the closure, so every later assignment is pushed straight into
 * the underlying data. propertiesForRing chooses the rows by ring type and seeds each value before
 * it attaches the closure, so building the list changes nothing. Flags stored as shorts are mapped
 * to 1 or 0 on the way in and back to -1 or 0 on the way out.
 */
using System;
using System.Collections.Generic;
using RalreVia.Rendering.Wheels;
using RalreVia.Rendering.Wheels.Editing;

namespace RalreVia.App.Windows;

// View model class for property table editing of wheel definitions
public class WheelProperty {
    /// <summary>
    /// The wheel data stores flags as shorts, with -1 as true and 0 as false. Reads compare only
    /// against -1, so any other nonzero stored value shows as unchecked.
    /// </summary>
    private const short VBTrue = -1, VBFalse = 0;

    public string name = "";
    public string tooltip = "";
    /// <summary>
    /// Decides how the value setter normalizes input and which typed accessor the update closures
    /// read.
    /// </summary>
    public WheelPropertyType type = default;
    /// <summary>
    /// Editor bounds only: the value setter does not clamp to them, so out-of-range values are
    /// stored as given.
    /// </summary>
    public double minValue = default, maxValue = default;
    public string[]? enumNames;
    /// <summary>
    /// Set on some rows in propertiesForRing; nothing in this class reads it.
    /// </summary>
    public bool needsRingRegeneration;
    private double _value = default;
    public double value {
        get { return _value; }
        set {
            double valueToSet;
            // For example, Boolean turns -1 or 0.4 into 1. Integer and Enum use Math.Round's
            // default to-even rounding, so 2.5 becomes 2 and 3.5 becomes 4. Float is stored
            // unchanged.
            switch (type) {
                case WheelPropertyType.Boolean:
                    valueToSet = value != 0 ? 1 : 0;
                    break;
                case WheelPropertyType.Integer:
                case WheelPropertyType.Enum:
                    valueToSet = Math.Round(value);
                    break;
                default:
                    valueToSet = value;
                    break;
            }
            // The value is stored before the closure runs, because the closures read it back
            // through boolValue, intValue or floatValue.
            _value = valueToSet;
            // Runs on every assignment, even when the value is unchanged. It is null during object
            // initialization, so seeding a value writes nothing back.
            propertyWasUpdatedBlock?.Invoke();
        }
    }

    public bool boolValue => _value != 0;

    /// <summary>
    /// Rounds again, which changes nothing for Integer and Enum values. For Float values it gives
    /// the nearest whole number.
    /// </summary>
    public int intValue => (int)Math.Round(value);

    /// <summary>
    /// Narrows to float because the wheel fields these closures write are float-typed.
    /// </summary>
    public float floatValue => (float)value;

    /// <summary>
    /// Assigned only after the initializer has set the starting value. This ordering is what keeps
    /// construction from writing back into the wheel.
    /// </summary>
    public Action? propertyWasUpdatedBlock;

    /// <summary>
    /// chartIndex selects this ring's per-chart entry in the definition's arrays. Ring types not
    /// listed in the switch return an empty list.
    /// </summary>
    public static List<WheelProperty> propertiesForRing(ChartWheelRing ring, WheelDefinition definition) {
        var chartIndex = ring.chartIndex;
        var ringType = ring.ringType;
        var properties = new List<WheelProperty>();
        switch (ringType) {
            case RingType.RingType_Points: {
                // The direct cast throws InvalidCastException if the ring object is not a
                // ChartWheelRingPoints.
                var ringPoints = (ChartWheelRingPoints)ring;
                {
                    // Each row sits in its own block so the name p can be reused. Each closure
                    // captures its own p and reads the edited value from it.
                    var p = new WheelProperty {
                        type = WheelPropertyType.Enum,
                        name = "Display Items",
                        tooltip = "Items to display in ring - Points, Degrees, Minutes, Retrogrades",
                        enumNames = ["Points Only", "Degs", "Degs/Mins", "Degs/Mins/Retro", "Degs/Retro", "Retro"],
                        minValue = 0, maxValue = 5, needsRingRegeneration = true,
                        value = (int)ringPoints.pointsRingType,
                    };
                    // The rounded intValue is cast to the enum. With values 0 to 5 this matches
                    // the order of enumNames.
                    p.propertyWasUpdatedBlock = () => { ringPoints.pointsRingType = (PointsRingType)p.intValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Integer,
                        name = "Tick Width",
                        tooltip = "Linewidth of ticks showing planet positions on inner or outer circles of ring (1 to 5)",
                        minValue = 1, maxValue = 5,
                        value = definition.wheel.PlanetsRing![chartIndex].TickWidth,
                    };
                    // Cast to short because the stored width is a short. intValue has already
                    // rounded the value.
                    p.propertyWasUpdatedBlock = () => { definition.wheel.PlanetsRing![chartIndex].TickWidth = (short)p.intValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Float,
                        name = "Inner Tick Size",
                        tooltip = "Length of ticks showing planet positions on inner circle of ring (0.0 to 0.2)",
                        minValue = 0, maxValue = 0.2, needsRingRegeneration = true,
                        value = definition.wheel.PlanetsRing![chartIndex].TickRatio![0],
                    };
                    // Slot 0 of TickRatio is the inner circle; the outer-circle row below edits
                    // slot 1.
                    p.propertyWasUpdatedBlock = () => { definition.wheel.PlanetsRing![chartIndex].TickRatio![0] = p.floatValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Inner Tick Segments",
                        tooltip = "Whether to show offset tick segments for planets which are offset due to overcrowding",
                        value = definition.wheel.PlanetsRing![chartIndex].SegmentedTicks![0] == VBTrue ? 1 : 0,
                    };
                    // Maps the 1/0 editor value back to the stored -1/0 flag form.
                    p.propertyWasUpdatedBlock = () => { definition.wheel.PlanetsRing![chartIndex].SegmentedTicks![0] = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Float,
                        name = "Outer Tick Size",
                        tooltip = "Length of ticks showing planet positions on outer circle of ring (0.0 to 0.2)",
                        minValue = 0, maxValue = 0.2, needsRingRegeneration = true,
                        value = definition.wheel.PlanetsRing![chartIndex].TickRatio![1],
                    };
                    // Writes slot 1 of TickRatio, the outer circle.
                    p.propertyWasUpdatedBlock = () => { definition.wheel.PlanetsRing![chartIndex].TickRatio![1] = p.floatValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Outer Tick Segments",
                        tooltip = "Whether to show offset tick segments for planets which are offset due to overcrowding",
                        value = definition.wheel.PlanetsRing![chartIndex].SegmentedTicks![1] == VBTrue ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.PlanetsRing![chartIndex].SegmentedTicks![1] = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
                break;
            }
            case RingType.RingType_ZodiacDial:
            case RingType.RingType_RulersSigns:
            case RingType.RingType_RulersDecanates:
            case RingType.RingType_RulersTermsPtolemaic:
            case RingType.RingType_RulersTermsEgyptian:
            case RingType.RingType_RulersTriplicities: {
                // As above, this cast throws if the ring is not a ChartWheelRingZodiac.
                var ringZodiac = (ChartWheelRingZodiac)ring;
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Rotate Glyphs",
                        tooltip = "Whether to rotate glyphs versus showing them always upright",
                        needsRingRegeneration = true,
                        value = ringZodiac.zodiacRingOptions.RotateGlyphs != false ? 1 : 0,
                    };
                    // Reads the options, changes one field and assigns the whole options value
                    // back. Setting a field on the property result directly would not compile if
                    // the options type is a struct.
                    p.propertyWasUpdatedBlock = () => { var options = ringZodiac.zodiacRingOptions; options.RotateGlyphs = p.boolValue; ringZodiac.zodiacRingOptions = options; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Sign Color Fill",
                        tooltip = "Whether to use sign colors to fill the ring",
                        needsRingRegeneration = true,
                        value = ringZodiac.zodiacRingOptions.UseColorFill != false ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { var options = ringZodiac.zodiacRingOptions; options.UseColorFill = p.boolValue; ringZodiac.zodiacRingOptions = options; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Enum,
                        name = "Zodiac Type",
                        tooltip = "Whether to use the chart's own zodiac versus a preset one",
                        enumNames = ["Chart", "Tropical", "Sidereal"],
                        minValue = 0, maxValue = 3, needsRingRegeneration = true,
                        value = (int)ringZodiac.zodiacRingOptions.DefaultTropicalSidereal,
                    };
                    // The enum value is taken from the rounded intValue, so 0 picks the chart's
                    // own zodiac, per enumNames.
                    p.propertyWasUpdatedBlock = () => { var options = ringZodiac.zodiacRingOptions; options.DefaultTropicalSidereal = (TZodiacRingType)p.intValue; ringZodiac.zodiacRingOptions = options; };
                    properties.Add(p);
                }
                break;
            }
            case RingType.RingType_HouseCuspLines: {
                {
                    // CuspLines is two-dimensional, and every row here uses first index 0, with
                    // the chart selecting the second index.
                    var p = new WheelProperty {
                        type = WheelPropertyType.Integer,
                        name = "Width Angular",
                        tooltip = "The width of angular house cusp lines (0 to 5)",
                        minValue = 1, maxValue = 5,
                        value = definition.wheel.CuspLines![0, chartIndex].WidthAngular,
                    };
                    // Cast to short for the short-typed field; the same applies to WidthOther
                    // below.
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspLines![0, chartIndex].WidthAngular = (short)p.intValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Integer,
                        name = "Width Other",
                        tooltip = "The width of non-angular house cusp lines (0 to 5)",
                        minValue = 1, maxValue = 5,
                        value = definition.wheel.CuspLines![0, chartIndex].WidthOther,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspLines![0, chartIndex].WidthOther = (short)p.intValue; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Arrow on 1st Cusp",
                        tooltip = "Whether to show an arrow on the 1st house cusp line",
                        value = definition.wheel.CuspLines![0, chartIndex].ArrowOn1st == VBTrue ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspLines![0, chartIndex].ArrowOn1st = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Arrow on 10th Cusp",
                        tooltip = "Whether to show an arrow on the 10th house cusp line",
                        value = definition.wheel.CuspLines![0, chartIndex].ArrowOn10th == VBTrue ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspLines![0, chartIndex].ArrowOn10th = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
				break;
            }
            case RingType.RingType_HouseCuspAnnotation: {
                {
                    // CuspAnnot follows the same [0, chartIndex] indexing as CuspLines.
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Show Signs",
                        tooltip = "Whether to show sign glyphs as part of the cusp annotations",
                        value = definition.wheel.CuspAnnot![0, chartIndex].GlyphsOn == VBTrue ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspAnnot![0, chartIndex].GlyphsOn = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
                {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Boolean,
                        name = "Show Intercepts",
                        tooltip = "Whether to also show intercepted sign glyphs (if any)",
                        value = definition.wheel.CuspAnnot![0, chartIndex].ShowIntercepted == VBTrue ? 1 : 0,
                    };
                    p.propertyWasUpdatedBlock = () => { definition.wheel.CuspAnnot![0, chartIndex].ShowIntercepted = p.boolValue ? VBTrue : VBFalse; };
                    properties.Add(p);
                }
                break;
			}
			case RingType.RingType_HouseNumbers: {
                // Only one row is produced for house numbers, so there is no inner block here.
                var p = new WheelProperty {
                    type = WheelPropertyType.Float,
                    name = "Position",
                    tooltip = "The relative position of house numbers inside its ring (0.0 to 1.0)",
                    minValue = 0, maxValue = 1,
                    value = definition.wheel.HouseNums![0, chartIndex].PosRatio,
                };
                p.propertyWasUpdatedBlock = () => { definition.wheel.HouseNums![0, chartIndex].PosRatio = p.floatValue; };
                properties.Add(p);
                break;
            }
            case RingType.RingType_Aspects: {
                {
                    // This row is built for every wheel, whatever its chart count.
                    var p = new WheelProperty {
                        type = WheelPropertyType.Integer,
                        name = "Tick Width",
                        tooltip = "The width of tick mark lines (0 to 5)",
                        minValue = 1, maxValue = 5,
                        value = definition.wheel.Aspectarian!.TickWidth![0],
                    };
                    // Both TickWidth slots get the same value, so one edited width applies to both
                    // ends.
                    p.propertyWasUpdatedBlock = () => {
                        definition.wheel.Aspectarian!.TickWidth![0] = (short)p.intValue;
                        definition.wheel.Aspectarian!.TickWidth![1] = (short)p.intValue;
                    };
                    properties.Add(p);
                }
                // A single-chart wheel gets one length row that writes both TickRatio slots.
                // Wheels with more charts get separate from/to chart numbers and from/to lengths
                // instead.
                if (definition.wheel.NumCharts == 1) {
                    var p = new WheelProperty {
                        type = WheelPropertyType.Float,
                        name = "Tick Length",
                        tooltip = "The length of tick mark lines (0.0 to 0.1)",
                        minValue = 0, maxValue = 0.1,
                        value = definition.wheel.Aspectarian!.TickRatio![0],
                    };
                    p.propertyWasUpdatedBlock = () => {
                        definition.wheel.Aspectarian!.TickRatio![0] = p.floatValue;
                        definition.wheel.Aspectarian!.TickRatio![1] = p.floatValue;
                    };
                    properties.Add(p);
                } else {
                    {
                        // The range follows the chart count; with 3 charts, for example, the
                        // choice runs from 1 to 3.
                        var p = new WheelProperty {
                            type = WheelPropertyType.Integer,
                            name = "From Chart",
                            tooltip = "Which chart number to draw aspects from (1 is innermost)",
                            minValue = 1, maxValue = definition.wheel.NumCharts,
                            value = definition.wheel.Aspectarian!.ChartNum![0],
                        };
                        p.propertyWasUpdatedBlock = () => { definition.wheel.Aspectarian!.ChartNum![0] = (short)p.intValue; };
                        properties.Add(p);
                    }
                    {
                        var p = new WheelProperty {
                            type = WheelPropertyType.Integer,
                            name = "To Chart",
                            tooltip = "Which chart number to draw aspects to (1 is innermost)",
                            minValue = 1, maxValue = definition.wheel.NumCharts,
                            value = definition.wheel.Aspectarian!.ChartNum![1],
                        };
                        p.propertyWasUpdatedBlock = () => { definition.wheel.Aspectarian!.ChartNum![1] = (short)p.intValue; };
                        properties.Add(p);
                    }
                    {
                        var p = new WheelProperty {
                            type = WheelPropertyType.Float,
                            name = "From Tick Length",
                            tooltip = "The length of tick mark lines for the 'from' chart (0.0 to 0.1)",
                            minValue = 0, maxValue = 0.1,
                            value = definition.wheel.Aspectarian!.TickRatio![0],
                        };
                        // Unlike the single-chart row, the from and to lengths are written
                        // separately.
                        p.propertyWasUpdatedBlock = () => { definition.wheel.Aspectarian!.TickRatio![0] = p.floatValue; };
                        properties.Add(p);
                    }
                    {
                        var p = new WheelProperty {
                            type = WheelPropertyType.Float,
                            name = "To Tick Length",
                            tooltip = "The length of tick mark lines for the 'to' chart (0.0 to 0.1)",
                            minValue = 0, maxValue = 0.1,
                            value = definition.wheel.Aspectarian!.TickRatio![1],
                        };
                        p.propertyWasUpdatedBlock = () => { definition.wheel.Aspectarian!.TickRatio![1] = p.floatValue; };
                        properties.Add(p);
                    }
                }
                break;
            }
        }
        // Empty for any ring type not handled in the switch.
        return properties;
    }
}
