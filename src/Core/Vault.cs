namespace Notch.Core;

public sealed class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string App { get; set; } = "";
    public List<string> Match { get; set; } = [];
    public string? Username { get; set; }
    public string Secret { get; set; } = "";
    public DateTime LastUsed { get; set; }
    public int UseCount { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
}
