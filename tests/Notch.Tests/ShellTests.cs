using System.Globalization;
using Notch.Core;
using Notch.Shell;
using Xunit;

namespace Notch.Tests;

public class ShellTests
{
    [Fact]
    public void DownloadRateIsFormattedInGerman()
    {
        // The culture is process-wide, so it is restored in finally for the tests that follow.
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // 850 × 1024 bytes gives 850 KB/s. 2.4 MB keeps one decimal with a German comma, while
            // 12.3 MB drops it and shows 12.
            Assert.Equal("850 KB/s", SystemTweaks.FormatRate(850 * 1024));
            Assert.Equal("2,4 MB/s", SystemTweaks.FormatRate(2.4 * 1024 * 1024));
            Assert.Equal("12 MB/s", SystemTweaks.FormatRate(12.3 * 1024 * 1024));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void WheelStepsPinnedWindowAlphaTo80PercentAndBack()
    {
        // zwei Rasten nach unten: 80 % (203), zwei nach oben: wieder ganz deckend – wie die E2E-Prüfung erwartet
        byte a = WindowPins.Stepped(WindowPins.Stepped(255, -120), -120);
        Assert.Equal(203, a);
        Assert.Equal(255, WindowPins.Stepped(WindowPins.Stepped(a, 120), 120));
        Assert.Equal(203, WindowPins.Stepped(255, -240));             // schnelles Rad: zwei Rasten auf einmal
        Assert.Equal(255, WindowPins.Stepped(255, 120));              // nicht über 100 %
        // 51 is 20 % of 255. A step from 60 would go below it and is clamped.
        Assert.Equal(51, WindowPins.Stepped(60, -120));               // nicht unter 20 %
    }

    [Fact]
    public void ExplorerFolderIsTakenFromTheCommandLine()
    {
        // A path with spaces arrives as one argument and is returned unchanged.
        Assert.Equal(@"C:\Users\Ada\Bilder\Urlaub 2024", ExplorerMenu.FolderFrom(["--folder", @"C:\Users\Ada\Bilder\Urlaub 2024"]));
        // "D:\" aus „%V“: der Backslash vor dem Anführungszeichen kommt als D:" an
        Assert.Equal(@"D:\", ExplorerMenu.FolderFrom(["--folder", "D:\""]));
        // A missing flag, or a flag with no value after it, gives null.
        Assert.Null(ExplorerMenu.FolderFrom(["--autostart"]));
        Assert.Null(ExplorerMenu.FolderFrom(["--folder"]));
    }

    [Fact]
    public void NotchShapeHasRoundedCornersAndConcaveShoulders()
    {
        // 200 × 40, Eckenradius 12, Schultern 8; x ab der Mitte
        bool In(double x, double y) => NotchGeometry.Contains(x, y, 200, 40, 12, 8);
        Assert.True(In(0, 1));
        Assert.True(In(-99, 20));                 // linke Kante, oberhalb der Rundung
        // With radius 12, the corner circle's centre is at (88, 28). (99, 39) is about 15.6 from
        // it, which is more than 12, so it lies outside.
        Assert.False(In(99, 39));                 // untere Ecke ist abgerundet
        Assert.False(In(0, 41));                  // unter der Form
        Assert.True(In(101, 1));                  // Schulter direkt an der Oberkante
        Assert.False(In(106, 6));                 // Schulter ist nach innen gewölbt
        Assert.False(In(109, 0));                 // neben der Schulter
    }

    [Fact]
    public void LoginWindowTitleNamesTheSiteAndTheCodeStep()
    {
        // For a browser, the site is the middle part of "page – site — browser". A code keyword in
        // the page part marks the code step. The third argument comes back as PasswordField.
        var login = LoginWatcher.Read("Anmelden – Notch Testseite — Mozilla Firefox", "firefox", false);
        Assert.Equal(("Notch Testseite", false), (login.App, login.CodeStep));
        var code = LoginWatcher.Read("Bestätigungscode – Notch Testseite — Mozilla Firefox", "firefox", true);
        Assert.Equal(("Notch Testseite", true, true), (code.App, code.CodeStep, code.PasswordField));
        // For a non-browser process, App falls back to the process name.
        Assert.Equal("keepass", LoginWatcher.Read("Login", "keepass", false).App);
    }
}
