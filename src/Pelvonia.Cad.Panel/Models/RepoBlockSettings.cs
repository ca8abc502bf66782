namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// The identification and link blocks chosen for one repository.
/// </summary>
public sealed class RepoBlockSettings
{
    /// <summary>
    /// Both stay null until a block is chosen.
    /// </summary>
    public string? IdentificationBlock { get; set; }
    public string? LinkBlock { get; set; }
}
