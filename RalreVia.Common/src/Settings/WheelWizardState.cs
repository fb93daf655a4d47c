namespace RalreVia.Common.Settings;

/// <summary>The wheel wizard's saved choices (kept with the preferences).</summary>
public class WheelWizardState
{
}
