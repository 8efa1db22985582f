using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

/// <summary>
/// The contents of profiles.json: proxy profiles, the rule sets they are bound to and the
/// profile in use.
/// </summary>
public sealed class ProfileCollection
{
    public List<ProxyProfile> Profiles { get; set; } = new();
    public List<RuleProfile> RuleProfiles { get; set; } = new();
    public Guid ActiveProfileId { get; set; }
    /// <summary>
    /// Set by ProfileStore.Load when the file needs the user's attention; empty otherwise.
    /// </summary>
    [JsonIgnore]
    public string Warning { get; set; } = "";
    /// <summary>
    /// A store that loaded with a warning is never used for an automatic connection.
    /// </summary>
    [JsonIgnore]
    public bool AutomaticConnectionEligible => Warning.Length == 0;
}
