/*
 * Declares the voice intent kinds. Each alias member takes the value of a base member, so
 * MusicPause equals Pause and the two compare equal. FirstSkill equals Weather, and because values
 * rise in declaration order, every member from Weather onward compares at or above it.
 */
using System.Threading;
using SherpaOnnx;

namespace Notch.Voice;

public enum IntentKind
{
    Timer, Focus, Reminder, Note, Pause, Play, Next, Previous,
    VolumeUp, VolumeDown, VolumeSet, Mute, Time, Date, SendScreenshot, SendShelf, SendClipboard, CancelTimer,
    ShowList, OpenTwitch, SortFolder, UndoSort, ColorPicker, Question, Weather, OpenApp, WebSearch, Spotify, Calculate, Battery, LockScreen, ListAdd, ListRemove, ListRead, ListSend,
    NoteRead, OpenNotes,

    // Zweitnamen, unter denen VoiceIntents.Resolve die Absichten liefert, die HandleVoice/TrySkillAsync bedienen
    MusicPause = Pause, MusicContinue = Play, MusicNext = Next, MusicPrevious = Previous, MusicVolume = VolumeSet,
    Screenshot = SendScreenshot, Send = SendShelf, Clipboard = SendClipboard, TimerControl = CancelTimer,
    ColorPick = ColorPicker, Organize = SortFolder, UndoOrganize = UndoSort, OpenUrl = OpenTwitch, Recall = OpenNotes,
    SpotifyPlay = Spotify, Calc = Calculate, SendList = ListSend, ReadNotes = NoteRead, AskAi = Question,
    // ab Weather führt ein Werkzeug die Absicht aus
    FirstSkill = Weather,
}
