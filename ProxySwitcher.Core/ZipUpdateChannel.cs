/*
 * Supplies the built-in update configuration: the channel name manifests must declare, the
 * compiled manifest address, and the publisher's PEM public key used to verify signatures.
 */
namespace ProxySwitcher.Core;

public static class ZipUpdateChannel
{
    public const string ChannelName = "g2";
    public const string ManifestAddress =
        "https://updates.example/g2/portable/stable.json";

    public static UpdateConfiguration CreateConfiguration()
    {
        const string publicKey = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtVyA5rkFD+QlyMwYQ9iSroG2Z/IY
m+aVdkSr/3CTfQCqUWSQ9JMYzHuWgP+y0P+mAjuwi/uP9ndY4i90pol8+A==
-----END PUBLIC KEY-----
""";
        return new(new Uri(ManifestAddress), publicKey);
    }
}
