// Stand-in for the maker's sign-in screen (Garvora.Auth.UI) and language setting: plain WPF.
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Auth.Screens;
using Garvora.UI.Controls;

namespace Garvora.Auth.UI
{
    /// <summary>E-mail, a password where the options allow it, a sign-in button and the flow's error.</summary>
    public sealed class SignInView : UserControl
    {
        public SignInView(SignInFlow flow, string title)
        {
            var stack = new StackPanel();
            stack.Children.Add(Kit.Text(title, "Garvora.Text.Headline"));
            stack.Children.Add(Kit.Label("E-mail"));
            var email = new TextBox { MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }.TestId("sign-in-email");
            stack.Children.Add(email);
            PasswordBox? password = null;
            if (flow.Options.AllowPassword)
            {
                stack.Children.Add(Kit.Label("Password"));
                password = new PasswordBox { MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }.TestId("sign-in-password");
                stack.Children.Add(password);
            }
            var error = Kit.Text("", space: 8).TestId("sign-in-error");
            error.Foreground = Brushes.Firebrick;
            var signIn = Kit.Button("Sign in", true, "sign-in-submit");
            signIn.Margin = new Thickness(0, 20, 0, 0);
            signIn.IsDefault = true;
            signIn.Click += async (_, _) =>
            {
                signIn.IsEnabled = false;
                await flow.SignInAsync(email.Text, password?.Password);
                signIn.IsEnabled = true;
            };
            stack.Children.Add(signIn);
            stack.Children.Add(error);
            flow.Error.Changed += e => Dispatcher.BeginInvoke(() => error.Text = e ?? "");
            Content = Kit.Centered(stack, 400);
        }
    }

    public static class SystemBrowser
    {
        public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}

namespace Garvora.UI.Localization
{
    public static class GarvoraLanguage
    {
        public static string Current => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
