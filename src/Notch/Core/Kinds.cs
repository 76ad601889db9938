/*
 * Declares plain enumerations for clip, command and conversion kinds, RGB persistence modes and
 * sound-effect identifiers.
 */
namespace Notch.Core;

public enum ClipKind { Link, Files }

public enum CommandKind { Note, Reminder, Timer, Focus }

public enum ConvertKind { None, Image, Audio, Video }

public enum RgbSaved { OnDevice, Automatic, OnlyWhileRunning }

public enum Sfx
{
    Open, Close, Tap, Toggle, Tick, Drop, Send, Success, Receive, Ask, Error, Hello,
    Charge, Unplug, Poke, Shot, Tab, Disconnect, Boop, Stretch, Giggle, Shy, Bonk, Land,
    Hup, Sigh, Click, Whirr, Dizzy, Hic, Listen, Yawn,
    Ambient, Warning, Copy,
}
