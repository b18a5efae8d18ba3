namespace Torlefen.Access;

/// <summary>The service's answer to a login attempt.</summary>
public enum LoginResult
{
    /// <summary>
    /// Values are numbered from zero in declaration order. Adding a member anywhere but the end
    /// renumbers the ones after it.
    /// </summary>
    Ok,
    WrongPassword,
    SecondFactorNeeded,
    WrongSecondFactor,
    Locked,
    NoUser,
}
