namespace Torlefen.Server;

/// <summary>
/// A resource of the machine: its name, the amount used, the total it is taken from (none for
/// the processor) and the share used, from 0 to 1, for the bar.
/// </summary>
internal sealed record HostResource(string Label, string Value, string? Of, decimal Share);
