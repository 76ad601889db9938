/*
 * Adapts a set of delegates to INotchPlugin: the constructor stores them, and each member forwards
 * to its delegate. When an optional delegate is null, the member falls back to an empty state
 * text, inactive, not scrollable or doing nothing.
 */
using System;

namespace Notch.Contracts;

/// <summary>Plugin aus Delegaten: Hauptaktion, optional Status, Aktiv-Zustand,
/// Scrollen und Zweitaktion.</summary>
public sealed class ActionPlugin : INotchPlugin
{
    string id, name, category, glyph;
    Action primary;
    Func<string?>? state;
    Func<bool>? active;
    Action<int>? scroll;
    Action? secondary;

    public ActionPlugin(string id, string name, string category, string glyph,
        Action primary, Func<string?>? state = null, Func<bool>? active = null,
        Action<int>? scroll = null, Action? secondary = null)
    {
        this.id = id; this.name = name; this.category = category; this.glyph = glyph;
        this.primary = primary; this.state = state; this.active = active;
        this.scroll = scroll; this.secondary = secondary;
    }

    public string Id => id;
    public string Name => name;
    public string Category => category;
    public string Glyph => glyph;
    /// <summary>
    /// The state delegate runs on every read, so the text is computed fresh each time; a null
    /// result also gives the empty string.
    /// </summary>
    public string QuickStateText => state?.Invoke() ?? "";
    public bool IsActive => active?.Invoke() ?? false;
    public bool Scrollable => scroll != null;
    public void ExecutePrimaryAction() => primary();
    public void ExecuteSecondaryAction() => secondary?.Invoke();
    public void OnScrollDelta(int delta) => scroll?.Invoke(delta);
}
