/*
 * Tracks each strategy's stage in the strategy_state table, refuses real orders that the stage
 * does not allow, and moves strategies between stages. Rows are read through GetAsync and AllAsync
 * and mapped by Read. Every stage change goes through MoveCoreAsync inside a database write, which
 * updates the row, appends a stage history entry and writes a diary line. Promotion toward real
 * money happens only in ConfirmLiveAsync, after it rechecks consent, the account,
 * RequirementsAsync, the typed phrase and a fresh password check. Leaving a live stage always goes
 * through LeaveLiveAsync, which CheckDemotionsAsync and ReleaseExitOnlyAsync follow up on as
 * periodic passes.
 */
using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// Gli stadi delle strategie, la loro persistenza e i confini che nessuna
/// impostazione può superare. Il passaggio ai soldi veri è soltanto una
/// conferma digitata e firmata a mano; una verifica sbagliata non può
/// promuovere nessuno.
/// </summary>
public sealed class StageBook
{
    /// <summary>
    /// Minimum whole days of live signals in observation, enforced by MoveAsync and reported by
    /// RequirementsAsync, before a strategy may move to simulation.
    /// </summary>
    public const int ObservationDays = 90;
    /// <summary>
    /// Minimum days in simulation, counted from stage_since, before the simulation-to-reduced
    /// confirmation can pass its requirements.
    /// </summary>
    public const int SimulationDays = 60;
    /// <summary>
    /// Minimum days in the reduced stage before the reduced-to-real confirmation can pass its
    /// requirements.
    /// </summary>
    public const int ReducedDays = 30;
    /// <summary>
    /// Lookback window for counting critical risk events; any such event inside it blocks every
    /// confirmation.
    /// </summary>
    public const int IncidentDays = 30;

    /// <summary>
    /// Upper bound, exclusive, on the share of one-step decisions whose outcome is "different". For
    /// example, 1 of 60 gives about 0.0167 and passes, while 2 of 60 gives about 0.033 and fails.
    /// </summary>
    public const decimal MaxOneStepDifference = 0.02m;

    /// <summary>La frase per alzare un limite quando ci sono soldi veri in gioco.</summary>
    public const string RaisePhrase = "confermo più rischio con soldi veri";

    /// <summary>
    /// Column order and names must match what Read pulls from each row; callers append their own
    /// WHERE or ORDER BY clause.
    /// </summary>
    private const string Select =
        "SELECT strategy, account_id, live_account_id, stage, exit_only, live_confirmed_at, stage_since, " +
        "stage_reason, share, capital, qualification FROM strategy_state";

    /// <summary>
    /// Formats the counts shown in requirement values with Italian conventions, matching the
    /// Italian labels.
    /// </summary>
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    private readonly Database db;
    private readonly IClock clock;
    private readonly TradingConsent consent;
    /// <summary>
    /// Takes a password and an optional second-factor code and reports whether they are correct.
    /// Both ConfirmLiveAsync and ConfirmRaiseAsync call it last, after every cheaper check has
    /// passed.
    /// </summary>
    private readonly Func<string, string?, CancellationToken, Task<bool>> reauthenticate;

    public StageBook(Database db, IClock clock, TradingConsent consent,
        Func<string, string?, CancellationToken, Task<bool>> reauthenticate)
    {
        this.db = db;
        this.clock = clock;
        this.consent = consent;
        this.reauthenticate = reauthenticate;
    }

    /// <summary>
    /// Operazioni chiuse minime per decidere, per strategia.
    /// </summary>
    public static int MinClosedTrades(string strategy)
        => strategy switch
        {
            "crypto_trend" => 8,
            "equity_momentum" => 10,
            _ => 30,
        };

    /// <summary>La frase di conferma: nessuno può salvarla al posto della persona.</summary>
    public static string Phrase(string strategy, string stage)
        => $"confermo soldi veri per {strategy} in {StrategyStages.Label(stage)}";

    /// <summary>
    /// Returns every strategy row ordered by name; CheckDemotionsAsync, ReleaseExitOnlyAsync and
    /// AnyLiveAsync filter this list in memory.
    /// </summary>
    public async Task<IReadOnlyList<StrategyStage>> AllAsync(CancellationToken cancellationToken)
        => await db.ReadAsync(s => s.QueryAsync(Select + " ORDER BY strategy", Read), cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Yields null for an unknown strategy; the public callers below turn that into an
    /// ArgumentException.
    /// </summary>
    public Task<StrategyStage?> GetAsync(string strategy, CancellationToken cancellationToken)
        => db.ReadAsync(s => s.FirstOrDefaultAsync(Select + " WHERE strategy = @s", Read,
            ("s", strategy)), cancellationToken);

    /// <summary>
    /// Il controllo che vale per ogni ordine reale, dentro il cancello degli
    /// ordini: è la seconda cintura della distinzione fra simulazione e soldi
    /// veri. Un motivo, oppure nulla.
    /// </summary>
    public async Task<string?> LiveRefusalAsync(TradeIntent intent, AccountContext account,
        CancellationToken cancellationToken)
    {
        // Both arguments are required even though non-live accounts return before they are used
        // further.
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(account);
        // Accounts in any environment other than "live" are never refused here, so simulated
        // orders pass straight through.
        if (account.Environment != "live") return null;
        // A startup configuration that forbids real money blocks every live order, whatever the
        // stored stage says.
        if (!consent.AllowLive) return "live_not_allowed";
        // The stage is read fresh from the database for each order, so a demotion or revocation
        // applies to the very next order.
        var stage = await GetAsync(intent.Strategy, cancellationToken).ConfigureAwait(false);
        // Refuses when there is no row, or when the order's account is not the live account
        // recorded for the strategy. LeaveLiveAsync keeps live_account_id, so a demoted strategy
        // still matches here and can reach the exit-only rule below.
        if (stage?.LiveAccountId != account.AccountId) return "live_not_confirmed";
        // Once the account matches, stop orders always pass, even in exit-only mode or after the
        // confirmation has been cleared, so protective stops are never blocked.
        if (intent.Purpose is OrderPurpose.Stop) return null;
        // In exit-only mode the only allowed orders are sell exits; anything else, including new
        // buys, is refused.
        if (stage.ExitOnly)
            return intent.Purpose == OrderPurpose.Exit && intent.Side == OrderSide.Sell
                ? null
                : "exit_only";
        // Otherwise the strategy must be in a live stage and still carry a confirmation time,
        // which LeaveLiveAsync sets back to NULL.
        if (!StrategyStages.IsLive(stage.Stage) || stage.LiveConfirmedAt is null)
            return "live_not_confirmed";
        return null;
    }

    /// <summary>
    /// Salva l'esito del protocollo sui dati storici. Non tocca le strategie
    /// con soldi veri.
    /// </summary>
    public async Task ApplyQualificationAsync(string strategy, Qualification qualification,
        CancellationToken cancellationToken)
    {
        // Serialises with the Qualification.Json options so that Read can deserialise the same
        // shape later.
        ArgumentNullException.ThrowIfNull(qualification);
        var json = new DbJson(JsonSerializer.Serialize(qualification, Qualification.Json));
        await db.WriteAsync(async s =>
        {
            // Reads only the stage and its start time, inside the same write session as the
            // updates that follow.
            var current = await s.FirstOrDefaultAsync(
                "SELECT stage, stage_since FROM strategy_state WHERE strategy = @s",
                r => (Stage: r.Text("stage"), Since: r.MomentOrNull("stage_since")),
                ("s", strategy)).ConfigureAwait(false);
            // A default tuple with both fields null means no row exists, so there is nothing to
            // update. Strategies in live stages keep their stored qualification untouched.
            if ((current.Stage is null && current.Since is null)
                || StrategyStages.IsLive(current.Stage)) return;
            // Stores the new result for observation and simulation strategies alike, even when no
            // stage change follows.
            await s.ExecuteAsync(
                "UPDATE strategy_state SET qualification = @q, updated_at = @t WHERE strategy = @s",
                cancellationToken, ("q", json), ("t", clock.UtcNow), ("s", strategy)).ConfigureAwait(false);
            // Solo al primo avvio, finché non c'è storia di stadi: un esito superato
            // porta dall'osservazione alla simulazione, altrimenti se ne annota il motivo.
            var first = await s.CountAsync("SELECT COUNT(*) FROM strategy_stage_history WHERE strategy = @s",
                ("s", strategy)).ConfigureAwait(false);
            // The automatic step happens only when the strategy has no stage history and sits in
            // observation. Because MoveCoreAsync writes a history row, a later call can never
            // repeat it.
            if (first == 0 && current.Stage == "observation")
            {
                // A passed result moves the strategy straight to simulation, without the
                // ObservationDays wait that MoveAsync requires. A failed result only records the
                // reason and sets stage_since if it is still empty, so observation days keep
                // counting from the original start.
                if (qualification.Passed)
                    await MoveCoreAsync(s, strategy, current.Stage, "simulation",
                        "backtest_passed", "primo avvio", cancellationToken).ConfigureAwait(false);
                else
                    await s.ExecuteAsync(
                        "UPDATE strategy_state SET stage_reason = @r, " +
                        "stage_since = COALESCE(stage_since, @t), updated_at = @t WHERE strategy = @s",
                        cancellationToken, ("r", "backtest_not_passed"),
                        ("t", clock.UtcNow), ("s", strategy)).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passare da una simulazione a un'altra. I passaggi verso i soldi veri
    /// rifiutano sempre: si passa da <see cref="ConfirmLiveAsync"/>.
    /// </summary>
    public async Task MoveAsync(string strategy, string to, string reason, string by,
        CancellationToken cancellationToken)
    {
        // Only observation and simulation are valid targets; any other stage name throws, so the
        // live stages can be reached only through ConfirmLiveAsync.
        if (to is not ("observation" or "simulation"))
            throw new LiveConfirmationException("procedure",
                "Per i soldi veri serve la procedura di conferma.");
        // An unknown strategy throws instead of silently doing nothing.
        var stage = await GetAsync(strategy, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("Strategia sconosciuta: " + strategy, nameof(strategy));
        // A live strategy is first sent through RevokeAsync, which moves it to simulation. It is
        // then read again, so the checks below see the new stage.
        if (StrategyStages.IsLive(stage.Stage))
        {
            await RevokeAsync(strategy, by, reason, cancellationToken).ConfigureAwait(false);
            stage = await GetAsync(strategy, cancellationToken).ConfigureAwait(false);
        }
        // Moving to the current stage is a no-op; this also ends a simulation request on a live
        // strategy right after the revocation.
        if (stage.Stage == to) return;
        // Dall'osservazione alla simulazione servono il protocollo superato e i
        // giorni minimi di osservazione.
        if (to == "simulation" && stage.Stage == "observation")
        {
            // The stored qualification must exist and have passed; a missing one counts as not
            // passed.
            var qualification = stage.Qualification;
            if (qualification is null || !qualification.Passed)
                throw new LiveConfirmationException("backtest",
                    "La strategia non ha superato il protocollo sui dati storici: resta in osservazione.");
            // ObservedDays truncates to whole days, so 89.9 days counts as 89 and still fails the
            // 90-day minimum.
            if (ObservedDays(stage) < ObservationDays)
                throw new LiveConfirmationException("observation",
                    $"Servono almeno {ObservationDays} giorni di segnali raccolti dal vivo in osservazione.");
        }
        // The change itself, with its history row and diary line, is written in one database
        // write.
        await db.WriteAsync(s => MoveCoreAsync(s, strategy, stage.Stage, to, reason, by,
            cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the checklist shown to the user and enforced by ConfirmLiveAsync, which refuses if
    /// any entry is not met. Which entries appear depends on the current stage.
    /// </summary>
    public async Task<IReadOnlyList<Requirement>> RequirementsAsync(string strategy,
        CancellationToken cancellationToken)
    {
        // An unknown strategy throws, the same as in MoveAsync.
        var stage = await GetAsync(strategy, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("Strategia sconosciuta: " + strategy, nameof(strategy));
        var now = clock.UtcNow;
        // A missing stage_since falls back to now, so day counts come out as zero and the day
        // requirements are unmet.
        var since = stage.StageSince ?? now;
        var list = new List<Requirement>();
        var q = stage.Qualification;
        // The backtest entry always comes first. Its value is missing, passed or not passed, and
        // it is met only when a qualification exists and passed.
        list.Add(new Requirement("backtest", "Protocollo di verifica sui dati storici",
            q is null ? "mancante" : q.Passed ? "superato" : "non superato", "superato", q?.Passed ?? false));

        // Observation reports only the backtest and the observed days, then returns early;
        // incidents and demotion conditions are not listed for it.
        if (stage.Stage == "observation")
        {
            var observed = ObservedDays(stage);
            list.Add(new Requirement("observation", "Giorni di segnali raccolti dal vivo",
                observed.ToString(Italian), $"almeno {ObservationDays}", observed >= ObservationDays));
            return list;
        }

        // In reduced, only the days since the stage started are checked, against ReducedDays. The
        // trade, one-step and slippage entries are not listed.
        if (stage.Stage == "reduced")
        {
            var reduced = (int)(now - since).TotalDays;
            list.Add(new Requirement("days", "Giorni in reale ridotto", reduced.ToString(Italian),
                $"almeno {ReducedDays}", reduced >= ReducedDays));
        }
        else
        {
            // This branch covers simulation and any stage other than observation or reduced. Days
            // count only in simulation; any other stage shows 0, so the days entry is unmet.
            var days = stage.Stage == "simulation" ? (int)(now - since).TotalDays : 0;
            list.Add(new Requirement("days", "Giorni in simulazione", days.ToString(Italian),
                $"almeno {SimulationDays}", days >= SimulationDays));
            // Trades are counted on the strategy's own account (AccountId), not the live one,
            // since the strategy entered its current stage.
            var trades = await ClosedTradesAsync(strategy, stage.AccountId, since, cancellationToken)
                .ConfigureAwait(false);
            var minTrades = MinClosedTrades(strategy);
            list.Add(new Requirement("trades", "Operazioni chiuse", trades.Count.ToString(Italian),
                $"almeno {minTrades}", trades.Count >= minTrades));
            // With no one-step decisions yet, the value is null and the "is <" pattern is false,
            // so the entry is unmet until something has been measured.
            var differences = await OneStepAsync(strategy, since, cancellationToken).ConfigureAwait(false);
            list.Add(new Requirement("one_step", "Coerenza con il backtest (confronto a un passo)",
                differences is null ? "da misurare" : Format.Percent(differences.Value * 100, 1),
                "sotto il 2%", differences is < MaxOneStepDifference));
            // Average slippage over every fill on the account since the stage start, whatever the
            // strategy of each fill.
            var slippage = await SlippageAsync(stage.AccountId, since, cancellationToken).ConfigureAwait(false);
            // A null environment, for example when there is no account, compares unequal to
            // "simulation" and is treated as a real broker.
            var sim = await EnvironmentOfAsync(stage.AccountId, cancellationToken).ConfigureAwait(false)
                      == "simulation";
            // With no qualification the expected slippage is 0, so the allowed maximum is 0 bp.
            // Otherwise the limit is twice the expected value: an expected 5 bp allows up to 10
            // bp.
            var expected = q?.ExpectedSlippageBp ?? 0m;
            // Nel simulatore interno i prezzi coincidono per costruzione: il requisito
            // conta solo per un broker reale.
            list.Add(new Requirement("slippage", "Prezzi ottenuti rispetto al previsto",
                sim ? "uguali per costruzione (simulatore interno)" :
                    slippage is null ? "nessuna esecuzione" : Format.Quantity(Math.Round(slippage.Value, 1)) + " punti base",
                "al massimo " + Format.Quantity(expected * 2) + " punti base",
                sim || (slippage is not null && slippage.Value <= expected * 2)));
            // Only this strategy adds the edge check, priced with the qualification's round-trip
            // cost, or 0 when there is no qualification.
            if (strategy == "equity_meanrev")
                list.Add(MeanrevEdge(trades, q?.RoundTripCost ?? 0m));
        }

        // The count covers every critical risk event in the window, not just this strategy's. The
        // automatic demotion events that LeaveLiveAsync writes have severity "high", so they are
        // not counted.
        var incidents = await CriticalIncidentsAsync(now - TimeSpan.FromDays(IncidentDays), cancellationToken)
            .ConfigureAwait(false);
        list.Add(new Requirement("incidents", $"Incidenti critici negli ultimi {IncidentDays} giorni",
            incidents.ToString(Italian), "nessuno", incidents == 0));

        // Demotion conditions are evaluated only for live stages; any other stage gets an empty
        // list, which reports as met.
        var conditions = StrategyStages.IsLive(stage.Stage)
            ? await DemotionConditionsAsync(stage, cancellationToken).ConfigureAwait(false)
            : Array.Empty<DemotionCondition>();
        list.Add(new Requirement("demotion", "Condizioni di retrocessione in corso",
            conditions.Count == 0 ? "nessuna" : string.Join("; ", conditions.Select(c => c.Message)),
            "nessuna", conditions.Count == 0));
        return list;
    }

    /// <summary>
    /// Il passaggio a un gradino più alto, che è l'unica porta verso i soldi
    /// veri. La conferma si ricontrolla tutta adesso, dentro questa funzione: il
    /// pannello già mostra lo stesso, questo è il secondo giro di vite.
    /// </summary>
    public async Task ConfirmLiveAsync(LiveConfirmation c, CancellationToken cancellationToken)
    {
        // A null confirmation throws before any checks run.
        ArgumentNullException.ThrowIfNull(c);
        // Se la configurazione d'avvio non consente i soldi veri, la procedura non parte.
        if (!consent.AllowLive)
            throw new LiveConfirmationException("live_not_allowed",
                $"La configurazione d'avvio non consente i soldi veri ({consent.Source}): la procedura non può partire.");
        // An unknown strategy throws with the confirmation as the parameter name.
        var stage = await GetAsync(c.Strategy, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("Strategia sconosciuta: " + c.Strategy, nameof(c));
        // Only one step up is possible: simulation to reduced, or reduced to real. Any other stage
        // throws with the stage's label.
        var to = stage.Stage switch
        {
            "simulation" => "reduced",
            "reduced" => "real",
            _ => throw new LiveConfirmationException("stage",
                "Da " + StrategyStages.Label(stage.Stage) + " non si passa ai soldi veri."),
        };

        // Looks up the chosen live account's broker and environment.
        var account = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT broker, environment FROM accounts WHERE id = @id",
            r => (Broker: r.Text("broker"), Environment: r.Text("environment")),
            ("id", c.LiveAccountId)), cancellationToken).ConfigureAwait(false);
        // A default tuple means the account does not exist. The account must also be a live one
        // belonging to the broker that StrategyNames assigns to this strategy.
        if ((account.Broker is null && account.Environment is null) || account.Environment != "live"
            || account.Broker != StrategyNames.BrokerOf(c.Strategy))
            throw new LiveConfirmationException("account",
                "Il conto scelto non è il conto reale del broker di questa strategia.");
        // Going from reduced to real must keep the live account that reduced was confirmed on.
        if (stage.Stage == "reduced" && stage.LiveAccountId != c.LiveAccountId)
            throw new LiveConfirmationException("account",
                "Il passaggio a reale avviene sullo stesso conto del reale ridotto.");

        // Requirements are recomputed from the database at this moment, rather than taken from
        // what the panel showed.
        var requirements = await RequirementsAsync(c.Strategy, cancellationToken).ConfigureAwait(false);
        var missing = requirements.Where(r => !r.Met).ToList();
        if (missing.Count > 0)
            throw new LiveConfirmationException("requirements",
                "Requisiti non ancora soddisfatti: " +
                string.Join(", ", missing.Select(r => r.Label.ToLowerInvariant())) + ".");
        // The typed phrase is trimmed, then compared exactly, case included, against the phrase
        // for the target stage. For example, a simulation strategy must type the phrase naming the
        // reduced stage.
        if (!string.Equals(c.Phrase.Trim(), Phrase(c.Strategy, to), StringComparison.Ordinal))
            throw new LiveConfirmationException("phrase",
                "La frase di conferma non corrisponde: scrivila esattamente come appare.");
        // Chi passa ai soldi veri ridice la password e il codice a due fattori.
        if (!await reauthenticate(c.Password, c.Code, cancellationToken).ConfigureAwait(false))
            throw new LiveConfirmationException("password", "Password o codice a due fattori non corretti.");

        // Taken once, so live_confirmed_at and updated_at share a timestamp; MoveCoreAsync reads
        // the clock again for its own rows.
        var now = clock.UtcNow;
        await db.WriteAsync(async s =>
        {
            // Results must be carried before the live account changes. This closes out the account
            // being left and fixes the new live account's baseline at its current results.
            await CarryResultsAsync(s, stage, c.LiveAccountId, cancellationToken).ConfigureAwait(false);
            // Records the live account and the confirmation, and clears any leftover exit-only
            // flag from an earlier demotion.
            await s.ExecuteAsync(
                "UPDATE strategy_state SET live_account_id = @a, live_confirmed_at = @t, " +
                "live_confirmed_by = @by, exit_only = @no, updated_at = @t WHERE strategy = @s",
                cancellationToken, ("a", c.LiveAccountId), ("t", now), ("by", c.By),
                ("no", false), ("s", c.Strategy)).ConfigureAwait(false);
            // Moves the stage with a fixed reason code and records who confirmed it.
            await MoveCoreAsync(s, c.Strategy, stage.Stage, to, "confirmed_12_4", c.By, cancellationToken)
                .ConfigureAwait(false);
            // Also records the stage change in config_history, as LeaveLiveAsync does when
            // leaving.
            await LogChangeAsync(s, c.Strategy, stage.Stage, to, c.By, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ci sono soldi veri nella strategia o nel suo broker, e la frase che li
    /// protegge viene chiesta solo allora: chi non ha niente di vero non sente
    /// mai nominare la spesa.
    /// </summary>
    public async Task<bool> AnyLiveAsync(string? broker = null, CancellationToken cancellationToken = default)
        => (await AllAsync(cancellationToken).ConfigureAwait(false)).Any(s =>
            StrategyStages.IsLive(s.Stage) && (broker is null || StrategyNames.BrokerOf(s.Strategy) == broker));

    /// <summary>
    /// Alzare un limite spendendo soldi veri non basta premere un pulsante: si
    /// scrive quella frase e lo si ridice con la password. Senza soldi veri,
    /// nessuna procedura.
    /// </summary>
    public async Task ConfirmRaiseAsync(string? broker, string? phrase, string? password,
        string? code, CancellationToken cancellationToken)
    {
        // With no live strategy in scope, the method returns without asking for anything, so
        // raising limits without real money has no procedure.
        if (!await AnyLiveAsync(broker, cancellationToken).ConfigureAwait(false)) return;
        // A null phrase compares as null and fails. Leading and trailing spaces are ignored, but
        // everything else must match exactly.
        if (!string.Equals(phrase?.Trim(), RaisePhrase, StringComparison.Ordinal))
            throw new LiveConfirmationException("phrase",
                "Con soldi veri in gioco, per alzare un limite scrivi \"" + RaisePhrase + "\".");
        // A missing password is refused without calling reauthenticate.
        if (password is null || !await reauthenticate(password, code, cancellationToken).ConfigureAwait(false))
            throw new LiveConfirmationException("password", "Password o codice non corretti.");
        // Le condizioni si ricontrollano qui, non ci si fida di quanto visto sullo schermo.
        foreach (var live in (await AllAsync(cancellationToken).ConfigureAwait(false)).Where(s =>
            StrategyStages.IsLive(s.Stage) && (broker is null || StrategyNames.BrokerOf(s.Strategy) == broker)))
        {
            // The first live strategy in scope with any demotion condition blocks the raise, and
            // the message names only its first condition.
            var conditions = await DemotionConditionsAsync(live, cancellationToken).ConfigureAwait(false);
            if (conditions.Count > 0)
                throw new LiveConfirmationException("demotion",
                    StrategyNames.Label(live.Strategy, false) + " ha una condizione di retrocessione in corso: " +
                    conditions[0].Message + ".");
        }
    }

    // I giorni interi passati in osservazione, mai negativi.
    private int ObservedDays(StrategyStage stage)
        => stage.Stage == "observation" && stage.StageSince is { } since
            ? Math.Max(0, (int)(clock.UtcNow - since).TotalDays)
            : 0;

    /// <summary>La revoca a mano: la strategia torna in simulazione.</summary>
    public Task RevokeAsync(string strategy, string by, string reason, CancellationToken cancellationToken)
        => LeaveLiveAsync(strategy, by, reason, automatic: false, cancellationToken);

    /// <summary>
    /// La retrocessione automatica: la strategia torna in simulazione, con un
    /// evento di rischio e un avviso.
    /// </summary>
    public Task DemoteAsync(string strategy, string reason, CancellationToken cancellationToken)
        => LeaveLiveAsync(strategy, "automatico", reason, automatic: true, cancellationToken);

    /// <summary>Una passata della guardia: chi ha una condizione di retrocessione scende da sé.</summary>
    public async Task<IReadOnlyList<string>> CheckDemotionsAsync(CancellationToken cancellationToken)
    {
        // Collects the names of the strategies demoted in this pass and returns them to the
        // caller.
        var demoted = new List<string>();
        foreach (var stage in (await AllAsync(cancellationToken).ConfigureAwait(false))
                 .Where(s => StrategyStages.IsLive(s.Stage)))
        {
            // Each live strategy is checked on its own, and each demotion is written in its own
            // database write.
            var conditions = await DemotionConditionsAsync(stage, cancellationToken).ConfigureAwait(false);
            if (conditions.Count > 0)
            {
                // The key of the first condition becomes the demotion reason.
                await DemoteAsync(stage.Strategy, conditions[0].Key, cancellationToken)
                    .ConfigureAwait(false);
                demoted.Add(stage.Strategy);
            }
        }
        return demoted;
    }

    /// <summary>
    /// La sola uscita finisce da sé quando le posizioni reali della strategia
    /// sono tutte chiuse.
    /// </summary>
    public async Task<int> ReleaseExitOnlyAsync(Ledger ledger, CancellationToken cancellationToken)
    {
        // A null ledger throws before any row is read.
        ArgumentNullException.ThrowIfNull(ledger);
        var released = 0;
        foreach (var stage in (await AllAsync(cancellationToken).ConfigureAwait(false))
                 .Where(s => s.ExitOnly && s.LiveAccountId is not null))
        {
            // Only positions of this strategy with a positive quantity on its live account keep
            // exit-only in force.
            var any = (await ledger.PositionsAsync(stage.LiveAccountId, cancellationToken)
                .ConfigureAwait(false)).Any(p => p.Strategy == stage.Strategy && p.Quantity > 0m);
            if (any) continue;
            // Clears the flag and writes the diary entry in one database write.
            await db.WriteAsync(async s =>
            {
                await s.ExecuteAsync(
                    "UPDATE strategy_state SET exit_only = @no, updated_at = @t WHERE strategy = @s",
                    cancellationToken, ("no", false), ("t", clock.UtcNow), ("s", stage.Strategy)).ConfigureAwait(false);
                await Diary.WriteAsync(s, clock, "Sistema", "exit_only_done",
                    StrategyNames.Label(stage.Strategy, true) + ": tutte le posizioni reali sono chiuse, la sola uscita è finita.",
                    null, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // The return value is the number of strategies released in this pass.
            released++;
        }
        return released;
    }

    /// <summary>
    /// Le condizioni che riportano in simulazione una strategia con soldi veri:
    /// un calo oltre 1,5 volte quello del backtest, 20 sedute di fila sotto il
    /// percorso atteso, uno scostamento di prezzo oltre il triplo del previsto.
    /// </summary>
    public async Task<IReadOnlyList<DemotionCondition>> DemotionConditionsAsync(StrategyStage stage,
        CancellationToken cancellationToken)
    {
        // A null stage throws before anything is queried.
        ArgumentNullException.ThrowIfNull(stage);
        var conditions = new List<DemotionCondition>();
        // Without a live account or a qualification there is nothing to compare against, so no
        // condition is reported and the strategy is never demoted automatically.
        if (stage.LiveAccountId is not { } account || stage.Qualification is not { } q) return conditions;
        // With no stage start, only data from now onward is considered, which is effectively none.
        var since = stage.StageSince ?? clock.UtcNow;

        // Reads this strategy's snapshots on its live account since the stage began, in time
        // order. A missing index is treated as 1.
        var snapshots = await db.ReadAsync(s => s.QueryAsync(
            "SELECT taken_at, twr_index FROM equity_snapshots WHERE scope = 'strategy' AND " +
            "account_id = @a AND strategy = @s AND taken_at >= @f ORDER BY taken_at",
            r => (At: r.Moment("taken_at"), Index: r.MoneyOrNull("twr_index") ?? 1m),
            ("a", account), ("s", stage.Strategy), ("f", since)), cancellationToken).ConfigureAwait(false);
        // The drawdown and expected-path checks need at least two snapshots.
        if (snapshots.Count > 1)
        {
            // Tracks the running peak and the worst relative fall from it. For example, a peak of
            // 1.10 followed by 0.99 gives 0.99 / 1.10 - 1 = -0.10.
            var peak = snapshots[0].Index;
            var worst = 0m;
            foreach (var p in snapshots)
            {
                peak = Math.Max(peak, p.Index);
                worst = Math.Min(worst, peak > 0 ? p.Index / peak - 1m : 0m);
            }
            // MaxDrawdown is a positive fraction. With 0.08 in the backtest, a live fall beyond
            // 0.12 triggers. A zero backtest drawdown disables this check.
            if (q.MaxDrawdown > 0m && -worst > 1.5m * q.MaxDrawdown)
                conditions.Add(new DemotionCondition("drawdown",
                    $"calo {Format.Percent(worst * 100, 1)}, oltre 1,5 volte quello del backtest ({Format.Percent(-q.MaxDrawdown * 100, 1)})"));

            // Per le azioni i fine settimana non contano come sedute.
            var stocks = StrategyNames.BrokerOf(stage.Strategy) != "okx";
            // Keeps the last index of each UTC day. For non-okx brokers, Saturdays and Sundays are
            // dropped so that only trading sessions count.
            var daily = snapshots
                .GroupBy(p => DateOnly.FromDateTime(p.At.UtcDateTime))
                .Where(g => !stocks || g.Key.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                .Select(g => g.Last().Index).ToList();
            // Returns are measured against the first snapshot of the stage, not against each day's
            // previous value.
            var basis = snapshots[0].Index;
            var lagging = 0;
            // Walks back from the latest day, comparing day i's return with path point i - 1. It
            // stops at the first day that is not below the 5th percentile, so only a trailing run
            // counts. If there are more days than path points, the loop condition fails at the
            // start and nothing is counted.
            for (var i = daily.Count - 1; i >= 1 && i - 1 < q.ExpectedPathP5.Count; i--)
            {
                if (!((double)(daily[i] / basis - 1m) < q.ExpectedPathP5[i - 1])) break;
                lagging++;
            }
            // A run of 20 or more sessions triggers, and the message gives the actual length of
            // the run.
            if (lagging >= 20)
                conditions.Add(new DemotionCondition("expected_path",
                    lagging + " sedute di fila sotto il 5º percentile del percorso atteso"));
        }

        // Average slippage across all fills on the live account since the stage start. Above three
        // times the expected value triggers: an expected 5 bp triggers above 15 bp. An expected
        // value of 0 disables the check.
        var slippage = await SlippageAsync(account, since, cancellationToken).ConfigureAwait(false);
        if (slippage is not null && q.ExpectedSlippageBp > 0m && slippage.Value > 3m * q.ExpectedSlippageBp)
            conditions.Add(new DemotionCondition("slippage",
                "scostamento medio " + Format.Quantity(Math.Round(slippage.Value, 1)) +
                " punti base, oltre il triplo del previsto"));

        return conditions;
    }

    /// <summary>
    /// Shared by RevokeAsync and DemoteAsync. The only difference is whether a risk event and a
    /// notification are also written.
    /// </summary>
    private async Task LeaveLiveAsync(string strategy, string by, string reason, bool automatic,
        CancellationToken cancellationToken)
    {
        // An unknown strategy throws.
        var stage = await GetAsync(strategy, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("Strategia sconosciuta: " + strategy, nameof(strategy));
        // A strategy that is not in a live stage is left as it is, so calling this twice is
        // harmless.
        if (!StrategyStages.IsLive(stage.Stage)) return;
        // Timestamp for the state update and the risk event; MoveCoreAsync reads the clock again
        // for its own rows.
        var now = clock.UtcNow;
        await db.WriteAsync(async s =>
        {
            // Open positions on the live account decide whether the strategy goes into exit-only
            // mode.
            var open = stage.LiveAccountId is { } account && (await s.QueryAsync(
                    "SELECT quantity FROM positions WHERE account_id = @a AND strategy = @s",
                    r => r.Money("quantity"), ("a", account), ("s", strategy)).ConfigureAwait(false))
                .Any(q => q > 0m);
            // I risultati del conto reale restano nello stato della strategia, che
            // riparte dal suo conto simulato.
            await CarryResultsAsync(s, stage, stage.AccountId, cancellationToken).ConfigureAwait(false);
            // Clears the confirmation but keeps live_account_id, so LiveRefusalAsync still
            // recognises the account and lets stops and sell exits through while exit-only holds.
            await s.ExecuteAsync(
                "UPDATE strategy_state SET live_confirmed_at = NULL, live_confirmed_by = NULL, " +
                "exit_only = @x, updated_at = @t WHERE strategy = @s", cancellationToken,
                ("x", open), ("t", now), ("s", strategy)).ConfigureAwait(false);
            // Every exit from a live stage lands in simulation, whichever live stage it came from.
            await MoveCoreAsync(s, strategy, stage.Stage, "simulation", reason, by, cancellationToken)
                .ConfigureAwait(false);
            // Records the stage change in config_history with the person or "automatico" as the
            // author.
            await LogChangeAsync(s, strategy, stage.Stage, "simulation", by, cancellationToken)
                .ConfigureAwait(false);
            // Only automatic demotions raise a high-severity risk event in the real world, plus a
            // notification whose text mentions exit-only when positions remain open.
            if (automatic)
            {
                var message = StrategyNames.Label(strategy, true) + " torna in simulazione (" + reason + ")" +
                              (open ? ": le posizioni reali restano in sola uscita finché non sono a zero." : ".");
                await s.ExecuteAsync(
                    "INSERT INTO risk_events (id, occurred_at, kind, severity, message, data, created_at, world) " +
                    "VALUES (@id, @t, @k, @sev, @m, @d, @t, @w)", cancellationToken, ("id", Ids.NewId(clock)),
                    ("t", now), ("k", "demotion"), ("sev", "high"), ("m", message),
                    ("d", new DbJson(JsonSerializer.Serialize(new { strategy, reason }))), ("w", "real"))
                    .ConfigureAwait(false);
                await Diary.NotifyAsync(s, clock, "strategy_demoted", message, cancellationToken)
                    .ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes three records in the caller's session: the new stage with a fresh stage_since, a
    /// history row whose reason combines the reason and the author as "reason · by", and a diary
    /// line. Resetting stage_since restarts every day count in RequirementsAsync.
    /// </summary>
    private async Task MoveCoreAsync(DbSession s, string strategy, string from, string to,
        string reason, string by, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        await s.ExecuteAsync(
            "UPDATE strategy_state SET stage = @to, stage_since = @t, stage_reason = @r, updated_at = @t " +
            "WHERE strategy = @s", cancellationToken, ("to", to), ("t", now), ("r", reason), ("s", strategy))
            .ConfigureAwait(false);
        await s.ExecuteAsync(
            "INSERT INTO strategy_stage_history (id, strategy, from_stage, to_stage, reason, created_at) " +
            "VALUES (@id, @s, @f, @to, @r, @t)", cancellationToken, ("id", Ids.NewId(clock)),
            ("s", strategy), ("f", from), ("to", to), ("r", reason + " · " + by), ("t", now))
            .ConfigureAwait(false);
        await Diary.WriteAsync(s, clock, "Sistema", "stage_changed",
            StrategyNames.Label(strategy, true) + ": da " + StrategyStages.Label(from) + " a " +
            StrategyStages.Label(to) + " (" + by + ").",
            new { strategy, from, to, reason }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the old and new stage as JSON strings under the key strategy.&lt;name&gt;.stage.
    /// </summary>
    private Task<int> LogChangeAsync(DbSession s, string strategy, string from, string to,
        string by, CancellationToken cancellationToken)
        => s.ExecuteAsync(
            "INSERT INTO config_history (id, key, old_value, new_value, changed_by, created_at) " +
            "VALUES (@id, @k, @o, @n, @by, @t)", cancellationToken, ("id", Ids.NewId(clock)),
            ("k", "strategy." + strategy + ".stage"),
            ("o", new DbJson(JsonSerializer.Serialize(from))),
            ("n", new DbJson(JsonSerializer.Serialize(to))), ("by", by), ("t", clock.UtcNow));

    /// <summary>
    /// Porta nello stato salvato della strategia il risultato del conto che
    /// lascia (moltiplicato per 4 dal reale ridotto) e fissa la base di partenza
    /// del conto che arriva.
    /// </summary>
    private static async Task CarryResultsAsync(DbSession s, StrategyStage stage,
        Guid? next, CancellationToken cancellationToken)
    {
        // A missing state value is treated as an empty object.
        var json = await s.FirstOrDefaultAsync("SELECT state FROM strategy_state WHERE strategy = @s",
            r => r.Text("state"), ("s", stage.Strategy)).ConfigureAwait(false) ?? "{}";
        // Parsing into a node keeps any other keys in the state when carried and baselines are
        // rewritten.
        var node = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject() ?? new();
        var current = CarriedResults.Parse(json);
        var carried = new Dictionary<Guid, decimal>(current.Carried);
        var baselines = new Dictionary<Guid, decimal>(current.Baselines);
        // For the account being left, the change since its baseline is added to the carried total.
        // A change from reduced is scaled by 4: with a baseline of 1000 and results of 1030, 30 ×
        // 4 = 120 is added.
        if (stage.OrdersAccount is { } leaving)
        {
            var results = await LedgerResultsAsync(s, leaving, stage.Strategy).ConfigureAwait(false);
            var share = stage.Stage == "reduced" ? 4m : 1m;
            carried[leaving] = (carried.GetValueOrDefault(leaving))
                               + (results - current.Baseline(leaving)) * share;
            // Moving the baseline to the current results means a later carry from the same account
            // counts only what changed after this moment.
            baselines[leaving] = results;
        }
        // The incoming account gets its current results as a baseline, so its earlier history is
        // not carried. This is skipped when it is the same account being left, which keeps the
        // baseline just set.
        if (next is { } incoming && incoming != stage.OrdersAccount)
            baselines[incoming] = await LedgerResultsAsync(s, incoming, stage.Strategy).ConfigureAwait(false);
        // Both maps are written back in full, replacing the previous values.
        node["carried"] = CarriedNodes(carried);
        node["baselines"] = CarriedNodes(baselines);
        await s.ExecuteAsync("UPDATE strategy_state SET state = @j WHERE strategy = @s",
            cancellationToken, ("j", new DbJson(node.ToJsonString())), ("s", stage.Strategy))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Keys use the hyphenated "D" Guid format, and values go through DbValues.Money.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject CarriedNodes(Dictionary<Guid, decimal> map)
        => new(map.Select(p => KeyValuePair.Create<string, System.Text.Json.Nodes.JsonNode?>(
            p.Key.ToString("D"), DbValues.Money(p.Value))));

    /// <summary>
    /// Il risultato complessivo di una strategia su un suo conto: le voci del registro
    /// di cassa che non sono movimenti di capitale, più il valore delle posizioni aperte.
    /// </summary>
    public static async Task<decimal> LedgerResultsAsync(DbSession s, Guid account, string strategy)
    {
        // A null session throws before any query runs.
        ArgumentNullException.ThrowIfNull(s);
        // Reads every cash ledger entry for this strategy on this account.
        var rows = await s.QueryAsync("SELECT kind, amount FROM cash_ledger WHERE account_id = @a AND strategy = @s",
            r => (Kind: r.Text("kind"), Amount: r.Money("amount")), ("a", account), ("s", strategy)).ConfigureAwait(false);
        // Each open position is valued at its last price, or at its average price when there is no
        // last price. For example, 10 units with no last price and an average of 50 give 500.
        var marks = await s.QueryAsync(
            "SELECT quantity, average_price, last_price FROM positions WHERE account_id = @a AND strategy = @s",
            r => { var q = r.Money("quantity"); return q * (r.MoneyOrNull("last_price") ?? r.Money("average_price")); },
            ("a", account), ("s", strategy)).ConfigureAwait(false);
        // Entries that LedgerKinds marks as flows are excluded, so deposits and withdrawals do not
        // count as results.
        return rows.Where(r => !LedgerKinds.IsFlow(r.Kind)).Sum(r => r.Amount) + marks.Sum();
    }

    /// <summary>
    /// Le operazioni chiuse della strategia sul conto dal momento indicato, col
    /// capitale impegnato e le commissioni.
    /// </summary>
    private Task<List<(decimal Realized, decimal BoughtValue, decimal Fees)>> ClosedTradesAsync(
        string strategy, Guid? account, DateTimeOffset since, CancellationToken cancellationToken)
        => account is { } id
            ? db.ReadAsync(s => s.QueryAsync(
                "SELECT realized, bought_value, fees FROM trades WHERE account_id = @a AND strategy = @s AND " +
                "status = 'closed' AND closed_at >= @f ORDER BY closed_at",
                r => (Realized: r.Money("realized"), BoughtValue: r.Money("bought_value"), Fees: r.Money("fees")),
                ("a", id), ("s", strategy), ("f", since)), cancellationToken)
            : Task.FromResult(new List<(decimal Realized, decimal BoughtValue, decimal Fees)>());

    /// <summary>
    /// Share of one-step decisions since the stage start whose outcome is "different". For example,
    /// 3 of 200 gives 0.015; no decisions at all gives null.
    /// </summary>
    private async Task<decimal?> OneStepAsync(string strategy, DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        var outcomes = await db.ReadAsync(s => s.QueryAsync(
            "SELECT outcome FROM decisions WHERE strategy = @s AND stage = @st AND created_at >= @f",
            r => r.Text("outcome"), ("s", strategy), ("st", "one_step"), ("f", since)),
            cancellationToken).ConfigureAwait(false);
        return outcomes.Count == 0 ? null : (decimal)outcomes.Count(o => o == "different") / outcomes.Count;
    }

    private async Task<decimal?> SlippageAsync(Guid? account, DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        // No account gives null. Otherwise the result is the plain mean of recorded slippage over
        // all fills on the account since the given time, ignoring fills with no value.
        if (account is not { } id) return null;
        var values = await db.ReadAsync(s => s.QueryAsync(
            "SELECT slippage_bp FROM fills WHERE account_id = @a AND executed_at >= @f AND " +
            "slippage_bp IS NOT NULL",
            r => r.Money("slippage_bp"), ("a", id), ("f", since)), cancellationToken).ConfigureAwait(false);
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Returns the account's environment, or null when there is no account id.
    /// </summary>
    private Task<string?> EnvironmentOfAsync(Guid? account, CancellationToken cancellationToken)
        => account is { } id
            ? db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT environment FROM accounts WHERE id = @id",
                r => r.Text("environment"), ("id", id)), cancellationToken)
            : Task.FromResult<string?>(null);

    /// <summary>
    /// Counts critical risk events of every strategy and world since the given moment.
    /// </summary>
    private Task<long> CriticalIncidentsAsync(DateTimeOffset since, CancellationToken cancellationToken)
        => db.ReadAsync(s => s.CountAsync(
            "SELECT COUNT(*) FROM risk_events WHERE severity = @c AND occurred_at >= @f",
            ("c", "critical"), ("f", since)), cancellationToken);

    /// <summary>
    /// Il guadagno medio per operazione contro il costo stimato, sul campione
    /// dell'ultimo gradino raggiunto: serve almeno il doppio del costo e il limite
    /// basso dell'intervallo al 90% sopra zero.
    /// </summary>
    private static Requirement MeanrevEdge(
        List<(decimal Realized, decimal BoughtValue, decimal Fees)> trades, decimal roundTrip)
    {
        // Only the trades up to the last checkpoint reached are used. The list is in closing
        // order, so these are the earliest ones.
        var checkpoint = Checkpoint(trades.Count);
        // Fewer than 30 closed trades leaves the entry unmet, with a message that 30 are needed.
        if (checkpoint == 0)
            return new Requirement("edge", "Guadagno medio contro il costo stimato",
                "servono 30 operazioni chiuse", "almeno il doppio del costo, intervallo al 90% sopra zero", false);
        var chosen = trades.Take(checkpoint).ToList();
        var mean = chosen.Average(t => t.Realized);
        // The estimated cost of each trade is its bought value times the round-trip rate, plus its
        // fees, averaged over the sample.
        var cost = chosen.Average(t => t.BoughtValue * roundTrip + t.Fees);
        // Sample standard deviation of realized results, dividing by n - 1, with the divisor never
        // below 1.
        var spread = Math.Sqrt(chosen.Sum(t => Math.Pow((double)(t.Realized - mean), 2)) / Math.Max(1, chosen.Count - 1));
        // Lower bound of a two-sided 90% interval, mean - 1.645·s/√n. For example, a mean of 12, s
        // of 20 and n of 30 give 12 - 6.01 ≈ 5.99.
        var lower = (double)mean - 1.645 * spread / Math.Sqrt(chosen.Count);
        // Both conditions must hold: the mean is at least twice the cost, and the lower bound is
        // strictly above zero.
        var met = mean >= 2m * cost && lower > 0d;
        return new Requirement("edge", "Guadagno medio contro il costo stimato",
            $"{Format.Quantity(Math.Round(mean, 2))} a operazione, costo {Format.Quantity(Math.Round(cost, 2))}, " +
            $"limite basso al 90% {Format.Quantity(Math.Round((decimal)lower, 2))}",
            "almeno il doppio del costo, intervallo al 90% sopra zero", met);
    }

    /// <summary>
    /// L'ultimo gradino raggiunto dal numero di operazioni: 30, 60, 120, 240 e
    /// poi ogni altre 120.
    /// </summary>
    public static int Checkpoint(int trades)
        => trades < 30 ? 0 : trades < 60 ? 30 : trades < 120 ? 60 : trades < 240 ? 120
            : 240 + (trades - 240) / 120 * 120;

    /// <summary>
    /// Maps a row selected with Select into a StrategyStage, in that column order.
    /// </summary>
    private static StrategyStage Read(DbRow r)
    {
        var strategy = r.Text("strategy");
        // A NULL exit_only reads as false. A NULL share falls back to the strategy's entry in
        // StrategyNames.Base. The qualification is deserialised with the same options
        // ApplyQualificationAsync uses to write it.
        return new StrategyStage(strategy,
            r.IdOrNull("account_id"), r.IdOrNull("live_account_id"), r.Text("stage"),
            !r.IsNull("exit_only") && r.Bool("exit_only"),
            r.MomentOrNull("live_confirmed_at"), r.MomentOrNull("stage_since"), r.TextOrNull("stage_reason"),
            r.MoneyOrNull("share") ?? StrategyNames.Base.FirstOrDefault(b => b.Strategy == r.Text("strategy")).Share,
            r.Money("capital"),
            r.TextOrNull("qualification") is { } q ? JsonSerializer.Deserialize<Qualification>(q, Qualification.Json) : null);
    }
}
