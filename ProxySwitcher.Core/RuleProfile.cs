/*
 * Holds a named rule set with its own AppSettings; JsonRequired makes deserialization fail when
 * any of the three properties is missing, and a new instance gets a fresh Guid.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

public sealed class RuleProfile
{
    [JsonRequired] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonRequired] public string Name { get; set; } = "Мои правила";
    [JsonRequired] public AppSettings Settings { get; set; } = new();
}
