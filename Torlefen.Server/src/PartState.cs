namespace Torlefen.Server;

/// <summary>How one part of the system is doing: working, worth a look, or off.</summary>
internal enum PartState { Ok, Warn, Off }
