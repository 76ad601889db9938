namespace Notch.Transfer;

public sealed record ClipPullRequest(string Id);
