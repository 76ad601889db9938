/*
 * Maps one line of transcribed German speech to an Intent without a language model, using
 * regular-expression rules checked in a fixed order. Resolve first normalizes the text: number
 * words become digits and a misheard umlaut spelling is corrected. It keeps a case-preserving copy
 * s for extracting item and query text and a lowercase copy l for keyword tests, then returns on
 * the first rule that hits. Duration and its generated pattern extract time spans for timers and
 * focus sessions, CommandParser decides reminders at the end, and anything unmatched goes to
 * AskAi, so reordering rules changes which intent wins for overlapping phrases.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Notch.Core;

namespace Notch.Voice;

/// <summary>
/// Spracherkennung für den Offline-Modus (kein Sprachmodell vorhanden).
/// Wichtig: Spracheingabe kommt als reiner Text an — wir interpretieren nur die Absicht.
/// </summary>
public static partial class VoiceIntents
{
    /// <summary>„drei“→"3"</summary>
    private static readonly Dictionary<string, int> s_words = new(StringComparer.OrdinalIgnoreCase)
    { ["eins"]=1, ["eine"]=1, ["einen"]=1, ["zwei"]=2, ["drei"]=3, ["vier"]=4, ["fünf"]=5, ["sechs"]=6, ["sieben"]=7,
      ["acht"]=8, ["neun"]=9, ["zehn"]=10, ["elf"]=11, ["zwölf"]=12, ["fünfzehn"]=15, ["zwanzig"]=20, ["dreißig"]=30,
      ["vierzig"]=40, ["fünfzig"]=50, ["sechzig"]=60, ["neunzig"]=90, ["hundert"]=100 };

    /// <summary>
    /// Replaces each whole letter run found in s_words by its digits, so "stell fünf minuten"
    /// becomes "stell 5 minuten"; forms starting with "ein" stay words so the duration pattern can
    /// still read "eine minute", and words missing from the table, such as compound numbers, pass
    /// unchanged.
    /// </summary>
    internal static string Digits(string t) => Regex.Replace(t, @"\b(\p{L}+)\b",
        m => s_words.TryGetValue(m.Value, out var v) && !m.Value.StartsWith("ein", StringComparison.OrdinalIgnoreCase) ? v.ToString() : m.Value);

    public static Intent Resolve(string spoken, DateTime now)
    {
        // Only the ends are trimmed and any trailing run of '.', '!' or '?' is removed, so
        // patterns anchored with $ still match dictated sentences.
        string trimmed = spoken.Trim().TrimEnd('.', '!', '?');
        // Whisper versteht Umlaute falsch: „Märk“/„Närk“ ist gemeint als „Merk“.
        string s = Regex.Replace(Digits(trimmed), @"\b[MmNn]ärk", "Merk");
        // Lowercase copy for keyword checks; rules that capture user text match against s instead,
        // so item names and search terms keep their casing.
        string l = s.ToLowerInvariant().Replace("märk", "merk").Replace("märke", "merke");   // Umlaute kommen falsch geschrieben

        // ===== Listen (muss vor den generischen Regeln stehen) =====
        // „Schick mir die Einkaufsliste“ — muss vor dem allgemeinen Senden stehen
        var sendList = Regex.Match(s, @"^(?:bitte\s+)?(?:schick|send)\w*\s+(?:mir\s+)?(?:die|meine)\s+([\p{L}-]*liste|to-?dos?|einkäufe|einkaufszettel)", RegexOptions.IgnoreCase);
        // Example: "Bitte schick mir die Einkaufsliste" yields SendList with empty text and the
        // normalized list name; without this early return the generic send branch below would
        // produce a plain Send.
        if (sendList.Success) return new Intent(IntentKind.SendList, "", List: Memory.NormalizeList(sendList.Groups[1].Value));
        // „Entferne Kartoffeln von der einkaufsliste“ — Absicht vor dem Hinzufügen (das sonst übersieht „von der Einkaufsliste")
        var remList = Regex.Match(s, @"^(?:bitte\s+)?(?:lösch|entfern|streich|nimm)\w*\s+(.+?)\s+(?:von|aus)\s+(?:der|meiner|die|meine|den|dem)\s+([\p{L}-]*liste|to-?dos?|einkäufe|einkaufszettel)(?:\s+runter|\s+weg)?$", RegexOptions.IgnoreCase);
        // Example: "Streich Milch aus meiner Einkaufsliste runter" gives ListRemove with item
        // "Milch"; the whole sentence must match because of the $ anchor.
        if (remList.Success) return new Intent(IntentKind.ListRemove, remList.Groups[1].Value.Trim(), List: Memory.NormalizeList(remList.Groups[2].Value));
        // „tu noch Eier auf die Einkaufsliste“ — ohne passendes Verb nur bei kurzen Sätzen (höchstens vier Wörter),
        // sonst würden Fragen und andere Befehle verschluckt.
        var addItem = Regex.Match(s, @"^(?:bitte\s+)?(?:(?:setz|schreib|pack|füg|tu|leg|notier|trag)\w*\s+)?(?:noch\s+)?(.+?)\s+(?:auf|zur|zu|in|an)\s+(?:die|der|meine|meiner|den|meinen)?\s*([\p{L}-]*liste|to-?dos?|einkäufe|einkaufszettel)(?:\s+hinzu|\s+dazu|\s+drauf|\s+ein)?$", RegexOptions.IgnoreCase);
        // The item is rejected when it starts with a question or command word, so "was steht auf
        // der Einkaufsliste" falls through to ShowList; without a leading verb, the captured item
        // itself must have at most four space-separated words.
        if (addItem.Success && !Regex.IsMatch(addItem.Groups[1].Value, @"^(was|wie|wo|zeig|lies|erinner\w*|merk\w*|stell\w*|schick\w*|send\w*)\b", RegexOptions.IgnoreCase)
            && (Regex.IsMatch(s, @"^(?:bitte\s+)?(?:setz|schreib|pack|füg|tu|leg|notier|trag)", RegexOptions.IgnoreCase) || addItem.Groups[1].Value.Split(' ').Length <= 4))
            return new Intent(IntentKind.ListAdd, addItem.Groups[1].Value.Trim(), List: Memory.NormalizeList(addItem.Groups[2].Value));
        // „was steht in der Einkaufsliste“ / „zeig die einkaufsliste“
        var showList = Regex.Match(l, @"(?:was\s+steht|was\s+ist|was\s+hab\s+ich|was\s+brauch\s+ich)\s+(?:alles\s+|noch\s+)?(?:auf|in)\s+(?:der|meiner)\s+([\p{L}-]*liste|to-?dos?|einkäufe|einkaufszettel)");
        // Unanchored, so filler words before "was steht ..." are allowed; the openList rule below
        // is anchored to the start instead.
        if (showList.Success) return new Intent(IntentKind.ShowList, List: Memory.NormalizeList(showList.Groups[1].Value));
        var openList = Regex.Match(l, @"^(?:bitte\s+)?(?:zeig|lies)\w*\s+(?:mir\s+)?(?:die|meine)\s+([\p{L}-]*liste|to-?dos?|einkäufe|einkaufszettel)");
        if (openList.Success) return new Intent(IntentKind.ShowList, List: Memory.NormalizeList(openList.Groups[1].Value));

        // Checked before the later Recall rule, whose bare "zeig" would otherwise catch "zeig mir
        // die letzte notiz".
        if (Regex.IsMatch(l, @"(?:lies|zeig|sag)\w*\s+(?:mir\s+)?(?:meine\s+|die\s+)?(?:letzte|neueste|jüngste)\s+notiz|was\s+(?:war|ist)\s+meine\s+letzte\s+notiz"))
            return new Intent(IntentKind.ReadNotes);
        // Only an utterance that is exactly such a phrase, e.g. "zeig mir meine notizen", opens
        // the notes; longer sentences go on to later rules.
        if (Regex.IsMatch(l, @"^(?:bitte\s+)?(?:öffne|zeig|zeige)\w*\s+(?:mir\s+)?(?:meine\s+|die\s+)?notizen$|^notizen\s+öffnen$"))
            return new Intent(IntentKind.OpenNotes);
        // ===== Computer steuern (vor allem anderen — bevor explizite Musik-Befehle greifen) =====
        if (Regex.IsMatch(l, @"\b(farb)?pipette\b|farbe\s+(auswählen|aufnehmen|picken|bestimmen)|welche farbe ist (das|hier)|farbwähler|kontrast prüfen")) return new Intent(IntentKind.ColorPick);
        // Undo comes before Organize because "sortierung rückgängig" also contains the sortier
        // keyword.
        if (Regex.IsMatch(l, @"sortier\w*.*(zurück|rückgängig)|räum\w*.*rückgängig")) return new Intent(IntentKind.UndoOrganize);
        if (Regex.IsMatch(l, @"\b(sortier\w*|aufräum\w*|ordentlich machen)\b") || Regex.IsMatch(l, @"räum\w*.*(ordner|datei|auf)"))
            return new Intent(IntentKind.Organize);
        // Needs "twitch" plus an opening or search verb; text after "such(e) (nach)" in s becomes
        // the intent text, otherwise the text is empty.
        if (Regex.IsMatch(l, @"\btwitch\b") && Regex.IsMatch(l, @"\b(öffne|öffnen|such\w*|starte|geh)\b")) { var m = Regex.Match(s, @"(?:suche?\s+(?:nach\s+)?|such\s+nach\s+)(.+)$", RegexOptions.IgnoreCase); return new Intent(IntentKind.OpenUrl, m.Success ? m.Groups[1].Value.Trim() : ""); }
        var spotPlay = Regex.Match(s, @"^(?:spiel\w*|hör\w*)\s+(.+?)\s+(?:auf|bei|in|über)\s+spotify$", RegexOptions.IgnoreCase);
        if (spotPlay.Success) return new Intent(IntentKind.SpotifyPlay, spotPlay.Groups[1].Value.Trim());
        // Example: "such auf youtube nach Katzenvideos" gives WebSearch "Katzenvideos" with Value
        // 1 from SiteId.
        var site = Regex.Match(s, @"(?:such\w*\s+)?(?:auf|bei|in)\s+(youtube|wikipedia|google)\s+(?:nach\s+)?(.+)$", RegexOptions.IgnoreCase);
        if (site.Success) return new Intent(IntentKind.WebSearch, site.Groups[2].Value.Trim(), Value: SiteId(site.Groups[1].Value));
        var goog = Regex.Match(s, @"^(?:google|googel|such\w*\s+(?:im internet|im web|online)\s+nach|such\w*\s+nach)\s+(.+)$", RegexOptions.IgnoreCase);
        if (goog.Success) return new Intent(IntentKind.WebSearch, goog.Groups[1].Value.Trim());
        // Broad rule: any utterance starting with öffne, starte or mach becomes OpenApp unless the
        // captured rest contains one of the excluded words, which lets "mach lauter" reach
        // VolumeUp; a trailing " an" or " auf" is dropped, so "mach Spotify an" gives "Spotify".
        var openApp = Regex.Match(s, @"^(?:bitte\s+)?(?:öffne|öffnen|starte|start|mach)\s+(?:mir\s+)?(?:mal\s+)?(?:die\s+app\s+|das\s+programm\s+)?(.+?)(?:\s+auf|\s+an)?$", RegexOptions.IgnoreCase);
        if (openApp.Success && !Regex.IsMatch(openApp.Groups[1].Value, @"\b(timer|erinnerung|ordner|musik|lauter|leiser|pause|stumm)\b", RegexOptions.IgnoreCase))
            return new Intent(IntentKind.OpenApp, openApp.Groups[1].Value.Trim());
        if (Regex.IsMatch(l, @"sperr\w*\s+(?:den\s+|meinen\s+)?(bildschirm|pc|computer|laptop|rechner)|(bildschirm|pc|computer|laptop)\s+sperren"))
            return new Intent(IntentKind.LockScreen);
        if (Regex.IsMatch(l, @"\b(akku|batterie)\b") && Regex.IsMatch(l, @"wie|voll|stand|prozent|lange|leer|noch"))
            return new Intent(IntentKind.Battery);
        var calcAsk = Regex.Match(s, @"^(?:was ist|was sind|wie ?viel ist|wie ?viel sind|rechne|berechne|was gibt)\s+(.+)$", RegexOptions.IgnoreCase);
        // Fires only when Calculator.TryEvaluate accepts the captured expression; otherwise "was
        // ist ..." continues to later rules and may end at AskAi.
        if (calcAsk.Success && Calculator.TryEvaluate(calcAsk.Groups[1].Value, out _)) return new Intent(IntentKind.Calc, calcAsk.Groups[1].Value);
        // Weather carries the full normalized sentence as its text.
        if (Regex.IsMatch(l, @"wetter|regnet|regen\b|regenschirm|\bschirm\b|jacke|schnee|gewitter|sonnig|wie (warm|kalt|heiß)|temperatur|grad (draußen|heute|morgen)|wird es (warm|kalt|heiß)")) return new Intent(IntentKind.Weather, s);

        // ===== Musik / Mediensteuerung (explizit — vor allem anderen abfangen) =====
        if (Regex.IsMatch(l, @"\b(pause|stopp?|anhalten|halt an)\b") && !Regex.IsMatch(l, @"timer|wecker|stoppuhr|countdown"))
            return new Intent(IntentKind.MusicPause);
        // "nächste" alone counts only as the whole utterance; otherwise a following lied, song or
        // titel is required.
        if (Regex.IsMatch(l, @"\b(^nächste[sn]?$|nächste[sn]?\s+(lied|song|titel)|weiter\w*\s+(lied|song|titel)|überspring\w*|skip)\b"))
            return new Intent(IntentKind.MusicNext);
        // A bare "zurück" anywhere triggers this; sorting-undo phrases were already caught
        // earlier.
        if (Regex.IsMatch(l, @"\b(vorherige[sn]?|letzte[sn]? (lied|song|titel)|zurück)\b"))
            return new Intent(IntentKind.MusicPrevious);
        // Anchored at the start; "spiel X auf spotify" was already taken by SpotifyPlay.
        if (Regex.IsMatch(l, @"^(spiel|play|weiter|fortsetzen|musik an)\b"))
            return new Intent(IntentKind.MusicContinue);
        var vol = Regex.Match(l, @"lautstärke\s*(?:auf\s*)?(\d{1,3})");
        // Example: "lautstärke auf zwanzig" becomes "lautstärke auf 20" through Digits and yields
        // 20; "lautstärke 150" is clamped to 100.
        if (vol.Success) return new Intent(IntentKind.MusicVolume, Value: Math.Clamp(int.Parse(vol.Groups[1].Value), 0, 100));
        if (Regex.IsMatch(l, @"\b(lauter)\b")) return new Intent(IntentKind.VolumeUp);
        if (Regex.IsMatch(l, @"\b(leiser)\b")) return new Intent(IntentKind.VolumeDown);
        if (Regex.IsMatch(l, @"\b(stumm|mute|ton aus)\b")) return new Intent(IntentKind.Mute);

        // ===== Zeit & Datum =====
        if (Regex.IsMatch(l, @"wie spät|uhrzeit|wieviel uhr|wie viel uhr")) return new Intent(IntentKind.Time);
        if (Regex.IsMatch(l, @"welcher tag|welches datum|der wievielte|welchen tag")) return new Intent(IntentKind.Date);

        // ===== Stoppen / Abbrechen (muss vor Timer-Start kommen) =====
        if (Regex.IsMatch(l, @"timer|wecker|stoppuhr|countdown") && Regex.IsMatch(l, @"\b(stopp|abbrechen|lösch|aus)\w*"))
            return new Intent(IntentKind.TimerControl);

        // ===== Timer =====
        var dur = Duration(l);
        // Example: "stell einen timer auf fünf minuten" becomes "... 5 minuten" and Duration
        // returns 5 minutes; sentences containing "erinner" are left for CommandParser as
        // reminders.
        if (dur != null && Regex.IsMatch(l, @"timer|wecker|stoppuhr|countdown|stell|in \d") && !Regex.IsMatch(l, @"erinner"))
            return new Intent(IntentKind.Timer, Duration: dur);
        // "fokus 50 minuten" has no timer word, "stell" or "in" plus digit, so it lands here with
        // 50 minutes; with no span found it defaults to 25 minutes.
        if (Regex.IsMatch(l, @"\b(fokus|focus|konzentr\w*|pomodoro)\b"))
            return new Intent(IntentKind.Focus, Duration: dur ?? TimeSpan.FromMinutes(25));

        // ===== Senden / Teilen =====
        if (Regex.IsMatch(l, @"\b(schick|send|übertrag|teil)\w*"))
        {
            // Within the send branch, screenshot words win over clipboard words, and anything else
            // is a generic Send.
            if (Regex.IsMatch(l, @"screenshot|bildschirmfoto|foto|bild")) return new Intent(IntentKind.Screenshot);
            if (Regex.IsMatch(l, @"link|zwischenablage|kopiert")) return new Intent(IntentKind.Clipboard);
            return new Intent(IntentKind.Send);
        }

        // ===== Erinnerung / Notiz =====
        if (Regex.IsMatch(l, @"(was steht an|meine (erinnerungen|notizen|liste)|was hab ich|zeig)")) return new Intent(IntentKind.Recall);

        // Wird ausdrücklich „merk dir/merk mir“ gesagt oder fängt es mit „erinnere“ an → Notiz, mit Zeitangabe → Erinnerung
        var pre = Regex.Match(s, @"^(?:bitte\s+)?(?:merk|merke|notier|notiere|schreib|speicher)\w*\s+(?:dir\s+|mir\s+)?(?:auf\s*:?\s*)?(?:dass\s+|das\s+|:\s*)?", RegexOptions.IgnoreCase);
        // pre strips leading phrases such as "Merk dir dass ", so CommandParser receives "ich
        // Milch kaufen muss" together with now.
        var body = CommandParser.Parse(pre.Success ? s[pre.Length..] : s, now);
        // A reminder is returned only when CommandParser reports one, using its text and due time.
        if (body.Kind == CommandKind.Reminder) return new Intent(IntentKind.Reminder, body.Text, Due: body.Due);
        // Without a due time, an explicit note prefix or a leading "erinner" yields a Note; the
        // "Merk" rewrite of misheard forms earlier lets those prefixes match.
        if (pre.Success || Regex.IsMatch(l, @"^erinner")) return new Intent(IntentKind.Note, body.Text);

        // Fallback: the normalized sentence is passed on unchanged.
        return new Intent(IntentKind.AskAi, s);
    }

    /// <summary>
    /// Google and any other site map to 0.
    /// </summary>
    static int SiteId(string s) => s.ToLowerInvariant() switch { "youtube" => 1, "wikipedia" => 2, _ => 0 };

    /// <summary>
    /// Groups 1 and 2 catch numeric spans like "1,5 stunden" or "90 sek", groups 3 and 4 word forms
    /// like "eine minute" or "halbe stunde"; the leftmost match in the text wins.
    /// </summary>
    [GeneratedRegex(@"(\d{1,3}(?:[.,]\d)?)\s*(sekunden|sek|minuten|minute|min|stunden|stunde|std)\b|(eine?n?|halbe?)\s+(minute|stunde)", RegexOptions.IgnoreCase)]
    private static partial Regex DurRx();

    private static TimeSpan? Duration(string l)
    {
        var m = DurRx().Match(l);
        if (!m.Success) return null;
        // Word form: a "halb" prefix means 0.5, otherwise 1; "eine halbe stunde" matches at "halbe
        // stunde" and gives 30 minutes.
        if (m.Groups[3].Success)
        {
            double h = m.Groups[3].Value.StartsWith("halb") ? 0.5 : 1;
            return m.Groups[4].Value.StartsWith("stunde") ? TimeSpan.FromHours(h) : TimeSpan.FromMinutes(h);
        }
        // The comma is replaced so "1,5" parses as 1.5 under the invariant culture.
        var n = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        var u = m.Groups[2].Value;
        // The unit is picked by prefix: "sek" means seconds, "st" (stunde, stunden, std) means
        // hours, and the min forms mean minutes; "1,5 std" gives 90 minutes.
        return u.StartsWith("sek") ? TimeSpan.FromSeconds(n) : u.StartsWith("st") ? TimeSpan.FromHours(n) : TimeSpan.FromMinutes(n);
    }
}
