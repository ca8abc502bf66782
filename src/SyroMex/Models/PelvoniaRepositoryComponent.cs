namespace SyroMex.Models;

/// <summary>A component of a repository (pelvonia.repository.component), built by the client from search_read.</summary>
public sealed class PelvoniaRepositoryComponent
{
    /// <summary>Record id.</summary>
    public int Id { get; set; }

    /// <summary>Component name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Whether the component is active.</summary>
    public bool Active { get; set; }

    /// <summary>Revision; empty when none.</summary>
    public string ComponentRevisionNumber { get; set; } = "";

    /// <summary>Component type; empty when none.</summary>
    public string ComponentType { get; set; } = "";

    /// <summary>Unit of measure name, if any.</summary>
    public string? UnitName { get; set; }
}
