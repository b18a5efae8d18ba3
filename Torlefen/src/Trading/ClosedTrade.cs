using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

// What a trade ended with, as the wording speaks of it: the net result of the
// cycle closed at the exit, and how long it was held.
public sealed record ClosedTrade(decimal Result, int Days);
