/*
 * Distinguishes wheel from dial; WheelType_Wheel is the zero default.
 */
namespace RalreVia.Rendering.Wheels
{
    public enum WheelType
    {
        WheelType_Wheel = 0,
        WheelType_Dial
    }
}
