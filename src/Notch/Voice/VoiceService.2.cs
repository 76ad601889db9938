using System.Threading;
using SherpaOnnx;

namespace Notch.Voice;

public enum IntentKind
{
    Timer, Focus, Reminder, Note, Pause, Play, Next, Previous,
    VolumeUp, VolumeDown, VolumeSet, Mute, Time, Date, SendScreenshot, SendShelf, SendClipboard, CancelTimer,
    ShowList, OpenTwitch, SortFolder, UndoSort, ColorPicker, Question, Weather, OpenApp, WebSearch, Spotify, Calculate, Battery, LockScreen, ListAdd, ListRemove, ListRead, ListSend,
    NoteRead, OpenNotes,
}
