/*
 * Answers German weather questions with one sentence. AnswerAsync first gets coordinates from
 * LocateAsync, which reuses a recent place stored in Settings or else asks Windows geolocation and
 * saves the rounded fix. It then gets a seven-day Open-Meteo forecast from ForecastAsync, which
 * keeps a single cached JSON document shared by all calls. Describe reads the weekend, a relative
 * day or a weekday name from the question, picks that daily entry and builds either a current
 * report, a rain answer or clothing tips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace Notch.Core;

/// <summary>
/// Wetter ohne Schlüssel: Standort per Windows-Ortung, sonst letzter Standort
/// aus den Einstellungen; Vorhersage von Open-Meteo.
/// </summary>
internal static class Weather
{
    /// <summary>
    /// Raised when location access is refused, so it passes through LocateAsync instead of falling
    /// back to the stored place as other failures may.
    /// </summary>
    public sealed class LocationDeniedException : Exception
    {
        public LocationDeniedException() : base("Standort nicht freigegeben") { }
    }

    /// <summary>Gemerkter Ort, solange er jünger als 6 Stunden ist; sonst Ortung.
    /// Scheitert sie, gilt der gemerkte Ort aus den Einstellungen.</summary>
    public static async Task<(double Lat, double Lon)> LocateAsync(Settings settings)
    {
        // Both stored coordinates must exist and be less than six hours old. For example, located
        // at 09:00, a call at 14:59 reuses them, while a call at 15:00 locates again.
        if (settings.WeatherLat is double la && settings.WeatherLon is double lo &&
            DateTime.Now - settings.WeatherLocatedAt < TimeSpan.FromHours(6))
            return (la, lo);
        try
        {
            var access = await Geolocator.RequestAccessAsync();
            if (access != GeolocationAccessStatus.Allowed)
                throw new LocationDeniedException();
            // Accepts a cached fix up to 30 minutes old and waits at most 8 seconds for a
            // position.
            var pos = await new Geolocator { DesiredAccuracy = PositionAccuracy.Default }
                .GetGeopositionAsync(TimeSpan.FromMinutes(30), TimeSpan.FromSeconds(8));
            // Rounding to two decimals before storing and returning means nearby fixes give equal
            // coordinates, which the exact-match forecast cache depends on.
            double lat = Math.Round(pos.Coordinate.Point.Position.Latitude, 2);
            double lon = Math.Round(pos.Coordinate.Point.Position.Longitude, 2);
            // The three location fields are written and saved under a lock on settings, so other
            // code that locks it never sees a half-updated place.
            lock (settings)
            {
                settings.WeatherLat = lat;
                settings.WeatherLon = lon;
                settings.WeatherLocatedAt = DateTime.Now;
                settings.Save();
            }
            return (lat, lon);
        }
        catch (LocationDeniedException) { throw; }
        catch (UnauthorizedAccessException) { throw new LocationDeniedException(); }
        catch (Exception e)
        {
            // Any other failure falls back to the stored coordinates whatever their age; with no
            // stored place, the original exception is rethrown.
            if (settings.WeatherLat is double la2 && settings.WeatherLon is double lo2)
            {
                Log.Warn("Standort: " + e.Message + " – nutze letzten");
                return (la2, lo2);
            }
            throw;
        }
    }

    /// <summary>
    /// One shared client with an 8-second timeout serves all forecast requests.
    /// </summary>
    private static readonly HttpClient s_http =
        new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Holds only the latest forecast with its coordinates and fetch time; each new fetch replaces
    /// it.
    /// </summary>
    private static (double Lat, double Lon, DateTime At, JsonDocument Doc)? s_cache;

    /// <summary>Wettervorhersage, je Ort 15 Minuten gecacht.</summary>
    private static async Task<JsonDocument> ForecastAsync(double lat, double lon)
    {
        // A cache hit needs exactly equal coordinates and an age under 15 minutes; anything else
        // fetches again.
        if (s_cache is { } c
            && c.Lat == lat && c.Lon == lon && DateTime.Now - c.At < TimeSpan.FromMinutes(15))
            return c.Doc;
        // Invariant formatting keeps a period as the decimal separator in the coordinates under
        // every culture.
        string url = FormattableString.Invariant(
            $"https://api.open-meteo.com/v1/forecast?latitude={lat}&longitude={lon}") +
            "&current=temperature_2m,apparent_temperature,weather_code,precipitation,wind_speed_10m" +
            "&hourly=temperature_2m,precipitation_probability,weather_code" +
            "&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max,precipitation_sum,wind_speed_10m_max,uv_index_max" +
            "&timezone=auto&forecast_days=7";
        using var raw = await s_http.GetAsync(url);
        // A non-success status throws before the cache is touched, so the previous entry survives
        // a failed fetch.
        raw.EnsureSuccessStatusCode();
        var doc = JsonDocument.Parse(await raw.Content.ReadAsStringAsync());
        // Disposes the document returned by earlier calls, so a caller must not use a returned
        // document after the next fetch.
        s_cache?.Doc.Dispose();
        s_cache = (lat, lon, DateTime.Now, doc);
        return doc;
    }

    /// <summary>
    /// Exceptions from locating or fetching, including LocationDeniedException, reach the caller
    /// unchanged.
    /// </summary>
    public static async Task<string> AnswerAsync(Settings settings, string question, DateTime now)
    {
        var (lat, lon) = await LocateAsync(settings);
        var doc = await ForecastAsync(lat, lon);
        return Describe(doc.RootElement, question, now);
    }

    /// <summary>Frage + Vorhersagedaten → ein Satz.</summary>
    internal static string Describe(JsonElement root, string question, DateTime now)
    {
        // All patterns below are lower case because matching runs on the lower-cased question.
        string q = question.ToLowerInvariant();
        var daily = root.GetProperty("daily");
        var dates = daily.GetProperty("time").EnumerateArray()
            .Select(e => DateTime.Parse(e.GetString()!, CultureInfo.InvariantCulture)).ToList();
        // Finds a date's index in the daily arrays by calendar day, or -1 when the forecast does
        // not contain it.
        int Index(DateTime d) => dates.FindIndex(dl => dl.Date == d.Date);

        // Wochenende: nächster Samstag (samstags heute) und Sonntag aus der Vorhersage.
        if (System.Text.RegularExpressions.Regex.IsMatch(q, "wochenende"))
        {
            // On a Wednesday (3) this gives (6 − 3 + 7) % 7 = 3 days; on a Sunday (0) it gives 6.
            double daysUntilSat = (6 - (int)now.DayOfWeek + 7) % 7;
            var sat = now.Date.AddDays(daysUntilSat); var sun = sat.AddDays(1);
            int si = Index(sat), ui = Index(sun);
            // A missing Saturday means no answer, while a missing Sunday only drops that part.
            if (si < 0) return "So weit reicht meine Vorhersage noch nicht.";
            var parts = new List<string> { "Samstag " + Day(daily, si) };
            if (ui >= 0) parts.Add("Sonntag " + Day(daily, ui));
            return "Am Wochenende: " + string.Join("; ", parts) + ".";
        }

        // "übermorgen" gives 2, and the whole word "morgen" gives 1 unless the text says "heute
        // morgen"; otherwise the offset is 0 for today.
        int off = q.Contains("übermorgen") ? 2 : System.Text.RegularExpressions.Regex.IsMatch(q, @"\bmorgen\b") && !q.Contains("heute morgen") ? 1 : 0;
        foreach (var (name, dow) in s_days)
            if (System.Text.RegularExpressions.Regex.IsMatch(q, @"\b" + name + @"\b"))
            {
                // A named weekday overrides that offset, and the first name in list order wins.
                // For example, "freitag" asked on a Tuesday gives (5 − 2 + 7) % 7 = 3.
                off = ((int)dow - (int)now.DayOfWeek + 7) % 7;
                if (off == 0) off = 7;          // "Donnerstag" am Donnerstag zählt als nächster
                break;
            }
        // A target date missing from the daily list gives -1 and the out-of-range reply.
        int i = Index(now.Date.AddDays(off));
        if (i < 0) return "So weit reicht meine Vorhersage noch nicht – höchstens eine Woche.";

        int max = (int)Math.Round(daily.GetProperty("temperature_2m_max")[i].GetDouble());
        int min = (int)Math.Round(daily.GetProperty("temperature_2m_min")[i].GetDouble());
        // A null rain probability counts as 0 %.
        double rainMax = daily.GetProperty("precipitation_probability_max")[i].ValueKind == JsonValueKind.Number
            ? daily.GetProperty("precipitation_probability_max")[i].GetInt32() : 0;
        string cond = Code(daily.GetProperty("weather_code")[i].GetInt32());
        // Offsets 0 to 2 get relative words; larger offsets name the weekday of the matched date.
        string when = off switch { 0 => "Heute", 1 => "Morgen", 2 => "Übermorgen", _ => "Am " + DayName(dates[i]) };

        // These patterns match substrings without word boundaries, so "kalt" also fires inside
        // "kalter".
        bool asksRain = System.Text.RegularExpressions.Regex.IsMatch(q, "regen|regnet|schirm|nass|schauer|gewitter");
        bool asksClothes = System.Text.RegularExpressions.Regex.IsMatch(q, "jacke|warm|kalt|frier|temperatur|grad|anzieh|pulli|kurze hose");

        // Heute ohne Regenfrage → Bericht jetzt
        string head;
        if (off == 0 && !asksRain)
        {
            var cur = root.GetProperty("current");
            int temperature = (int)Math.Round(cur.GetProperty("temperature_2m").GetDouble());
            int feels = (int)Math.Round(cur.GetProperty("apparent_temperature").GetDouble());
            // The felt temperature is shown only when it differs by 3 degrees or more: 10 and 6
            // shows "gefühlt 6", but 10 and 8 does not.
            head = $"Gerade {temperature} Grad{(Math.Abs(feels - temperature) >= 3 ? $", gefühlt {feels}" : "")}, {Code(cur.GetProperty("weather_code").GetInt32())}. Heute {min} bis {max} Grad";
        }
        else
            head = $"{when} {cond}, {min} bis {max} Grad";

        // Regenfrage → Antwort auf die Frage
        if (asksRain)
        {
            // At least 60 % means yes, 30 to 59 % maybe, and below 30 % rather not; for example,
            // 45 gives "Vielleicht – 45 % Regenrisiko".
            string rainMsg = rainMax >= 60 ? $"Ja, Regen ist wahrscheinlich ({rainMax} %)"
                : rainMax >= 30 ? $"Vielleicht – {rainMax} % Regenrisiko"
                : $"Eher nicht, nur {rainMax} % Regenrisiko";
            if (off == 0)
            {
                // Only for today does it append the hour of the first rainy slot that NextRain
                // finds.
                if (NextRain(root, now) is { } at) rainMsg += $", am ehesten ab {at:HH} Uhr";
            }
            return $"{rainMsg}. {when} {min} bis {max} Grad.";
        }

        // sonst die passende Kleiderempfehlung
        var tips = new List<string>();
        // Each tip is added on its own condition: rain at 50 % or more, a high up to 12 degrees
        // (or up to 16 when clothing is asked about), heat from 28, and a UV index of 6 or more.
        // For example, a high of 15 with "jacke" in the question adds the jacket tip, and without
        // it does not.
        if (rainMax >= 50) tips.Add("nimm lieber einen Schirm mit");
        if (max <= 12 || (asksClothes && max <= 16)) tips.Add("eine Jacke wäre gut");
        if (max >= 28) tips.Add("denk an Wasser");
        if (daily.GetProperty("uv_index_max")[i] is { ValueKind: JsonValueKind.Number } uv && uv.GetDouble() >= 6) tips.Add("Sonnencreme lohnt sich");
        // The rain percentage is appended only from 20 to 49 %, because from 50 % the umbrella tip
        // already appears.
        string extra = rainMax >= 20 && rainMax < 50 ? $", {rainMax} % Regenrisiko" : "";
        // Tips are joined with "und", and the first letter after the dash is capitalised.
        if (tips.Count > 0) return $"{head}{extra} – {Capital(string.Join(" und ", tips))}.";
        return head + extra + ".";
    }

    /// <summary>
    /// Formats one daily entry as its condition followed by the rounded low and high.
    /// </summary>
    private static string Day(JsonElement daily, int i)
        => $"{Code(daily.GetProperty("weather_code")[i].GetInt32())}, {(int)Math.Round(daily.GetProperty("temperature_2m_min")[i].GetDouble())} bis {(int)Math.Round(daily.GetProperty("temperature_2m_max")[i].GetDouble())} Grad";

    /// <summary>
    /// Returns the first of today's hours with at least 50 % probability, skipping slots older than
    /// 30 minutes and nulls. At 14:20 the 14:00 slot still counts; at 14:40 it does not.
    /// </summary>
    private static DateTime? NextRain(JsonElement root, DateTime now)
    {
        var hourly = root.GetProperty("hourly");
        var times = hourly.GetProperty("time");
        var rain = hourly.GetProperty("precipitation_probability");
        for (int i = 0; i < times.GetArrayLength(); i++)
        {
            var t = DateTime.Parse(times[i].GetString()!, CultureInfo.InvariantCulture);
            if (t < now.AddMinutes(-30) || t.Date != now.Date) continue;
            if (rain[i].ValueKind == JsonValueKind.Number && rain[i].GetInt32() >= 50) return t;
        }
        return null;
    }

    /// <summary>
    /// Lower-case German weekday names that Describe matches as whole words.
    /// </summary>
    private static readonly (string, DayOfWeek)[] s_days =
        { ("montag", DayOfWeek.Monday), ("dienstag", DayOfWeek.Tuesday), ("mittwoch", DayOfWeek.Wednesday),
          ("donnerstag", DayOfWeek.Thursday), ("freitag", DayOfWeek.Friday), ("samstag", DayOfWeek.Saturday), ("sonntag", DayOfWeek.Sunday) };

    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
    /// <summary>
    /// Indexed by DayOfWeek, which starts with Sunday at 0.
    /// </summary>
    private static string DayName(DateTime d) => (new[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" })[(int)d.DayOfWeek];

    /// <summary>WMO-Wettercode → deutsch.</summary>
    internal static string Code(int c) => c switch
    {
        0 => "klar und sonnig", 1 => "überwiegend sonnig", 2 => "teils bewölkt", 3 => "bedeckt",
        45 or 48 => "neblig", 51 or 53 or 55 => "Nieselregen", 56 or 57 => "gefrierender Nieselregen",
        61 => "leichter Regen", 63 => "Regen", 65 => "starker Regen", 66 or 67 => "gefrierender Regen",
        71 => "leichter Schnee", 73 => "Schnee", 75 => "starker Schnee", 77 => "Schneegriesel",
        80 or 81 => "Regenschauer", 82 => "heftige Schauer", 85 or 86 => "Schneeschauer",
        95 => "Gewitter", 96 or 99 => "Gewitter mit Hagel", _ => "wechselhaft",
    };
}
