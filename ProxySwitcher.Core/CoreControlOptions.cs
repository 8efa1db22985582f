/*
 * Holds a secret for local monitoring, either validated on construction or randomly generated, and
 * hides it from ToString.
 */
using System.Security.Cryptography;

namespace ProxySwitcher.Core;

/// <summary>
/// Параметры локального наблюдения. Токен не выводится в строковом представлении.
/// </summary>
public sealed record CoreControlOptions
{
    public string Secret { get; }

    public CoreControlOptions(string secret)
    {
        // Accepts 43 to 128 characters, each an ASCII letter, digit, '+', '/' or '='.
        bool valid = secret.Length is >= 43 and <= 128 &&
                     !secret.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '+' and not '/' and not '=');
        if (!valid) throw new ArgumentException("Некорректный локальный токен наблюдения.");
        Secret = secret;
    }

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, which pass the constructor's check.
    /// </summary>
    public static CoreControlOptions Create() =>
        new(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());

    public override string ToString() => "Локальное наблюдение (токен скрыт)";
}
