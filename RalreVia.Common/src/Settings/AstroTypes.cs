namespace RalreVia.Common.Settings
{
  public enum AppearanceMode
  {
    AppearanceMode_Light,
    AppearanceMode_Dark,
    AppearanceMode_Automatic
  };

  public enum AstroSymbolsType
  {
    AstroSymbols_Classic,
    AstroSymbols_Alternate
  };

  public enum StepSingleNatal
  {
    StepSingleNatal_Deny,   // disallow single steps on natal drawing
    StepSingleNatal_Allow   // allow single steps on natal drawing
  }

  /// <summary>
  /// Units run from largest to smallest, from Year at 0 to Second at 6.
  /// </summary>
  public enum StepUnit
  {
    StepUnit_Year,
    StepUnit_Month,
    StepUnit_Week,
    StepUnit_Day,
    StepUnit_Hour,
    StepUnit_Minute,
    StepUnit_Second
  }
}
