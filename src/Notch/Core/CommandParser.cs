/*
 * Turns one line of German text into a Command by testing, in order, for focus, a timer, a
 * reminder with a relative span or a day and clock time, and finally a note. Parse normalises
 * spoken numbers through VoiceIntents.Digits. It then picks out duration, day and clock time with
 * the generated regexes, cuts the matched parts out and strips the reminder phrase so only the
 * subject remains. Length turns a span match into a TimeSpan, and When formats a due time back
 * into short German text relative to now.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Notch.Voice;

namespace Notch.Core;

/// <summary>Ein getippter oder gesprochener Befehl: Timer/Fokus mit Dauer, Erinnerung mit Fälligkeit, sonst Notiz.</summary>
public sealed record Command(CommandKind Kind, string Text, TimeSpan? Duration = null, DateTime? Due = null);

/// <summary>Liest deutsche Befehle wie „Timer 5 Minuten“, „Erinnere mich morgen um 9 an den Zahnarzt“ oder eine
/// einfache Notiz.</summary>
public static partial class CommandParser
{
    /// <summary>
    /// The index equals DayOfWeek (Sunday 0), which the weekday arithmetic in Parse relies on;
    /// s_short uses the same order for When.
    /// </summary>
    private static readonly string[] s_days = ["sonntag", "montag", "dienstag", "mittwoch", "donnerstag", "freitag", "samstag"];
    private static readonly string[] s_short = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];

    // „5 Minuten“, „1,5 Stunden“, „eine halbe Stunde“, „einer Stunde“, „30 Sek.“
    [GeneratedRegex(@"\b(?:(\d+(?:[.,]\d+)?)|(ein(?:e[mnr]?)?))\s+(halbe[nr]?\s+)?(sekunden?|sek|minuten?|min|stunden?|std|tagen?|tag)\b\.?", RegexOptions.IgnoreCase)]
    private static partial Regex SpanRx();

    [GeneratedRegex(@"\b(timer|wecker|stoppuhr|countdown)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TimerRx();

    [GeneratedRegex(@"\b(fokus|focus|konzentr\w*|pomodoro)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FocusRx();

    // „heute“, „am Freitag“, „am 24.12.“
    [GeneratedRegex(@"\b(?:(übermorgen|morgen|heute)\b|am\s+(montag|dienstag|mittwoch|donnerstag|freitag|samstag|sonntag)\b|am\s+(\d{1,2})\.(\d{1,2})\.?)", RegexOptions.IgnoreCase)]
    private static partial Regex DayRx();

    // Fragen („Wer hat heute Geburtstag?“) gehen ans Sprachmodell, sie sind keine Erinnerung.
    [GeneratedRegex(@"^(?:wer|wen|wem|was|wann|wo|woher|wohin|wie|warum|wieso|weshalb|welche\w*)\b|\?$", RegexOptions.IgnoreCase)]
    private static partial Regex QuestionRx();

    /// <summary>
    /// Three forms: "um H[:MM] [uhr]" fills groups 1 and 2, "H:MM [uhr]" fills 3 and 4, "H uhr"
    /// fills 5; Parse reads them in that order.
    /// </summary>
    [GeneratedRegex(@"\b(?:um\s+(\d{1,2})(?:[:.](\d{2}))?(?:\s*uhr)?|(\d{1,2})[:.](\d{2})(?:\s*uhr)?|(\d{1,2})\s*uhr)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ClockRx();

    // „Erinnere mich bitte daran, dass …“ / „erinner mich an …“ – übrig bleibt, woran erinnert wird
    [GeneratedRegex(@"^(?:bitte\s+)?erinner\w*\s+(?:mich|uns)?\s*(?:bitte\s+)?(?:daran\s*)?,?\s*(?:an\s+|dass\s+)?", RegexOptions.IgnoreCase)]
    private static partial Regex RemindRx();

    public static Command Parse(string text, DateTime now)
    {
        string t = VoiceIntents.Digits(text.Trim().TrimEnd('.', '!'));   // „fünf Minuten“ wie gesprochen
        var span = SpanRx().Match(t);
        TimeSpan? duration = span.Success ? Length(span) : null;

        // Focus wins over everything and defaults to 25 minutes; a timer needs a duration plus
        // either a timer word or text that is nothing but the span, optionally after "in".
        if (FocusRx().IsMatch(t))
            return new Command(CommandKind.Focus, "Fokus", duration ?? TimeSpan.FromMinutes(25));
        // „Timer 5 Minuten“, „stell einen Wecker auf 10 Minuten“ oder nur „in 5 Minuten“
        if (duration != null && (TimerRx().IsMatch(t) || Regex.IsMatch(t, @"^(?:in\s+)?" + Regex.Escape(span.Value) + "$", RegexOptions.IgnoreCase)))
            return new Command(CommandKind.Timer, "Timer", duration);

        string rest = t;
        DateTime? due = null;
        // Looks for "in" directly before the matched span, as in "in 10 Minuten"; it only counts
        // when a duration was found.
        var rel = Regex.Match(t, @"\bin\s+" + Regex.Escape(span.Value), RegexOptions.IgnoreCase);
        // Questions never get a due time, so they end up as notes.
        bool question = QuestionRx().IsMatch(t);
        if (duration != null && rel.Success && !question)
        {
            // At 14:00, "erinnere mich in 10 Minuten an Tee" gives due 14:10, and the span text is
            // cut out of rest.
            due = now + duration.Value;
            rest = t.Remove(rel.Index, rel.Length);
        }
        else if (!question)
        {
            var day = DayRx().Match(t);
            var clock = ClockRx().Match(t);
            // "am 24.12." also matches ClockRx as 24.12, so an overlapping clock match is replaced
            // by the next one.
            if (clock.Success && day.Success && clock.Index < day.Index + day.Length && day.Index < clock.Index + clock.Length)
                clock = clock.NextMatch();   // „24.12.“ ist der Tag, keine Uhrzeit
            if (day.Success || clock.Success)
            {
                DateTime date = now.Date;
                if (day.Groups[3].Success)
                {
                    // „am 24.12.“: dieses Jahr, ein schon vergangener Tag meint das nächste
                    int dd = int.Parse(day.Groups[3].Value), mm = int.Parse(day.Groups[4].Value);
                    // Invalid day or month values leave the date at today; DaysInMonth uses this
                    // year, so 29.02. outside a leap year is rejected.
                    if (mm is >= 1 and <= 12 && dd >= 1 && dd <= DateTime.DaysInMonth(now.Year, mm))
                        date = new DateTime(now.Year, mm, dd) is var on && on < now.Date ? on.AddYears(1) : on;
                }
                else if (day.Success)
                {
                    string d = day.Value.ToLowerInvariant();
                    // The weekday formula always yields 1 to 7 days ahead: on a Wednesday, "am
                    // Freitag" gives (5 − 3 + 6) % 7 + 1 = 2, and "am Mittwoch" gives 7, the next
                    // week.
                    date = d == "heute" ? date : d == "morgen" ? date.AddDays(1) : d == "übermorgen" ? date.AddDays(2)
                        : date.AddDays((Array.IndexOf(s_days, day.Groups[2].Value.ToLowerInvariant()) - (int)date.DayOfWeek + 6) % 7 + 1);
                }
                var time = TimeSpan.FromHours(9); // ohne Uhrzeit: morgens
                if (clock.Success)
                {
                    int h = int.Parse(clock.Groups[1].Success ? clock.Groups[1].Value : clock.Groups[3].Success ? clock.Groups[3].Value : clock.Groups[5].Value);
                    int m = clock.Groups[2].Success ? int.Parse(clock.Groups[2].Value) : clock.Groups[4].Success ? int.Parse(clock.Groups[4].Value) : 0;
                    // An out-of-range hour or minute, such as "25 Uhr", keeps the 9:00 default.
                    if (h < 24 && m < 60) time = new TimeSpan(h, m, 0);
                }
                // A time given without a day moves to the next day once it has passed: "um 8" said
                // at 10:00 becomes 8:00 tomorrow.
                due = date + time;
                // Nur eine Uhrzeit, die heute schon vorbei ist, meint morgen
                if (!day.Success && due <= now) due = due.Value.AddDays(1);
                // Matches are removed from the highest index down, so the index of the earlier
                // match stays valid.
                foreach (var x in new[] { clock, day }.Where(x => x.Success).OrderByDescending(x => x.Index))
                    rest = rest.Remove(x.Index, x.Length);
            }
        }

        // Collapses whitespace, trims separators, strips the "erinnere mich an" phrase and trims
        // again, leaving the subject.
        string what = RemindRx().Replace(Regex.Replace(rest, @"\s+", " ").Trim(' ', ',', ':'), "").Trim(' ', ',', ':');
        if (what.Length > 0) what = char.ToUpper(what[0]) + what[1..];
        // With a due time the result is a reminder; otherwise it is a note with the subject or, if
        // that is empty, the normalised input.
        return due != null
            ? new Command(CommandKind.Reminder, what.Length > 0 ? what : "Erinnerung", Due: due)
            : new Command(CommandKind.Note, what.Length > 0 ? what : t);
    }

    private static TimeSpan Length(Match m)
    {
        // Words like "eine" count as 1, and a decimal comma becomes a point: "1,5 Stunden" gives
        // 1.5 hours.
        double n = m.Groups[1].Success ? double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 1;
        // "halbe" halves the count, so "eine halbe Stunde" is 30 minutes.
        if (m.Groups[3].Success) n /= 2;
        string u = m.Groups[4].Value.ToLowerInvariant();
        // Units are chosen by prefix; the remaining forms the regex allows (stunde, std) mean
        // hours.
        return u.StartsWith("sek") ? TimeSpan.FromSeconds(n) : u.StartsWith("min") ? TimeSpan.FromMinutes(n)
            : u.StartsWith("tag") ? TimeSpan.FromDays(n) : TimeSpan.FromHours(n);
    }

    /// <summary>Fälligkeit als kurzer deutscher Text: „jetzt“, „in 5 Min.“, „vor 10 Min.“, „heute 14:30“,
    /// „morgen 09:00“, „gestern 09:00“, „Fr 18:00“, „24.12. 18:00“.</summary>
    public static string When(DateTime due, DateTime now)
    {
        var diff = due - now;
        // Under one minute either way reads "jetzt"; within an hour, future minutes round up and
        // past ones down, so 4.2 minutes gives "in 5 Min." and −10.7 gives "vor 10 Min.".
        if (Math.Abs(diff.TotalMinutes) < 1) return "jetzt";
        if (Math.Abs(diff.TotalMinutes) < 60)
            return diff > TimeSpan.Zero ? $"in {Math.Ceiling(diff.TotalMinutes):0} Min." : $"vor {Math.Floor(-diff.TotalMinutes):0} Min.";
        // Further out, the calendar-day difference decides: 2 to 6 days ahead shows the weekday
        // abbreviation, anything else shows dd.MM.
        int days = (due.Date - now.Date).Days;
        string clock = due.ToString("HH:mm", CultureInfo.InvariantCulture);
        return days switch
        {
            0 => "heute " + clock,
            1 => "morgen " + clock,
            -1 => "gestern " + clock,
            > 1 and < 7 => s_short[(int)due.DayOfWeek] + " " + clock,
            _ => due.ToString("dd.MM.", CultureInfo.InvariantCulture) + " " + clock,
        };
    }
}
