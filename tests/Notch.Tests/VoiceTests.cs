/*
 * Checks the German text understanding behind voice and typed commands against one fixed
 * afternoon: VoiceIntents.Resolve maps phrases to intent kinds with their arguments, Calculator
 * evaluates and formats spoken arithmetic, and CommandParser reads timers, reminders, notes and
 * due-time phrases. The VoiceService test saves a profile, loads it into a second instance, and
 * confirms nothing starts without model files. Learned wake forms live in the static
 * VoiceEngine.LearnedForms, so forms added here stay for later tests in the same process.
 */
using Notch.Core;
using Notch.Voice;
using Xunit;

namespace Notch.Tests;

public class VoiceTests
{
    /// <summary>
    /// All relative dates below are traced from 15:00 on 14 March 2025.
    /// </summary>
    private static readonly DateTime s_now = new(2025, 3, 14, 15, 0, 0); // ein Freitag

    [Theory]
    [InlineData("Pause", IntentKind.Pause)]
    [InlineData("Nächstes Lied", IntentKind.Next)]
    [InlineData("Timer 5 Minuten", IntentKind.Timer)]
    [InlineData("Stopp den Timer", IntentKind.CancelTimer)]
    [InlineData("Schick den Screenshot aufs Handy", IntentKind.SendScreenshot)]
    [InlineData("Schick das an mein Handy", IntentKind.SendShelf)]
    [InlineData("Sortiere meinen Ordner", IntentKind.SortFolder)]
    [InlineData("Mach die Sortierung rückgängig", IntentKind.UndoSort)]
    [InlineData("Was ist 12 mal 7", IntentKind.Calculate)]
    [InlineData("Schick mir die Einkaufsliste", IntentKind.ListSend)]
    [InlineData("Zeig meine Erinnerungen", IntentKind.OpenNotes)]
    [InlineData("Warum ist der Himmel blau", IntentKind.Question)]
    [InlineData("Stopp den Wecker", IntentKind.CancelTimer)]
    [InlineData("Mach lauter", IntentKind.VolumeUp)]
    [InlineData("Mach eine Pause", IntentKind.Pause)]
    [InlineData("Erinnere mich in 20 Minuten an das nächste Meeting", IntentKind.Reminder)]
    public void TypedCommandResolvesToTheKindItsHandlerServes(string text, IntentKind kind)
    {
        // Only Kind is checked; Stopp den Wecker cancels like Stopp den Timer, and Mach eine Pause
        // is a media pause.
        Assert.Equal(kind, VoiceIntents.Resolve(text, s_now).Kind);
    }

    [Fact]
    public void IntentsCarryTheirArguments()
    {
        // The number word fünf is read as 5.
        Assert.Equal(TimeSpan.FromMinutes(5), VoiceIntents.Resolve("Stell einen Timer auf fünf Minuten", s_now).Duration);
        Assert.Equal(30, VoiceIntents.Resolve("Lautstärke auf 30", s_now).Value);
        // The question lead-in and the trailing question mark are removed, leaving only the
        // expression.
        Assert.Equal("12 mal 7", VoiceIntents.Resolve("Was ist 12 mal 7?", s_now).Text);
        var remind = VoiceIntents.Resolve("Erinnere mich in 20 Minuten an die Wäsche", s_now);
        // The text after an is kept and capitalised; Due is 15:20, 20 minutes after s_now.
        Assert.Equal((IntentKind.Reminder, "Die Wäsche", s_now.AddMinutes(20)), (remind.Kind, remind.Text, remind.Due));
        // „die Liste“: gezeigt wird die Liste, auf die geschrieben wird
        Assert.Equal(("Einkaufsliste", "Einkaufsliste"), (VoiceIntents.Resolve("Schreib Milch auf die Liste", s_now).List, VoiceIntents.Resolve("Zeig die Liste", s_now).List));
        var note = VoiceIntents.Resolve("Merk dir dass der Ersatzschlüssel beim Nachbarn liegt", s_now);
        // The lead-in Merk dir dass is dropped and the rest capitalised.
        Assert.Equal((IntentKind.Note, "Der Ersatzschlüssel beim Nachbarn liegt"), (note.Kind, note.Text));
        // Ab FirstSkill führt ProcessTextAsync die Absicht über ein Werkzeug aus, Fragen gehen an das Sprachmodell
        Assert.True(IntentKind.Calc >= IntentKind.FirstSkill && IntentKind.AskAi < IntentKind.FirstSkill);
    }

    [Theory]
    [InlineData("Was ist 12 mal 7", "84")]
    [InlineData("1.000 geteilt durch 8", "125")]
    [InlineData("10 Prozent von 300", "30")]
    [InlineData("Wurzel aus 2", "1,4142")]
    [InlineData("(2 + 3) hoch 2 minus 1,5", "23,5")]
    [InlineData("1234 mal 1000", "1.234.000")]
    public void CalculatorComputesSpokenGermanArithmetic(string spoken, string expected)
    {
        // Only the question lead-in is removed; the spoken operators stay for TryEvaluate.
        Assert.True(Calculator.TryEvaluate(spoken.Replace("Was ist ", ""), out double v));
        // German formatting: comma for decimals, dots for thousands, and the square root of 2
        // appears with four decimals.
        Assert.Equal(expected, Calculator.Format(v));
    }

    [Theory]
    [InlineData("12 mal")]
    [InlineData("(3 plus 4")]
    [InlineData("5 geteilt durch 0")]
    [InlineData("Wurzel aus minus 4")]
    [InlineData("wie geht es dir")]
    public void CalculatorRefusesMalformedExpressions(string spoken)
    {
        // Each case fails differently: a dangling operator, an unclosed bracket, division by zero,
        // a negative square root and plain words.
        Assert.False(Calculator.TryEvaluate(spoken, out _));
    }

    [Fact]
    public void CommandParserReadsTimersRemindersAndNotes()
    {
        var timer = CommandParser.Parse("Timer 5 Minuten", s_now);
        Assert.Equal((CommandKind.Timer, TimeSpan.FromMinutes(5)), (timer.Kind, timer.Duration));
        // A half hour is read as 30 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), CommandParser.Parse("in einer halben Stunde", s_now).Duration);
        // Fokus alone gives 25 minutes; the is var pattern always matches and only unpacks the
        // tuple.
        Assert.Equal((CommandKind.Focus, TimeSpan.FromMinutes(25)), (CommandParser.Parse("Fokus", s_now) is var f ? (f.Kind, f.Duration) : default));

        var dentist = CommandParser.Parse("Erinnere mich morgen um 9 an den Zahnarzt", s_now);
        // morgen from Friday 14 March gives Saturday 15 March at 9:00.
        Assert.Equal((CommandKind.Reminder, "Den Zahnarzt", new DateTime(2025, 3, 15, 9, 0, 0)), (dentist.Kind, dentist.Text, dentist.Due));
        // Eine heute schon vergangene Uhrzeit meint morgen, ein Wochentag den nächsten
        Assert.Equal(new DateTime(2025, 3, 15, 8, 30, 0), CommandParser.Parse("Bäcker um 8:30 Uhr", s_now).Due);
        // From Friday 14 March the next Monday is 17 March.
        Assert.Equal(new DateTime(2025, 3, 17, 10, 0, 0), CommandParser.Parse("am Montag um 10 Uhr Müll rausstellen", s_now).Due);

        var note = CommandParser.Parse("Milch kaufen", s_now);
        // Without time words the text becomes a note with no due date.
        Assert.Equal((CommandKind.Note, "Milch kaufen", (DateTime?)null), (note.Kind, note.Text, note.Due));
    }

    [Fact]
    public void TypedCommandsReadNumberWordsAndDatesAndLeaveQuestionsToTheModel()
    {
        var timer = CommandParser.Parse("Timer fünf Minuten", s_now);
        Assert.Equal((CommandKind.Timer, TimeSpan.FromMinutes(5)), (timer.Kind, timer.Duration));
        var tea = CommandParser.Parse("Erinnere mich in zehn Minuten an Tee", s_now);
        // zehn is read as 10, so the reminder is due at 15:10.
        Assert.Equal((CommandKind.Reminder, "Tee", s_now.AddMinutes(10)), (tea.Kind, tea.Text, tea.Due));

        var gifts = CommandParser.Parse("Erinnere mich am 24.12. um 18 Uhr an die Geschenke", s_now);
        // A day.month date without a year stays in this year while it is still ahead.
        Assert.Equal((CommandKind.Reminder, "Die Geschenke", new DateTime(2025, 12, 24, 18, 0, 0)), (gifts.Kind, gifts.Text, gifts.Due));
        // Without a time of day the reminder is due at 9:00.
        Assert.Equal(new DateTime(2026, 3, 1, 9, 0, 0), CommandParser.Parse("Erinnere mich am 1.3. an die Steuer", s_now).Due);   // schon vorbei: nächstes Jahr

        // Eine Frage wird keine Erinnerung: ProcessTextAsync gibt sie dem Sprachmodell
        Assert.Equal(IntentKind.Question, VoiceIntents.Resolve("Wer hat heute Geburtstag?", s_now).Kind);
        // CommandParser alone would store this question as a note, so the intent check has to run
        // first.
        Assert.Equal(CommandKind.Note, CommandParser.Parse("Wer hat heute Geburtstag?", s_now).Kind);
    }

    [Theory]
    [InlineData(20, "in 20 Min.")]
    [InlineData(-10, "vor 10 Min.")]
    [InlineData(120, "heute 17:00")]
    [InlineData(18 * 60, "morgen 09:00")]
    [InlineData(-24 * 60, "gestern 15:00")]
    [InlineData(3 * 24 * 60, "Mo 15:00")]
    [InlineData(30 * 24 * 60, "13.04. 15:00")]
    public void WhenTellsTheDueTimeInGerman(int minutes, string expected)
    {
        // From Friday 15:00: +120 min is 17:00 today, +18 h is Saturday 09:00, +3 days is Monday,
        // +30 days is 13 April, which gets a full date.
        Assert.Equal(expected, CommandParser.When(s_now.AddMinutes(minutes), s_now));
    }

    [Fact]
    public void VoiceProfileIsSavedAndLoadedAndTheServiceRunsWithoutModels()
    {
        var voice = new VoiceService(null!);
        voice.Profile.Owner = [0.6f, 0.8f];
        voice.Profile.Threshold = 0.5f;
        voice.Profile.Accurate = false;
        voice.Profile.WakeForms.Add("Motschi");
        // Save persists the profile so that a new VoiceService reads it back in its constructor.
        voice.Save();

        var loaded = new VoiceService(null!).Profile;
        Assert.Equal([0.6f, 0.8f], loaded.Owner!);
        Assert.Equal((0.5f, false), (loaded.Threshold, loaded.Accurate));
        // After saving and loading, the form is in the static LearnedForms and counts as a wake
        // word.
        Assert.Contains("Motschi", VoiceEngine.LearnedForms);
        Assert.True(VoiceEngine.HasWakeWord("Motschi, wie spät ist es"));

        // Ohne Assets/Voice startet nichts, und ein Einlernen endet ohne Profiländerung
        Assert.False(VoiceService.ModelsPresent);
        Assert.False(voice.Start());
        voice.BeginEnroll((_, _) => { });
        // Three blank recordings with transcripts still end the enrolment with (false, 0f) and
        // leave the profile unchanged.
        Assert.Equal((false, 0f), voice.FinishEnroll([new float[16000], new float[16000], new float[16000]], ["Mochi", "Mochi", "Mochi"]));
        Assert.False(voice.Running);
    }

    [Fact]
    public void LearnedWakeFormIsFoundAndStrippedAfterAGreeting()
    {
        // LearnedForms is static, so this form stays registered for later tests in the process.
        VoiceEngine.LearnedForms.Add("Nochi");
        // The greeting Hey, the form and the comma are removed and the remainder capitalised.
        Assert.Equal("Wie spät ist es", VoiceEngine.StripWakeWord("Hey Nochi, wie spät ist es"));
    }
}
