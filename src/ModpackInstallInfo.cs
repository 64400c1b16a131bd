/*
 * Immutable details of one modpack release: game and loader versions plus client and server
 * archive URLs.
 */
namespace JalriZa
{
    /// <summary>
    /// Only JavaVersion may be null.
    /// </summary>
    internal sealed record ModpackInstallInfo(
        string Slug,
        string Name,
        string Version,
        string MinecraftVersion,
        int? JavaVersion,
        string Loader,
        string LoaderVersion,
        string ClientArchiveUrl,
        string ServerArchiveUrl);
}
