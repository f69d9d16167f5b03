/*
 * Drives the account screen through sign-in, a restart whose saved session has been revoked, and
 * sign-out, against the shared test hub server. The test completes the browser step itself by
 * requesting the URL the hub last opened. Until turns a view model's change notifications into a
 * task with a time limit. Each wait is created before the action that satisfies it. Every run uses
 * a fresh app id, and its data folder is deleted in the finally block.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evnomex.Avalonia.Localization;
using Evnomex.Avalonia.ViewModels;
using Evnomex.Avalonia.Views;
using Evnomex.Hub;
using Evnomex.Tests.Hub;
using Xunit;

namespace Evnomex.Tests.Views;

/// <summary>The account screen and the profile against the stand-in's account service; the test plays the browser.</summary>
public sealed class SignInTests(StandInHub server) : IClassFixture<StandInHub>
{
    [AvaloniaFact]
    public async Task SignInShowsTheAccountAndSignOutReturnsToTheAccountScreen()
    {
        // The random app id gives this run its own data root, so saved account files from other
        // runs cannot leak in.
        var hub = new HubServices(server.Config("evnomex-test-" + Guid.NewGuid().ToString("N")));
        try
        {
            var shell = new ShellViewModel(hub, "1.2.3");
            var view = new SignInView { DataContext = shell };
            var window = new Window { Width = 1400, Height = 900, Content = view };
            window.Show();
            await shell.InitializeAsync();
            Assert.True(shell.ShowSignIn);

            // Until subscribes as soon as it is called, so it is called before Execute; a change
            // raised during Execute is still caught.
            var signedIn = Until(shell, () => !shell.IsSigningIn);
            shell.SignInWithGarvetra.Execute(null);
            window.UpdateLayout();
            // While sign-in waits on the browser, the view must show the copy-link text and that
            // text must actually be visible.
            Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Localizer.Current["signin.copyLink"] && t.IsEffectivelyVisible);
            (await server.Http.GetAsync(hub.Browser.LastUrl + "&user=Alice", TestContext.Current.CancellationToken)).Dispose();
            await signedIn;
            Assert.Equal("", shell.SignInError);
            Assert.False(shell.ShowSignIn);
            // The initials come from the display name, so "Alice" gives "A".
            Assert.Equal(("Alice", "A", Localizer.Current["account.signedIn"]), (shell.DisplayName, shell.Initials, shell.AccountLabel));
            Assert.Equal("garvetra", hub.Settings.Account);

            // The next start restores the account; a session ended at the service drops it to a guest.
            var next = new ShellViewModel(new HubServices(server.Config(hub.Config.AppId)), "1.2.3");
            // The first shell saved a refresh token in account.json. It is revoked at the issuer
            // so that the second shell's restore is rejected.
            var token = JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataRoot, "account.json")))!["refreshToken"]!.GetValue<string>();
            (await server.Http.PostAsync(hub.Config.Auth.Issuer + "/protocol/openid-connect/revoke",
                new FormUrlEncodedContent([new("token", token)]), TestContext.Current.CancellationToken)).Dispose();
            var dropped = Until(next, () => next.Identity is { IsGuest: true });
            await next.InitializeAsync();
            await dropped;
            Assert.Equal("guest", next.Hub.ActiveAuth?.Name);
            next.Shutdown();

            var signedOut = Until(shell, () => shell.ShowSignIn);
            shell.SignOut.Execute(null);
            await signedOut;
            Assert.False(shell.IsSignedIn);
            Assert.Null(hub.ActiveAuth);
            window.Close();
            shell.Shutdown();
        }
        finally
        {
            // The folder is deleted recursively even when an assert fails, because it belongs only
            // to this run.
            if (Directory.Exists(hub.DataRoot)) Directory.Delete(hub.DataRoot, true);
        }
    }

    /// <summary>
    /// Until completes on the first property change after which done() returns true. A condition
    /// that is already true will not complete it until another change is raised. The handler stays
    /// attached, and TrySetResult ignores later hits.
    /// </summary>
    private static Task Until(INotifyPropertyChanged model, Func<bool> done)
    {
        var reached = new TaskCompletionSource();
        model.PropertyChanged += (_, _) => { if (done()) reached.TrySetResult(); };
        // Bounded, so a broken flow fails instead of hanging.
        return reached.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
