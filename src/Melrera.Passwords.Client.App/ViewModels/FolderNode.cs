using System.Collections.ObjectModel;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// A node of the main window's folder tree. Built from the folder paths of a team's items (registry /
/// imported Bitwarden exports are by convention "/"-separated
/// hierarchies, e.g. "IT/Core"); the client surfaces sub-grouping as a nested tree — one node per
/// "/" part across every team — rather than a flat strip of one chip per distinct path. The synthetic
/// "All" node (path "") shows every item.
/// </summary>
public sealed class FolderNode
{
    public FolderNode(string name, string path, bool isAll = false)
    {
        Name = name;
        Path = path;
        // Only the synthetic All node sets this; its Path is "" and it matches every item rather
        // than the root-level ones.
        IsAll = isAll;
    }

    public string Name { get; }

    /// <summary>Full "/"-joined path of this node ("" for the synthetic All node).</summary>
    public string Path { get; }

    public bool IsAll { get; }

    /// <summary>
    /// Filled by the caller after construction; the collection instance is fixed, so a bound tree
    /// view keeps observing the same object as nodes are added.
    /// </summary>
    public ObservableCollection<FolderNode> Children { get; } = new();
}
