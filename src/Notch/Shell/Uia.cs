using System.Runtime.InteropServices;
using Notch.Core;

namespace Notch.Shell;

/// <summary>
/// UI Automation (UIAutomationCore, COM): liest Adresszeilen, Passwortfelder und Bedienelemente
/// fremder Fenster. Es sind nur die Einträge der COM-Schnittstellen ausgeschrieben, die Notch aufruft;
/// die übrigen halten als Platzhalter ihren Platz in der Tabelle.
/// </summary>
internal static class Uia
{
    // Eigenschaften und Steuerelementtypen (UIAutomationClient.h)
    internal const int BoundingRectangleProperty = 30001, ControlTypeProperty = 30003, IsPasswordProperty = 30019,
                       ValueProperty = 30045, EditType = 50004;
    /// <summary>
    /// With descendant scope, FindFirst searches the whole subtree and not just the direct
    /// children. The first Edit it finds is taken as the address bar.
    /// </summary>
    const int TreeScopeDescendants = 4;

    static IUIAutomation? s_auto;
    /// <summary>
    /// Created on first use and kept for the life of the process. Every caller below shares this
    /// one instance.
    /// </summary>
    internal static IUIAutomation Auto => s_auto ??= (IUIAutomation)new CUIAutomation();

    /// <summary>Die Adresse im Browserfenster (erstes Eingabefeld, die Adresszeile), null wenn nicht lesbar.</summary>
    public static string? BrowserUrl(nint hwnd)
    {
        try
        {
            var root = Auto.ElementFromHandle(hwnd);
            var edit = root?.FindFirst(TreeScopeDescendants, Auto.CreatePropertyCondition(ControlTypeProperty, EditType));
            // An empty value counts as unreadable and gives null, the same as a missing element or
            // a non-string value.
            return edit?.GetCurrentPropertyValue(ValueProperty) is string { Length: > 0 } url ? url : null;
        }
        catch (Exception ex) { Log.Warn("UIA Adresse: " + ex.Message); return null; }
    }

    /// <summary>Steht der Tastaturfokus gerade in einem Passwortfeld?</summary>
    internal static bool FocusInPassword()
    {
        // "is true" also rejects an empty or non-bool variant. When no element has focus or the
        // call fails, the result is false.
        try { return Auto.GetFocusedElement()?.GetCurrentPropertyValue(IsPasswordProperty) is true; }
        catch { return false; }
    }

    /// <summary>Bildschirmrechteck eines Elements (links, oben, Breite, Höhe), null wenn keins.</summary>
    internal static double[]? Bounds(IUIAutomationElement e) =>
        e.GetCurrentPropertyValue(BoundingRectangleProperty) is double[] { Length: 4 } r ? r : null;

    [ComImport, Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E")]
    class CUIAutomation { }

    /// <summary>
    /// The void members only hold vtable slots. COM dispatches by slot position, not by name, so
    /// removing or reordering any entry shifts every later call onto the wrong method.
    /// </summary>
    [ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomation
    {
        void CompareElements(); void CompareRuntimeIds(); void GetRootElement();
        IUIAutomationElement? ElementFromHandle(nint hwnd);
        void ElementFromPoint();
        IUIAutomationElement? GetFocusedElement();
        void GetRootElementBuildCache(); void ElementFromHandleBuildCache(); void ElementFromPointBuildCache();
        void GetFocusedElementBuildCache(); void CreateTreeWalker();
        /// <summary>
        /// The COM property getter is declared as a plain method. It works because a getter is an
        /// ordinary vtable entry in this position.
        /// </summary>
        IUIAutomationTreeWalker get_ControlViewWalker();
        void get_ContentViewWalker(); void get_RawViewWalker(); void get_RawViewCondition(); void get_ControlViewCondition();
        void get_ContentViewCondition(); void CreateCacheRequest(); void CreateTrueCondition(); void CreateFalseCondition();
        /// <summary>
        /// The value is marshalled as a VARIANT. Passing an int here gives the integer variant that
        /// a control-type id needs.
        /// </summary>
        IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
    }

    [ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationElement
    {
        void SetFocus(); void GetRuntimeId();
        IUIAutomationElement? FindFirst(int scope, IUIAutomationCondition condition);
        void FindAll(); void FindFirstBuildCache(); void FindAllBuildCache(); void BuildUpdatedCache();
        /// <summary>
        /// The VARIANT comes back as a managed object. The bounding rectangle arrives as double[],
        /// and the control type arrives as an int.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)] object? GetCurrentPropertyValue(int propertyId);
    }

    [ComImport, Guid("4042C624-389C-4AFC-A630-9DF854A541FC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationTreeWalker
    {
        void GetParentElement();
        IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element);
        void GetLastChildElement();
        IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element);
    }

    [ComImport, Guid("352FFBA8-0973-437C-A61F-F64CAFD81DF9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationCondition { }
}

/// <summary>Liegt unter der Notch etwas Bedienbares des obersten Fensters (Tabs, Knöpfe, Menüs)?
/// Dann weicht die Notch auf einen schmalen Streifen aus.</summary>
internal static class UnderNotch
{
    // Button, CheckBox, ComboBox, Edit, Hyperlink, ListItem, MenuItem, RadioButton, Slider, Spinner, TabItem, SplitButton
    static readonly HashSet<int> s_controls = [50000, 50002, 50003, Uia.EditType, 50005, 50007, 50011, 50013, 50015, 50016, 50019, 50031];

    /// <summary>Trifft einer der Bildschirmpunkte ein Bedienelement des Fensters? Gesucht wird nur in den Zweigen
    /// des Baums, deren Rechteck einen der Punkte enthält.</summary>
    public static bool HasControls(nint hwnd, List<(int X, int Y)> points)
    {
        try
        {
            var root = Uia.Auto.ElementFromHandle(hwnd);
            // No points means nothing can be hit, so the tree is not walked at all.
            if (root == null || points.Count == 0) return false;
            var walker = Uia.Auto.get_ControlViewWalker();
            // The local function captures this budget, so all recursion levels share it. Every
            // visited child uses one unit, even a skipped one. Once it runs out, the result is
            // false.
            int budget = 600;                                       // Obergrenze für sehr tiefe Bäume (Browserseiten)
            return Search(root, 0);

            bool Search(Uia.IUIAutomationElement e, int depth)
            {
                // "budget-- > 0" is checked only for an existing child, so at most 600 elements
                // are visited.
                for (var c = walker.GetFirstChildElement(e); c != null && budget-- > 0; c = walker.GetNextSiblingElement(c))
                {
                    // Rectangles are half-open. For r = [100, 0, 50, 20], x = 100..149 and y =
                    // 0..19 are inside. An element without a rectangle is skipped together with
                    // its whole subtree.
                    if (Uia.Bounds(c) is not { } r || !points.Any(p => p.X >= r[0] && p.X < r[0] + r[2] && p.Y >= r[1] && p.Y < r[1] + r[3]))
                        continue;
                    if (c.GetCurrentPropertyValue(Uia.ControlTypeProperty) is int type && s_controls.Contains(type)) return true;
                    // Recursion stops below depth 30. Deeper branches count as having no controls.
                    if (depth < 30 && Search(c, depth + 1)) return true;
                }
                return false;
            }
        }
        catch (Exception ex) { Log.Warn("UIA unter der Notch: " + ex.Message); return false; }
    }
}
