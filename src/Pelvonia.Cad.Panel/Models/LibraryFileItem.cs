using SyroMex.Models;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A row of the library grid: a component of the library repository.
/// </summary>
public sealed class LibraryFileItem
{
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// May be null; the grid shows DisplayName either way.
    /// </summary>
    public PelvoniaRepositoryComponent? Component { get; init; }
}
