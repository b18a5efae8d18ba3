namespace Torlefen.Server;

/// <summary>One part of the system, with a line saying how it is and its state.</summary>
internal sealed record SystemPart(string Name, string Detail, PartState State);
