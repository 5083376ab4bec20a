using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using LanveFen.Strings;
using Garvora.UI.Localization;

namespace LanveFen.App.Ui;

/// <summary>Hosts the shared sign-in screen inside the app surface and fires the hook once the
/// app reports the account added.</summary>
public sealed class SignInHost : System.Windows.Controls.UserControl
{
    // Device-code sign-in, with password sign-in and reset allowed as well.
    public static readonly SignInOptions Options =
        SignInOptions.DeviceCodeOnly with { AllowPassword = true, AllowReset = true };

    public SignInHost(AuthServices auth, System.Func<System.Threading.Tasks.Task> onSignedIn)
    {
        // The backend is tagged with the "windows" platform.
        Flow = new SignInFlow(new AuthServicesSignInBackend(auth, platform: "windows"), Options)
        {
            Language = GarvoraLanguage.Current,
        };
        // The handler is async void, so the flow does not wait for onSignedIn to finish.
        Flow.SignedIn += async delegate { await onSignedIn(); };
        Content = new SignInView(Flow, DisplayStrings.AppTitle);
    }

    public SignInFlow Flow { get; }
}
