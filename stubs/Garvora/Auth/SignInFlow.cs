// Stand-in for the maker's shared sign-in screen logic (Garvora.Auth.Screens), without its UI.
using Garvora.Device;

namespace Garvora.Auth
{
    /// <summary>Which ways of signing in the screen offers.</summary>
    public sealed record SignInOptions(bool DeviceCode, bool AllowPassword, bool AllowReset)
    {
        public static SignInOptions DeviceCodeOnly { get; } = new(true, false, false);
    }

    /// <summary>Signs the flow's e-mail in through <see cref="AuthServices"/> for one platform.</summary>
    public sealed class AuthServicesSignInBackend(AuthServices auth, string platform)
    {
        private readonly string _platform = platform;   // the maker's service tags the session with it; the stand-in keeps none

        public Task SignInAsync(string email, string? password, CancellationToken ct = default) => auth.SignInAsync(email, ct);
    }
}

namespace Garvora.Auth.Screens
{
    /// <summary>The sign-in screen's state: the error of the last try, and <see cref="SignedIn"/> after one that succeeds.</summary>
    public sealed class SignInFlow(AuthServicesSignInBackend backend, SignInOptions options)
    {
        public SignInOptions Options { get; } = options;
        public string Language { get; set; } = "en";
        public StateCell<string?> Error { get; } = new(null);

        public event Action? SignedIn;

        public async Task SignInAsync(string email, string? password, CancellationToken ct = default)
        {
            Error.Value = null;
            try
            {
                await backend.SignInAsync(email, password, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Error.Value = ex.Message;
                return;
            }
            SignedIn?.Invoke();
        }
    }
}
