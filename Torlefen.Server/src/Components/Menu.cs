using System.Collections.Generic;
using System.Linq;

namespace Torlefen.Server.Components;

/// <summary>One entry of the navigation menu. <paramref name="Label"/> is
/// what the reader sees; <paramref name="Title"/> is the page's own heading;
/// the two differ only where a shorter name reads better, as on a phone.
/// Both are owned here so that the menu and every page draw them from
/// the same place.</summary>
internal sealed record MenuItem(string Path, string Label, string Icon, string Title);

/// <summary>The navigation, given one home: the links exist exactly once
/// and a page's title is found from its path.
///
/// The first row is the product's results, the second is what produces
/// them, and the third is everything around the product. Learning stays
/// with Strategies because a strategy is what gets learned from.</summary>
internal static class Menu
{
    /// <summary>
    /// Label and Title are the same for every entry here; only the phone bar's copies change a
    /// label.
    /// </summary>
    public static readonly MenuItem Overview = new("/", "Panoramica", "grid", "Panoramica");
    public static readonly MenuItem Accounts = new("/conti", "Conti e posizioni", "card", "Conti e posizioni");
    public static readonly MenuItem Trades = new("/operazioni", "Operazioni", "arrows", "Operazioni");
    public static readonly MenuItem Strategies = new("/strategie", "Strategie", "layers", "Strategie");
    public static readonly MenuItem News = new("/notizie", "Notizie e mercato", "news", "Notizie e mercato");
    public static readonly MenuItem Learning = new("/apprendimento", "Apprendimento", "network", "Apprendimento");
    public static readonly MenuItem Risk = new("/rischio", "Rischio", "shield", "Rischio");
    public static readonly MenuItem Journal = new("/diario", "Diario e sistema", "list", "Diario e sistema");
    public static readonly MenuItem Lab = new("/laboratorio", "Laboratorio", "flask", "Laboratorio");
    public static readonly MenuItem Settings = new("/impostazioni", "Impostazioni", "sliders", "Impostazioni");
    public static readonly MenuItem More = new("/altro", "Altro", "dots", "Altro");

    /// <summary>The sidebar and the tablet rail: every entry the product has.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<MenuItem>> Groups = new[]
    {
        new[] { Overview, Accounts, Trades },
        new[] { Strategies, News, Learning },
        new[] { Risk, Journal, Lab, Settings },
    };

    /// <summary>The phone bar: what is reached for while the bot is running.
    ///
    /// "Conti" and "Diario" are this bar's own labels rather than the
    /// product's; see <see cref="MenuItem"/>.</summary>
    public static readonly IReadOnlyList<MenuItem> Phone =
    [
        Overview,
        Accounts with { Label = "Conti" },
        Journal with { Label = "Diario" },
        Risk,
        More,
    ];

    /// <summary>The page's own heading, found by the same path the menu
    /// highlights — so the two cannot disagree about where a reader is.</summary>
    public static string Title(string path)
    {
        // More belongs to no group but has a page of its own. Phone entries are never searched, so
        // their shorter labels leave titles unchanged.
        var all = Groups.SelectMany(g => g).Append(More);
        // Every path starts with "/", so the root matches only exactly. Other entries match by
        // prefix, so a page below "/conti" takes its title. The first match in group order wins,
        // and an unknown path falls back to "Torlefen".
        return all.FirstOrDefault(i => i.Path is "/"
            ? path == "/"
            : path.StartsWith(i.Path, StringComparison.Ordinal))?.Title ?? "Torlefen";
    }
}
