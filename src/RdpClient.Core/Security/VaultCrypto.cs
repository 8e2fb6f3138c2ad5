using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Security;

/// <summary>Key-derivation parameters for the vault.</summary>
public sealed record VaultKdfParameters(
    int MemoryKiB,
    int Iterations,
    int Parallelism)
{
    /// <summary>
    /// 65536 KiB (64 MiB), 3 iterations, 4 lanes.
    /// </summary>
    public static VaultKdfParameters Default { get; } = new(64 * 1024, 3, 4);

    /// <summary>
    /// True when memory, iteration and parallelism values lie within sane bounds
    /// and the memory covers at least 8 KiB per lane.
    /// </summary>
    internal bool IsReasonable =>
        MemoryKiB is >= 8 and <= 1024 * 1024
        && Iterations is >= 1 and <= 50
        && Parallelism is >= 1 and <= 64
        && MemoryKiB >= 8 * Parallelism;
}

/// <summary>A saved SSH key.</summary>
public sealed record VaultSshKey(Guid Id, string Name, string PrivateKey, string Comment, DateTime Created)
{
    public override string ToString() => $"SSH key {Name} ({Id})";
}
