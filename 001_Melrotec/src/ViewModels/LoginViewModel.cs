/*
 * Runs the sign-in form. SignInAsync checks the fields, awaits the injected authenticate delegate,
 * and either passes the returned session to onSignedIn or sets Error to one of the Text constants.
 * Password is wiped in a finally block whatever the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Auth;

namespace Melrotec.ViewModels;

/// <summary>
/// Экран входа: логин и пароль от сайта. Пароль после попытки очищается
/// в любом случае — нет причин держать его в памяти дольше нужного.
/// </summary>
public partial class LoginViewModel(
    Func<string, string, CancellationToken, Task<AuthResult>> authenticate,
    Action<Session> onSignedIn,
    string? login = null,
    string? notice = null) : ObservableObject
{
    public const string TextEmpty = "Впиши логин и пароль от сайта";

    public const string TextInvalid =
        "Неверный логин или пароль. Если пароль верный — напиши Игорю: аккаунт мог быть отключён";

    public const string TextRateLimited = "Слишком много попыток — подожди минуту";

    public const string TextRelogin = "Нужно войти заново";

    public const string TextUnavailable = "Вход временно недоступен — попробуй позже";

    /// <summary>
    /// Пояснение к входу; null — пояснения нет.
    /// </summary>
    public string? Notice { get; } = notice;

    [ObservableProperty] public partial string Login { get; set; } = login ?? string.Empty;
    [ObservableProperty] public partial string Password { get; set; } = string.Empty;

    /// <summary>Текст ошибки; null — ошибки нет.</summary>
    [ObservableProperty] public partial string? Error { get; set; }

    [RelayCommand]
    private async Task SignInAsync(CancellationToken ct)
    {
        // Cleared first so a message from the previous attempt does not stay visible while the new
        // one runs.
        Error = null;
        // A whitespace-only login counts as empty, but a password is rejected only when it is null
        // or empty, so a password of spaces is still sent.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password))
        {
            Error = TextEmpty;
            return;
        }

        AuthResult result;
        try
        {
            result = await authenticate(Login, Password, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is shown as Unavailable. Cancellation propagates out
            // of the command with Error left null, after finally has cleared the password.
            result = new AuthResult(AuthStatus.Unavailable, null, 0);
        }
        finally
        {
            Password = string.Empty; // пароль больше не нужен ни при каком исходе
        }

        switch (result.Status)
        {
            // An Ok status that carries no session does not match here and falls through to
            // default, which shows TextUnavailable.
            case AuthStatus.Ok when result.Session is { } session:
                onSignedIn(session);
                break;
            case AuthStatus.EmptyInput: Error = TextEmpty; break;
            case AuthStatus.InvalidCredentials: Error = TextInvalid; break;
            case AuthStatus.RateLimited: Error = TextRateLimited; break;
            default: Error = TextUnavailable; break;
        }
    }
}
