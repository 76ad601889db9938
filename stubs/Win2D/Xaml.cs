// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas.UI.Xaml), das
// hier keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Notch importiert diesen Namespace (Source/Notch/UI/NotchView.cs), ruft aber nichts daraus auf: er steht hier leer,
// damit der Import auch ohne Windows kompiliert.
namespace Microsoft.Graphics.Canvas.UI.Xaml;
