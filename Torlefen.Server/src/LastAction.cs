namespace Torlefen.Server;

/// <summary>One of the last things the bot did: when, in words, and what.</summary>
internal sealed record LastAction(string When, string Text);
