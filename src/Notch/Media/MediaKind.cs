/*
 * Declares media kinds, where Other is an alias of Unknown.
 */
using System.Collections.Concurrent;
using Windows.Media.Control;

namespace Notch.Media;

internal enum MediaKind { Unknown, Other = Unknown, Music, Video }
