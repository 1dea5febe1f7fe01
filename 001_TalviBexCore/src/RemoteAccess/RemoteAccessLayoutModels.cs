/*
 * Mutable state objects for the remote-access sidebar: whether it is open and how wide it is, a
 * folder tree linked through ParentId, and placements that assign profile ids to folders through
 * FolderId, with Order on folders and placements.
 */
namespace TalviBex.Core.RemoteAccess;

public sealed class RemoteAccessLayoutState
{
    public int Version { get; set; } = 1;
    public bool IsSidebarOpen { get; set; } = true;
    public double SidebarWidth { get; set; } = 270;
    public List<RemoteConnectionFolderState> Folders { get; set; } = [];
    public List<RemoteConnectionPlacementState> Placements { get; set; } = [];
}

public sealed class RemoteConnectionFolderState
{
    /// <summary>
    /// A new folder gets a fresh 32-character hex id in Guid "N" form, unless a setter replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string IconKey { get; set; } = "folder";
    public string ColorHex { get; set; } = "#8B5CF6";
    public bool IsExpanded { get; set; } = true;
    public int Order { get; set; }
}

public sealed class RemoteConnectionPlacementState
{
    public string ProfileId { get; set; } = "";
    public string? FolderId { get; set; }
    public int Order { get; set; }
}
