using PelnoFen.Core.Domain;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Xtream;

/// <summary>
/// Račun koji je trenutno u upotrebi i njegova zadnja uspjela prijava. Promjena računa briše
/// prijavu, jer ona vrijedi samo za račun kojim je dobivena.
/// </summary>
public sealed class CurrentAccount
{
    readonly MutableState<XtreamAccount?> _account = new();
    readonly MutableState<XtreamAuth?> _auth = new();

    public XtreamAccount? Value => _account.Value;

    public IState<XtreamAccount?> Flow => _account;

    /// <summary>The provider's time zone from the last sign-in (catch-up URLs use it); UTC before one.</summary>
    public string ServerTimeZone => _auth.Value?.Server.Timezone is { Length: > 0 } zone ? zone : "UTC";

    public IState<XtreamAuth?> Auth => _auth;

    public void Set(XtreamAccount? account)
    {
        if (_account.Value != account) _auth.Value = null;
        _account.Value = account;
    }

    public void SetAuth(XtreamAuth auth) => _auth.Value = auth;
}
