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

    // The same answers under the names the sign-in form uses.
    Accepted = Ok,
    FactorRequired = SecondFactorNeeded,
    SecondFactorInvalid = WrongSecondFactor,
}
