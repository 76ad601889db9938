/*
 * Declares what a notch plugin exposes: identity and display texts, live state, and primary,
 * secondary and scroll actions.
 */
namespace Notch.Contracts;

public interface INotchPlugin
{
    string Id { get; }
    string Name { get; }
    string Category { get; }
    string Glyph { get; }
    string QuickStateText { get; }
    bool IsActive { get; }
    bool Scrollable { get; }
    void ExecutePrimaryAction();
    void ExecuteSecondaryAction();
    void OnScrollDelta(int delta);
}
