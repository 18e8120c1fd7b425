namespace GrabAndClimbIt.Configuration
{
  /// <summary>Display hints the ConfigurationManager reads from a setting's tags.</summary>
  public sealed class ConfigurationManagerAttributes
  {
    /// <summary>Position of the setting in its section (higher first).</summary>
    public int? Order { get; set; }
  }
}
