/*
 * Records grouping files under destination folders and bundling a sort plan with its summary.
 */
namespace Notch.Core;

internal sealed record SortGroup(
    string Folder,
    bool Existing,
    List<string> Files);

internal sealed record SmartSortResult(
    FolderSortPlan Plan,
    List<SortGroup> Groups,
    string Summary,
    int Left);
