/*
 * Keeps the first broker failure recorded across threads; once one is stored, later calls under
 * the same lock cannot replace it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace ProxySwitcher.Core;

sealed class PortableBrokerTerminalCause
{
    readonly object sync = new();
    PortableBrokerFailureException? first;
    internal PortableBrokerFailureException? First { get { lock (sync) return first; } }
    /// <summary>
    /// Returns the stored failure if there is one, otherwise stores pending, falling back to
    /// candidate; for example, with nothing stored and pending null, candidate is kept and
    /// returned.
    /// </summary>
    internal PortableBrokerFailureException Capture(PortableBrokerFailureException? pending, PortableBrokerFailureException candidate)
    { lock (sync) return first ??= pending ?? candidate; }
    internal void PreservePending(PortableBrokerFailureException? pending)
    { lock (sync) first ??= pending; }
}
