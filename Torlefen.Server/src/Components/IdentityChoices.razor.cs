/*
 * Explains why the engine stays off when the installation identity does not match, lists the
 * identities found, and offers the repair actions as plain HTML forms. The verdict and the two
 * identity records come from the Status parameter; the data folder, platform, database and time
 * zone come from the injected host's configuration. The actions appear only under Docker or when
 * Local is true; otherwise a lock notice replaces them. An empty database gets three forms
 * (restore a backup, import an archive, start over), and any other verdict gets the single form
 * that adopts the current database. Every form posts under /azioni/servizio with an antiforgery
 * token and an administrator password field.
 */
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Torlefen.Server.Components;

/// <summary>
/// The choices offered when the database's installation identity is <see cref="IdentityVerdict.EmptyDatabase"/>,
/// <see cref="IdentityVerdict.DifferentInstallation"/> or <see cref="IdentityVerdict.StaleDatabase"/>.
/// They are offered only under Docker or from the computer the host runs on; elsewhere the page
/// says so in one place.
/// </summary>
public class IdentityChoices : ComponentBase
{
    /// <summary>
    /// Both services are set by dependency injection before the first render; the clock gives the
    /// current time for the date formatting below and the host gives the configuration.
    /// </summary>
    [Inject] private IClock Clock { get; set; } = null!;
    [Inject] private TorlefenHost Host { get; set; } = null!;

    /// <summary>
    /// What the host read, taken from it rather than recomputed (see also
    /// <see cref="ServiceChoices"/>).
    /// </summary>
    [Parameter, EditorRequired]
    public HostStatus Status { get; set; } = null!;

    /// <summary>
    /// True when the page is reached from the computer the host runs on.
    /// </summary>
    [Parameter]
    public bool Local { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The verdict is read once and drives both the explanation paragraph and which forms
        // follow.
        IdentityVerdict verdict = Status.Identity.Verdict;
        DataDirectory data = Host.Config.Data;
        bool docker = Host.Config.Platform == PlatformKind.Docker;
        // Either condition is enough: under Docker the choices are offered from any computer,
        // otherwise only when Local is true.
        bool allowed = docker || Local;

        // Only the three verdicts named here add an explanation; any other verdict adds no
        // paragraph, and the facts below are rendered all the same.
        switch (verdict)
        {
            case IdentityVerdict.EmptyDatabase:
                builder.AddMarkupContent(0, "<p>Il database è vuoto, ma la cartella dei dati appartiene a un'installazione che esiste già. Il motore resta spento: se partisse, comincerebbe da zero e i conti risulterebbero diversi dal registro.</p>");
                break;
            case IdentityVerdict.DifferentInstallation:
                builder.AddMarkupContent(1, "<p>Il database appartiene a un'altra installazione di Torlefen. Il motore resta spento: due registri sugli stessi conti produrrebbero ordini doppi.</p>");
                break;
            case IdentityVerdict.StaleDatabase:
                builder.AddMarkupContent(2, "<p>È il database di questa installazione, ma una copia più vecchia: dopo l'ultimo ripristino o spostamento ne è nata una più recente. Il motore resta spento per non lavorare su dati superati.</p>");
                break;
        }

        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "facts");
        builder.AddMarkupContent(5, "<dt>Database</dt>");
        builder.OpenElement(6, "dd");
        // With no database configured the null-conditional yields null and the dd renders empty
        // instead of throwing.
        builder.AddContent(7, Host.Config.Db?.Describe());
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");
        builder.AddMarkupContent(9, "<dt>Cartella dei dati</dt>");
        builder.OpenElement(10, "dd");
        builder.AddContent(11, data.Root);
        builder.CloseElement();

        // The folder's identity file and the database's identity row are each optional; whichever
        // exists is listed, so when both are present the two can be compared side by side.
        if (Status.Identity.File is { } file)
        {
            builder.AddMarkupContent(12, "<dt>Installazione della cartella</dt>");
            builder.OpenElement(13, "dd");
            // Format D writes the GUID as 36 characters with hyphens, so the first 8 are its first
            // hex group: an id 1234abcd-… is shown as 1234abcd.
            builder.AddContent(14, file.InstallationId.ToString("D")[..8]);
            builder.AddContent(15, ", nata il ");
            // The date is formatted against the injected clock's current time and the configured
            // time zone, the same inputs used for the row's date and the backup dates below.
            builder.AddContent(16, Format.ShortDate(file.CreatedAt, Clock.UtcNow, Host.Config.TimeZone));
            builder.CloseElement();
        }

        if (Status.Identity.Row is { } row)
        {
            builder.AddMarkupContent(17, "<dt>Installazione del database</dt>");
            builder.OpenElement(18, "dd");
            builder.AddContent(19, row.Id.ToString("D")[..8]);
            builder.AddContent(20, ", nata il ");
            builder.AddContent(21, Format.ShortDate(row.CreatedAt, Clock.UtcNow, Host.Config.TimeZone));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n\r\n");
        builder.AddMarkupContent(23, "<p class=\"hint\">La soluzione più sicura spesso è correggere la configurazione perché punti al database giusto. Altrimenti scegli qui sotto. Dopo un ripristino o un'importazione il bot riparte protetto: \"Ferma tutto\" acceso finché non confermi.</p>");

        // The explanation, facts and hint above are rendered even when actions are not allowed;
        // only the forms are withheld, and the early return keeps out both the empty-database
        // forms and the adoption form.
        if (!allowed)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "notice notice-attention");
            builder.AddAttribute(26, "role", "status");
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "lock");
            builder.AddComponentParameter(29, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(30, "Queste scelte si fanno solo dal computer su cui gira Torlefen.");
            builder.CloseElement();
            return;
        }

        if (verdict == IdentityVerdict.EmptyDatabase)
        {
            // Backups and import folders are read from the data folder on each render that reaches
            // this point, so anything added to either folder shows up on the next page load.
            IReadOnlyList<BackupInfo> backups = new Db.Backups(data, Clock).List();
            IReadOnlyList<string> folders = ServiceChoices.ImportFolders(data);

            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "service-section");
            builder.AddMarkupContent(33, "<h2>Ripristina un salvataggio</h2>");

            // With no backups the page names the folder it looked in instead of drawing a form, so
            // a form with an empty select is never offered.
            if (backups.Count == 0)
            {
                builder.OpenElement(34, "p");
                builder.AddAttribute(35, "class", "hint");
                builder.AddContent(36, "Nessun salvataggio nella cartella ");
                builder.OpenElement(37, "code");
                builder.AddContent(38, data.Backups);
                builder.CloseElement();
                builder.AddContent(39, ".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(40, "form");
                builder.AddAttribute(41, "method", "post");
                builder.AddAttribute(42, "action", "/azioni/servizio/ripristina");
                builder.AddAttribute(43, "class", "form");
                builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(44);
                builder.CloseComponent();
                builder.AddMarkupContent(45, "\r\n                    ");
                builder.AddMarkupContent(46, "<label for=\"salvataggio\">Salvataggio</label>\r\n                    ");
                builder.OpenElement(47, "select");
                builder.AddAttribute(48, "id", "salvataggio");
                builder.AddAttribute(49, "name", "salvataggio");

                foreach (BackupInfo backup in backups)
                {
                    builder.OpenElement(50, "option");
                    // The option's value is the backup's Name, which the form posts as
                    // salvataggio; the visible text shows only the date and the reason.
                    builder.AddAttribute(51, "value", backup.Name);
                    builder.AddContent(52, Format.ShortDate(backup.TakenAt, Clock.UtcNow, Host.Config.TimeZone, time: true));
                    builder.AddMarkupContent(53, " · ");
                    builder.AddContent(54, backup.Reason);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(55, "\r\n                    ");
                // Each form carries its own AdminPassword component, told whether the platform is
                // Docker, because a browser submits only the inputs inside the form being sent.
                builder.OpenComponent<AdminPassword>(56);
                builder.AddComponentParameter(57, "Docker", docker);
                builder.CloseComponent();
                builder.AddMarkupContent(58, "\r\n                    ");
                builder.AddMarkupContent(59, "<button class=\"btn btn-primary\" type=\"submit\">Ripristina</button>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n        ");

            builder.OpenElement(61, "section");
            builder.AddAttribute(62, "class", "service-section");
            builder.AddMarkupContent(63, "<h2>Importa un archivio</h2>");

            // With no import folders the hint says where to put an exported archive's folder; the
            // page has to be reloaded because the list is read only while rendering.
            if (folders.Count == 0)
            {
                builder.OpenElement(64, "p");
                builder.AddAttribute(65, "class", "hint");
                builder.AddContent(66, "Metti la cartella di un archivio esportato (con il suo ");
                builder.AddMarkupContent(67, "<code>index.json</code>) dentro ");
                builder.OpenElement(68, "code");
                builder.AddContent(69, data.Import);
                builder.CloseElement();
                builder.AddContent(70, " e ricarica la pagina.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(71, "form");
                builder.AddAttribute(72, "method", "post");
                builder.AddAttribute(73, "action", "/azioni/servizio/importa");
                builder.AddAttribute(74, "class", "form");
                builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(75);
                builder.CloseComponent();
                builder.AddMarkupContent(76, "\r\n                    ");
                builder.AddMarkupContent(77, "<label for=\"archivio\">Archivio</label>\r\n                    ");
                builder.OpenElement(78, "select");
                builder.AddAttribute(79, "id", "archivio");
                builder.AddAttribute(80, "name", "archivio");

                foreach (string folder in folders)
                {
                    builder.OpenElement(81, "option");
                    // Only the last path segment is posted as archivio: a folder
                    // /data/import/archive-1 submits archive-1, and the same name is shown in the
                    // list.
                    builder.AddAttribute(82, "value", Path.GetFileName(folder));
                    builder.AddContent(83, Path.GetFileName(folder));
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(84, "\r\n                    ");
                builder.OpenComponent<AdminPassword>(85);
                builder.AddComponentParameter(86, "Docker", docker);
                builder.CloseComponent();
                builder.AddMarkupContent(87, "\r\n                    ");
                builder.AddMarkupContent(88, "<button class=\"btn btn-primary\" type=\"submit\">Importa</button>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n        ");

            builder.OpenElement(90, "section");
            builder.AddAttribute(91, "class", "service-section");
            builder.AddMarkupContent(92, "<h2>Comincia da capo</h2>\r\n            ");
            builder.AddMarkupContent(93, "<p class=\"hint\">Una nuova installazione in questo database vuoto. Il file d'identità della cartella viene messo da parte, non cancellato.</p>\r\n            ");
            builder.OpenElement(94, "form");
            builder.AddAttribute(95, "method", "post");
            builder.AddAttribute(96, "action", "/azioni/servizio/da-capo");
            builder.AddAttribute(97, "class", "form");
            builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(98);
            builder.CloseComponent();
            builder.AddMarkupContent(99, "\r\n                ");
            builder.OpenComponent<AdminPassword>(100);
            builder.AddComponentParameter(101, "Docker", docker);
            builder.CloseComponent();
            builder.AddMarkupContent(102, "\r\n                ");
            builder.AddMarkupContent(103, "<button class=\"btn btn-danger\" type=\"submit\" data-confirm=\"Cominciare da capo con un database vuoto? Lo storico precedente resta nei salvataggi.\">Comincia da capo</button>");
            builder.CloseElement();
            builder.CloseElement();

            // Returning here keeps the adoption section below from also rendering for an empty
            // database.
            return;
        }

        // Foreign installation or an older copy: the one action is to adopt this database under a
        // new identity.
        builder.OpenElement(104, "section");
        builder.AddAttribute(105, "class", "service-section");
        builder.AddMarkupContent(106, "<h2>Usa comunque questo database</h2>\r\n            ");
        builder.AddMarkupContent(107, "<p class=\"hint\">Diventa il database di questa installazione con una nuova impronta. Ogni altra copia non verrà più accettata. Il bot riparte protetto.</p>\r\n            ");
        builder.OpenElement(108, "form");
        builder.AddAttribute(109, "method", "post");
        // Unlike the empty-database forms, this one posts no choice of file or folder, only the
        // antiforgery token and the password.
        builder.AddAttribute(110, "action", "/azioni/servizio/usa-questo");
        builder.AddAttribute(111, "class", "form");
        builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.AntiforgeryToken>(112);
        builder.CloseComponent();
        builder.AddMarkupContent(113, "\r\n                ");
        builder.OpenComponent<AdminPassword>(114);
        builder.AddComponentParameter(115, "Docker", docker);
        builder.CloseComponent();
        builder.AddMarkupContent(116, "\r\n                ");
        builder.AddMarkupContent(117, "<button class=\"btn btn-danger\" type=\"submit\" data-confirm=\"Usare questo database da ora in poi? Le altre copie non saranno più accettate.\">Usa questo database</button>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
