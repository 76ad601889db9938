using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Notch.Transfer;

/// <summary>Stand eines Versands über das LAN.</summary>
public enum SendStage { Connecting, WaitingForAccept, Sending, Done, Declined, Busy, Error, Cancelled }
