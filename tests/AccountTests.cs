using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Drives LauncherForm through its own fields and buttons against the stand-in account service.
/// </summary>
[Collection("programs")]
public sealed class AccountTests
{
    private static string NewEmail() { return "player-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@cydeza.ua"; }

    private static void Fill(Window<LauncherForm> window, string field, string text) { window.Do(form => ((TextBox)Sandbox.Field(form, field)).Text = text); }

    /// <summary>
    /// Only direct children of the surface panel are searched, and First throws when no button
    /// carries the label, so a missing or renamed button fails the test at that press.
    /// </summary>
    private static void Press(Window<LauncherForm> window, string label) { window.Do(form => ((Panel)Sandbox.Field(form, "surface")).Controls.OfType<Button>().First(button => button.Text == label).PerformClick()); }

    private static string Feedback(Window<LauncherForm> window) { return window.On(form => ((Label)Sandbox.Field(form, "feedback")).Text); }

    /// <summary>
    /// A null feedback matches any text, so only the page is awaited. The description passed to
    /// Until names the expected page and text if the 30-second wait runs out.
    /// </summary>
    private static void Reach(Window<LauncherForm> window, AccountPage page, string feedback)
    {
        window.Until(form => (AccountPage)Sandbox.Field(form, "page") == page && (feedback == null || ((Label)Sandbox.Field(form, "feedback")).Text == feedback), page + " «" + feedback + "»");
    }

    /// <summary>
    /// A confirmed account made through the launcher's own AccountApi, for the jobs that start
    /// signed out.
    /// </summary>
    private static async Task<string> Confirmed(string password)
    {
        string email = NewEmail();
        using (var api = new AccountApi())
        {
            AccountResponse registered = await api.Post("register", new { email, password }, null, CancellationToken.None);
            Assert.True((await api.Post("verify", new { email, code = Sandbox.Mail(email), requestId = registered.requestId }, null, CancellationToken.None)).ok);
        }
        return email;
    }

    /// <summary>
    /// Placeholder FiveM.exe and GTA5.exe, so that Play asks for a ticket instead of opening the
    /// game-files dialog.
    /// </summary>
    private static void GameFiles()
    {
        string game = Directory.CreateDirectory(Path.Combine(Sandbox.Home, "GTA V")).FullName;
        // This is the per-user path HasFiveM checks. Under the run's fresh HOME it starts out
        // empty.
        string fivem = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM")).FullName;
        File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
        File.WriteAllText(Path.Combine(fivem, "FiveM.exe"), "");
        // The saved folder is the one holding the placeholder GTA5.exe, so HasGame and HasFiveM
        // both answer true. Empty files are enough because only their existence is checked.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LauncherConfig.InstallRegistryKey)) key.SetValue("GameDirectory", game);
    }

    private static void Register(Window<LauncherForm> window, string email, string password)
    {
        // The helper presses Register from the Login page, so it expects the window to start
        // there.
        Press(window, "Зареєструватися");
        Fill(window, "email", email);
        Fill(window, "password", password);
        Fill(window, "repeated", password);
        // Tab from the email field goes on to the password, not to the main button.
        Assert.Equal("password", window.On(form => { form.SelectNextControl((Control)Sandbox.Field(form, "email"), true, true, true, false); return form.ActiveControl == Sandbox.Field(form, "password") ? "password" : form.ActiveControl?.Text; }));
        Press(window, "Надіслати код");
        Reach(window, AccountPage.ConfirmEmail, "Перевір пошту та папку «Спам».");
    }

    private static void SignIn(Window<LauncherForm> window, string email, string password)
    {
        Fill(window, "email", email);
        Fill(window, "password", password);
        Press(window, "Увійти");
        // Only reaching Home counts here, whatever message it shows.
        Reach(window, AccountPage.Home, null);
    }

    [Fact]
    public void RegisterConfirmAndSignIn()
    {
        string email = NewEmail();
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            Register(window, email, "correct horse");
            // The register code is read and dropped, so the next Mail call returns the code
            // printed for the resend. Verifying with that code also shows that the resend replaced
            // the old one.
            Sandbox.Mail(email);
            Press(window, "Повторити лист");
            Reach(window, AccountPage.ConfirmEmail, "Запит прийнято. Перевір пошту.");
            Fill(window, "code", Sandbox.Mail(email));
            Press(window, "Підтвердити");
            Reach(window, AccountPage.Login, "Пошту підтверджено. Тепер можна увійти.");
            SignIn(window, email, "correct horse");
            // The Home page shows the signed-in address as a label of its own.
            Assert.True(window.On(form => ((Panel)Sandbox.Field(form, "surface")).Controls.OfType<Label>().Any(label => label.Text == email)));
        }
    }

    [Fact]
    public async Task RecoverAndResetThePassword()
    {
        // The account is confirmed outside the window, so the window opens signed out on Login.
        string email = await Confirmed("forgotten one");
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            Press(window, "Забув пароль");
            Fill(window, "email", email);
            Press(window, "Надіслати код");
            // The feedback is the same for any address, so it cannot tell whether the account
            // exists. A code is still printed because this account does.
            Reach(window, AccountPage.ResetPassword, "Якщо акаунт існує, код надійде на пошту.");
            // Dropping the first reset code means the code filled in below is the second one
            // printed for this address.
            Sandbox.Mail(email);
            Press(window, "Повторити лист");
            Reach(window, AccountPage.ResetPassword, "Запит прийнято. Перевір пошту.");
            Fill(window, "code", Sandbox.Mail(email));
            Fill(window, "password", "remembered now");
            Press(window, "Зберегти пароль");
            Reach(window, AccountPage.Login, "Пароль змінено. Увійди з новим паролем.");
            // Signing in with the new password shows that the reset reached the service and not
            // only the form.
            SignIn(window, email, "remembered now");
        }
    }

    [Fact]
    public async Task PlayShowsAndCopiesTheTicket()
    {
        GameFiles();
        string email = await Confirmed("ready to play");
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            SignIn(window, email, "ready to play");
            Press(window, "Копіювати код і грати");
            window.Until(form => ((TextBox)Sandbox.Field(form, "ticketBox")).TextLength == 32, "a ticket");
            string ticket = window.On(form => ((TextBox)Sandbox.Field(form, "ticketBox")).Text);
            Assert.Matches("\\A[A-F0-9]{32}\\z", ticket);
            // The clipboard is read inside On, so it runs on the STA UI thread that Windows Forms
            // clipboard access needs.
            Assert.Equal(ticket, window.On(form => Clipboard.GetText()));
            // The clipboard is overwritten first, so the next comparison proves the copy button
            // wrote the ticket again.
            window.Do(form => Clipboard.SetText("something else"));
            Press(window, "Копіювати код");
            Assert.Equal(ticket, window.On(form => Clipboard.GetText()));
            Assert.Equal("Код скопійовано. Встав його у вікні входу FiveM.", Feedback(window));
        }
    }

    [Fact]
    public async Task LogOutDropsTheSession()
    {
        GameFiles();
        string email = await Confirmed("leaving soon");
        using (var api = new AccountApi())
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            SignIn(window, email, "leaving soon");
            // The private session field holds the bearer token, kept so it can be tried again
            // after logout.
            string token = window.On(form => (string)Sandbox.Field(form, "session"));
            Press(window, "Вийти");
            Assert.Equal(AccountPage.Login, window.On(form => (AccountPage)Sandbox.Field(form, "page")));
            // The logout request may finish after the page has changed, so the old token is
            // retried every 50 ms. The test fails if it still gets a ticket after 30 seconds.
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); (await api.Post("join-ticket", new { }, token, CancellationToken.None)).error != "unauthorized"; Thread.Sleep(50))
                Assert.True(DateTime.UtcNow < end, "the old token still gets tickets");

            // A session the service no longer accepts is dropped when Play asks for a ticket.
            SignIn(window, email, "leaving soon");
            // Logging the new token out directly with the service leaves the form holding a
            // session the service now rejects.
            Assert.True((await api.Post("logout", new { }, window.On(form => (string)Sandbox.Field(form, "session")), CancellationToken.None)).ok);
            Press(window, "Копіювати код і грати");
            Reach(window, AccountPage.Login, "Сесія закінчилася. Увійди ще раз.");
            // Beyond the page change, the stale token itself is cleared from the form.
            Assert.Null(window.On(form => Sandbox.Field(form, "session")));
        }
    }

    [Fact]
    public void SignInRefusals()
    {
        string email = NewEmail();
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            Register(window, email, "not yet confirmed");
            // The test relies on the email field keeping its text across pages, so only the
            // password is entered again.
            Press(window, "До входу");
            Fill(window, "password", "not yet confirmed");
            Press(window, "Увійти");
            // An unconfirmed account is sent to the confirmation page with its own message, not a
            // credentials error.
            Reach(window, AccountPage.ConfirmEmail, "Запроси новий код або введи наявний.");
            Press(window, "До входу");
            Fill(window, "password", "a wrong password");
            Press(window, "Увійти");
            Reach(window, AccountPage.Login, "Адреса або пароль неправильні.");
        }
    }

    /// <summary>
    /// With the stand-in stopped, any request would end as "unavailable", so each rule's own
    /// message shows it refused the input before a request.
    /// </summary>
    [Fact]
    public void BadInputIsRefusedBeforeAnyRequestAndAnAbsentServiceIsReported()
    {
        Sandbox.StopStub();
        try
        {
            using (var window = new Window<LauncherForm>(() => new LauncherForm()))
            {
                Press(window, "Зареєструватися");
                // Each row holds email, password, repeated password and expected feedback. The
                // display-name form is refused as an email. "too short" has 9 characters, under
                // the minimum of 10. 65 ї letters pass on length but are 130 UTF-8 bytes, over
                // 128. The last row differs only in case.
                foreach (var input in new[] {
                    new[] { "not an email", "long enough", "long enough", "Введи коректну електронну пошту." },
                    new[] { "Name <who@cydeza.ua>", "long enough", "long enough", "Введи коректну електронну пошту." },
                    new[] { "who@cydeza.ua", "too short", "too short", "Пароль від 10 символів, до 128 байтів." },
                    new[] { "who@cydeza.ua", new string('ї', 65), new string('ї', 65), "Пароль від 10 символів, до 128 байтів." },
                    new[] { "who@cydeza.ua", "long enough", "long enougH", "Паролі не збігаються." } })
                {
                    Fill(window, "email", input[0]);
                    Fill(window, "password", input[1]);
                    Fill(window, "repeated", input[2]);
                    Press(window, "Надіслати код");
                    Assert.Equal(input[3], Feedback(window));
                }
                Press(window, "До входу");
                Press(window, "Забув пароль");
                // This reaches the reset form without a request, so the code rule can be checked
                // with no service running.
                Press(window, "У мене є код");
                Fill(window, "code", "12345");
                Fill(window, "password", "long enough");
                Press(window, "Зберегти пароль");
                // Five digits fail the six-digit rule before any request is made.
                Assert.Equal("Введи шість цифр із листа.", Feedback(window));
                Press(window, "До входу");
                Fill(window, "password", "long enough");
                Press(window, "Увійти");
                // Input that passes the rules does go out, and with nothing listening the form
                // stays on Login and reports the service as unavailable.
                Reach(window, AccountPage.Login, "Сервіс тимчасово недоступний. Спробуй пізніше.");
            }
        }
        finally { Sandbox.StartStub(); }
    }
}
