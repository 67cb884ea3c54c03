/*
 * A profile's ID, display name and storage folder; ToString shows the name.
 */
namespace CodexSwitcher.Models;

internal sealed record ProfileDefinition(string Id, string Name, string StorageDirectory)
{
    public override string ToString() => Name;
}
