/*
 * Manages the single admin account and its browser sessions: it creates the user once, signs in
 * with a password and an optional time-based code, validates and ends sessions, and changes the
 * password or the second factor. Passwords are stored as iterated hashes. The code secret is
 * sealed through SecretStore under a per-user label. Session tokens are kept in the database only
 * as SHA-256 hashes. Every code check goes through AcceptCode, which shares one last-accepted time
 * step across sign-in, reauthentication and enabling or disabling the second factor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Access;

// L'unico utente.
public sealed class AccessStore
{
    /// <summary>
    /// ValidateAsync rejects a session whose last_seen_at is this old or older; activity moves
    /// last_seen_at forward and restarts the count.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromHours(12);
    /// <summary>
    /// Added to the sign-in time and stored as expires_at; ValidateAsync only updates last_seen_at,
    /// so activity never extends this bound.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// Sign-in, reauthentication and GetUserAsync look up the account by this fixed name.
    /// </summary>
    public const  string AdminName    = "admin";

    private Database    db;
    private IClock      clock;
    private SecretStore secrets;
    private int         iterations;
    /// <summary>
    /// Key under which reauthentication attempts are tracked in the limiter.
    /// </summary>
    private const string FreshAttempts = "reauthentication";
    private readonly LoginLimiter _fresh;
    /// <summary>
    /// Serializes reads and writes of _lastStep so two concurrent requests cannot both accept the
    /// same step.
    /// </summary>
    private readonly Lock _stepGate;
    private long _lastStep;

    public AccessStore(Database db, IClock clock, SecretStore secrets, int iterations = 210000)
    {
        this.db         = db;
        this.clock      = clock;
        this.secrets    = secrets;
        this.iterations = iterations;

        _fresh    = new LoginLimiter(this.clock);
        _stepGate = new Lock();
        // Starting at the smallest long lets the first matched step after startup be accepted.
        _lastStep = long.MinValue;
    }

    private bool AcceptCode(ReadOnlySpan<byte> secret, string? code)
    {
        // Match yields a time step only when the code fits the secret at the current time; a null
        // result rejects the code immediately.
        if (Totp.Match(secret, code, clock.UtcNow) is not { } step) return false;

        // La stessa finestra vale sia per l'accesso sia per i gesti sensibili:
        // se ciascuno ci provasse per conto suo, un codice continuerebbe a
        // valere in entrambi. Vince il primo a consumare il passo e basta.
        using (_stepGate.EnterScope())
        {
            // A step is used at most once, and earlier steps are refused too: after step 1000 is
            // accepted, another code for 1000 or for 999 fails, while 1001 passes.
            if (step <= _lastStep) return false;
            _lastStep = step;
            return true;
        }
    }

    public Task<bool> HasUserAsync(CancellationToken cancellationToken = default)
        => db.ReadAsync(async s => await s.CountAsync("SELECT COUNT(*) FROM users").ConfigureAwait(false) > 0,
                        cancellationToken);

    public Task<User?> GetUserAsync(CancellationToken cancellationToken = default)
        => db.ReadAsync(s => s.FirstOrDefaultAsync(
                "SELECT id, username, must_change_password, totp_secret FROM users WHERE username = @u",
                r => new User(r.Id("id"), r.Text("username"), r.Bool("must_change_password"), !r.IsNull("totp_secret")),
                ("u", AdminName)),
            cancellationToken);

    // Crea l'unico utente se non c'è ancora. Restituisce false se esiste già,
    // così un riavvio non rimette mano alla password.
    public async Task<bool> EnsureUserAsync(string password, bool mustChange, CancellationToken cancellationToken = default)
    {
        var hash = Passwords.Hash(password, iterations);
        var now  = clock.UtcNow;

        return await db.WriteAsync(async s =>
        {
            // The count and the insert run in the same write callback, so the user row is added
            // only while the table is still empty.
            if (await s.CountAsync("SELECT COUNT(*) FROM users").ConfigureAwait(false) > 0) return false;

            await s.ExecuteAsync(
                "INSERT INTO users (id, username, password_hash, must_change_password, totp_secret, created_at, updated_at) " +
                "VALUES (@id, @u, @h, @m, NULL, @t, @t)", cancellationToken,
                ("id", Ids.NewId(clock)), ("u", AdminName), ("h", hash), ("m", mustChange), ("t", now)).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<(LoginResult result, string? token)> SignInAsync(
        string password, string? code, string? userAgent, string? address, CancellationToken cancellationToken = default)
    {
        var user = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT id, password_hash, totp_secret FROM users WHERE username = @u",
            r => (id: r.Id("id"), password_hash: r.Text("password_hash"), totp_secret: r.BytesOrNull("totp_secret")),
            ("u", AdminName)), cancellationToken).ConfigureAwait(false);

        // A missing row comes back as the default tuple, with an empty id and null columns, and
        // that shape is read as no user.
        if (user.id == Guid.Empty && user.password_hash is null && user.totp_secret is null) return (LoginResult.NoUser, null);
        if (!Passwords.Verify(password, user.password_hash)) return (LoginResult.WrongPassword, null);

        // The code is required only when a sealed secret is stored; otherwise the password alone
        // opens a session.
        if (user.totp_secret is { } sealed2)
        {
            // A missing code is reported separately from a wrong one, so the caller can ask for
            // the code once the password is known to be correct.
            if (string.IsNullOrWhiteSpace(code)) return (LoginResult.SecondFactorNeeded, null);

            // The label "totp:" plus the user id must match the one used by Seal in
            // EnableSecondFactorAsync, and the opened text is the base64 form of the raw secret.
            var plain = secrets.Open("totp:" + user.id, sealed2);
            if (!AcceptCode(Convert.FromBase64String(plain), code)) return (LoginResult.WrongSecondFactor, null);
        }

        // The plain token goes back to the caller only; the session row stores its hash, so a copy
        // of the table cannot be replayed as a cookie.
        var token = Ids.NewToken(32);
        var now   = clock.UtcNow;

        await db.WriteAsync(s => s.ExecuteAsync(
            "INSERT INTO sessions (id, user_id, token_hash, user_agent, address, created_at, last_seen_at, expires_at) " +
            "VALUES (@id, @u, @h, @ua, @a, @t, @t, @e)", cancellationToken,
            ("id", Ids.NewId(clock)), ("u", user.id), ("h", HashToken(token)),
            ("ua", Truncate(userAgent, 300)), ("a", Truncate(address, 100)),
            ("t", now), ("e", now + MaxLifetime)), cancellationToken).ConfigureAwait(false);

        return (LoginResult.Ok, token);
    }

    // La sessione resta viva finché la manda il browser; un riavvio non la
    // tocca. Oltre la vita massima non si rinnova da sola.
    public async Task<SessionInfo?> ValidateAsync(string? token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(token)) return null;

        var now = clock.UtcNow;

        var found = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT s.id, s.created_at, s.last_seen_at, s.expires_at, u.id AS user_id, u.username, u.must_change_password, u.totp_secret " +
            "FROM sessions s JOIN users u ON u.id = s.user_id WHERE s.token_hash = @h",
            r => new
            {
                Id      = r.Id("id"),
                Created = r.Moment("created_at"),
                Seen    = r.Moment("last_seen_at"),
                Expires = r.Moment("expires_at"),
                User    = new User(r.Id("user_id"), r.Text("username"), r.Bool("must_change_password"), !r.IsNull("totp_secret"))
            },
            ("h", HashToken(token))), cancellationToken).ConfigureAwait(false);

        // The idle check uses >=: a session last seen at 08:00 is refused at exactly 20:00.
        if (found is null || now >= found.Expires || now - found.Seen >= IdleTimeout) return null;

        // last_seen_at is written at most about once a minute. Seen 30 seconds ago means no write;
        // seen 2 minutes ago means an update.
        if (now - found.Seen > TimeSpan.FromMinutes(1))
            await db.WriteAsync(s => s.ExecuteAsync(
                "UPDATE sessions SET last_seen_at = @t WHERE id = @id", cancellationToken,
                ("t", now), ("id", found.Id)), cancellationToken).ConfigureAwait(false);

        // The expiry returned is the fixed one from sign-in, not one extended by this request.
        return new SessionInfo(found.Id, found.User, found.Created, found.Expires);
    }

    public Task SignOutAsync(string? token, CancellationToken cancellationToken = default)
        => db.WriteAsync(s => s.ExecuteAsync("DELETE FROM sessions WHERE token_hash = @h",
            cancellationToken, ("h", HashToken(token!))), cancellationToken);

    // Cambiare la password spegne le altre sessioni: chi la rubava non resta.
    public async Task<bool> ChangePasswordAsync(Guid userId, string current, string replacement, Guid keepSession, CancellationToken cancellationToken = default)
    {
        var stored = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT password_hash FROM users WHERE id = @id", r => r.Text("password_hash"), ("id", userId)),
            cancellationToken).ConfigureAwait(false);

        // A wrong current password or an unknown id changes nothing and returns false.
        if (stored is null || !Passwords.Verify(current, stored)) return false;

        // The hash is computed before the write, so the write callback only runs the statements.
        var replacementHash = Passwords.Hash(replacement, iterations);
        var now = clock.UtcNow;

        await db.WriteAsync(async s =>
        {
            await s.ExecuteAsync(
                "UPDATE users SET password_hash = @h, must_change_password = @m, updated_at = @t WHERE id = @id", cancellationToken,
                ("h", replacementHash), ("m", false), ("t", now), ("id", userId)).ConfigureAwait(false);

            // Removes every session of the user except keepSession, so the caller's own browser
            // stays signed in while all others must log in again.
            await s.ExecuteAsync("DELETE FROM sessions WHERE user_id = @u AND id <> @keep", cancellationToken,
                ("u", userId), ("keep", keepSession)).ConfigureAwait(false);

            await LogAsync(s, "security.password", "cambiata", cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        return true;
    }

    // Il segreto viene preso da chi ha appena confermato il codice.
    public async Task<bool> EnableSecondFactorAsync(Guid userId, byte[] secret, string? code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The code must match the new secret before anything is stored, which proves the
        // authenticator holds the same secret; a successful check also consumes that time step.
        if (!AcceptCode(secret, code)) return false;

        var sealedSecret = secrets.Seal("totp:" + userId, Convert.ToBase64String(secret));

        await db.WriteAsync(async s =>
        {
            await s.ExecuteAsync("UPDATE users SET totp_secret = @s, updated_at = @t WHERE id = @id",
                cancellationToken, ("s", sealedSecret), ("t", clock.UtcNow), ("id", userId)).ConfigureAwait(false);

            await LogAsync(s, "security.second_factor", "attivato", cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        return true;
    }

    // Conferma che l'amministratore è davvero presente senza toccare la
    // sessione.
    public async Task<bool> ReauthenticateAsync(string password, string? code, CancellationToken cancellationToken = default)
    {
        // While the limiter reports a wait greater than zero, the request is refused without
        // reading the user or checking the password.
        if (_fresh.Begin(FreshAttempts) > TimeSpan.Zero) return false;

        var user = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT id, password_hash, totp_secret FROM users WHERE username = @u",
            r => (id: r.Id("id"), password_hash: r.Text("password_hash"), totp_secret: r.BytesOrNull("totp_secret")),
            ("u", AdminName)), cancellationToken).ConfigureAwait(false);

        // An empty password is refused here before any hash comparison.
        if ((user.id == Guid.Empty && user.password_hash is null && user.totp_secret is null)
            || string.IsNullOrEmpty(password) || !Passwords.Verify(password, user.password_hash))
            return false;

        if (user.totp_secret is { } sealed2)
        {
            var plain = secrets.Open("totp:" + user.id, sealed2);
            if (!AcceptCode(Convert.FromBase64String(plain), code)) return false;
        }

        // Only a full success is reported to the limiter, after both the password and any code
        // have passed.
        _fresh.Succeeded(FreshAttempts);
        return true;
    }

    public async Task<bool> DisableSecondFactorAsync(Guid userId, string password, string? code, CancellationToken cancellationToken = default)
    {
        var user = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT password_hash, totp_secret FROM users WHERE id = @id",
            r => (password_hash: r.Text("password_hash"), totp_secret: r.BytesOrNull("totp_secret")),
            ("id", userId)), cancellationToken).ConfigureAwait(false);

        // A missing user row reads as both columns null and returns false.
        if ((user.password_hash is null && user.totp_secret is null) || !Passwords.Verify(password, user.password_hash))
            return false;

        // When no secret is stored, the password alone is enough to clear the column.
        if (user.totp_secret is { } sealed2
            && !AcceptCode(Convert.FromBase64String(secrets.Open("totp:" + userId, sealed2)), code))
            return false;

        await db.WriteAsync(async s =>
        {
            await s.ExecuteAsync("UPDATE users SET totp_secret = NULL, updated_at = @t WHERE id = @id",
                cancellationToken, ("t", clock.UtcNow), ("id", userId)).ConfigureAwait(false);

            await LogAsync(s, "security.second_factor", "disattivato", cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Writes an audit row on the caller's session, so it shares the write callback with the change
    /// it records. The text is stored as JSON, so "attivato" becomes a quoted JSON string.
    /// </summary>
    private Task<int> LogAsync(DbSession s, string key, string what, CancellationToken cancellationToken)
        => s.ExecuteAsync(
            "INSERT INTO config_history (id, key, old_value, new_value, changed_by, created_at) " +
            "VALUES (@id, @k, NULL, @n, @by, @t)", cancellationToken,
            ("id", Ids.NewId(clock)), ("k", key), ("n", new DbJson(JsonSerializer.Serialize(what))), ("by", AdminName), ("t", clock.UtcNow));

    /// <summary>
    /// Turns a token into 64 lowercase hex characters. Sign-in, validation and sign-out must all
    /// use this same form to find the row.
    /// </summary>
    private static string HashToken(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Returns null and short strings unchanged, and cuts longer ones to their first length
    /// characters.
    /// </summary>
    private static string? Truncate(string? value, int length)
        => value is not null && value.Length > length ? value[..length] : value;
}
