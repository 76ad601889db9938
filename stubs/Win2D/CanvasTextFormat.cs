// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas.Text), das hier
// keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Nur was Notch aufruft: das Textformat für DrawText.
namespace Microsoft.Graphics.Canvas.Text;

/// <summary>Schrift und Größe für gezeichneten Text.</summary>
public sealed class CanvasTextFormat : IDisposable
{
    public float FontSize { get; set; } = 20;
    public string FontFamily { get; set; } = "Segoe UI";

    /// <summary>
    /// Empty here; Win2D releases native resources.
    /// </summary>
    public void Dispose() { }
}
