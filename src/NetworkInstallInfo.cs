/*
 * Positional records hold install data: versions, an optional loader, server name and address, and
 * lists of resource packs and mods.
 */
using System.Collections.Generic;

namespace JalriZa;

/// <summary>
/// Dependencies uses this same record type, so assets can nest to any depth.
/// </summary>
internal sealed record NetworkAssetInstallInfo(
    string Id,
    string Name,
    string Version,
    string File,
    string DownloadUrl,
    IReadOnlyList<NetworkAssetInstallInfo> Dependencies);

internal sealed record NetworkInstallInfo(
    string Name,
    string ServerVersion,
    string MinecraftVersion,
    int JavaVersion,
    string? Loader,
    string? LoaderVersion,
    string ServerName,
    string ServerAddress,
    IReadOnlyList<NetworkAssetInstallInfo> ResourcePacks,
    IReadOnlyList<NetworkAssetInstallInfo> Mods);

/// <summary>
/// Keeps the version and loader fields of NetworkInstallInfo, adds a JavaExecutable string, and
/// drops the server and asset fields.
/// </summary>
internal sealed record NetworkInstalledProfile(
    string MinecraftVersion,
    int JavaVersion,
    string JavaExecutable,
    string? Loader,
    string? LoaderVersion);
