/*
 * One window that takes a player through email sign-up, confirmation, password recovery and login
 * against a remote account service, then fetches a join ticket and hands it to FiveM. OpenPage
 * rebuilds the left panel for each AccountPage and stores the new text boxes in fields that
 * Submit, Resend and Play read. Submit checks the input, posts to an endpoint chosen by the
 * current page, and picks the next page from the reply. State kept across pages is the typed
 * address, the pending registration request and the login session. The lifetime token is passed to
 * every request, and after each await the code stops if the form is disposed or closing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Shared by all account requests and disposed together with the form.
    /// </summary>
    private readonly AccountApi api;
    /// <summary>
    /// Cancelled when the form starts closing, so pending requests and the update check end early.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Loaded once in the constructor and disposed in Dispose; hero is painted behind the controls
    /// on every background paint.
    /// </summary>
    private readonly Image hero, mark;
    /// <summary>
    /// Emptied and refilled by every OpenPage call; SetBusy enables and disables only the controls
    /// placed on it.
    /// </summary>
    private readonly Panel surface;
    private readonly Label appStatus;
    private Label feedback;
    private readonly Button updateButton;
    /// <summary>
    /// Null whenever the current page has no such field. Submit reads this to decide which checks
    /// to run, so a stale reference would validate a disposed box.
    /// </summary>
    private TextBox email, password, code, repeated, ticketBox;
    private Button mainButton;
    private AccountPage page;
    /// <summary>
    /// Carries the email between pages so each new form starts with the last address typed.
    /// </summary>
    private string address = "";
    /// <summary>
    /// Token from a successful login, sent with join-ticket and logout requests; null while logged
    /// out.
    /// </summary>
    private string session;
    /// <summary>
    /// The requestId returned by register, plus the address it was issued for. It is only used
    /// while that address matches the current one.
    /// </summary>
    private string verificationId;
    private string verificationEmail;
    /// <summary>
    /// Set by SetBusy; Submit, Resend and LogOut return at once while it is true, so a double click
    /// cannot send a second request.
    /// </summary>
    private bool busy;

    internal LauncherForm()
    {
        api = new AccountApi();
        lifetime = new CancellationTokenSource();
        hero = LauncherConfig.Art("hero.jpg");
        mark = LauncherConfig.Art("brand.png");
        surface = new Panel();
        Text = "CYDEZA UA · GTA V";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(1050, 648);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = CydezaTheme.Back;
        Font = CydezaTheme.Normal;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

        Panel top = new Panel();
        top.Bounds = new Rectangle(0, 0, ClientSize.Width, 74);
        top.BackColor = CydezaTheme.Back;
        PictureBox icon = new PictureBox();
        icon.Image = mark;
        icon.SizeMode = PictureBoxSizeMode.Zoom;
        icon.Bounds = new Rectangle(29, 18, 37, 37);
        icon.TabStop = false;
        top.Controls.Add(icon);
        Label name = CydezaTheme.Label("CYDEZA UA", new Rectangle(78, 15, 145, 29), new Font("Segoe UI", 16F, FontStyle.Bold), CydezaTheme.White);
        top.Controls.Add(name);
        top.Controls.Add(CydezaTheme.Label("GTA V ROLEPLAY", new Rectangle(80, 43, 150, 18), CydezaTheme.Small, CydezaTheme.Muted));
        // Top-bar buttons are placed from the right edge. At width 1050 they start at 641, 743 and
        // 879, and the last one ends at 1024, leaving the same 26 px margin the left panel uses.
        AddButton(top, "Сайт", ClientSize.Width - 409, 19, 91, 36, false, delegate(object sender, EventArgs args) { OpenLink(LauncherConfig.Website); });
        updateButton = AddButton(top, "Оновлення", ClientSize.Width - 307, 19, 125, 36, false, delegate(object sender, EventArgs args) { ShowUpdates(); });
        AddButton(top, "Ігрові файли", ClientSize.Width - 171, 19, 145, 36, false, delegate(object sender, EventArgs args) { ShowGameSetup(); });
        Controls.Add(top);

        surface.Bounds = new Rectangle(26, 98, 438, 494);
        surface.BackColor = CydezaTheme.Surface;
        surface.TabIndex = 0;
        Controls.Add(surface);

        appStatus = CydezaTheme.Label("CYDEZA UA · " + LauncherConfig.Version, new Rectangle(27, 612, ClientSize.Width - 55, 24), CydezaTheme.Small, CydezaTheme.Muted);
        appStatus.BackColor = CydezaTheme.Back;
        Controls.Add(appStatus);

        // Builds the login page before the window is shown, so feedback and the main button exist
        // before any handler runs.
        OpenPage(AccountPage.Login, null);

        // The update check runs only once the window is visible. If the form closes mid-check, the
        // cancellation is swallowed, and the disposal test keeps the handler off controls that no
        // longer exist.
        Shown += async delegate(object sender, EventArgs args)
        {
            try
            {
                var latest = await UpdateDialog.CheckNewVersion(lifetime.Token);
                if (!IsDisposed && !lifetime.IsCancellationRequested && latest != null)
                {
                    updateButton.Text = "Оновити";
                    appStatus.Text = "Доступна версія " + latest + " · «Оновити»";
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        };
    }

    /// <summary>
    /// Paints the hero image so it covers the area between the top bar and the footer. Scale is the
    /// larger of the two ratios. For a 1920×1080 image on the 1050×532 area that is 0.547, so it is
    /// drawn 1050×590 at y = 73 − 29 = 44, and the clip trims the overflow. The image is anchored
    /// to the right edge, and a left-half gradient fades it into the background colour.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(CydezaTheme.Back);
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Rectangle visual = new Rectangle(0, 73, ClientSize.Width, ClientSize.Height - 116);
        double scale = Math.Max(visual.Width / (double)hero.Width, visual.Height / (double)hero.Height);
        Rectangle source = new Rectangle(visual.Right - (int)(hero.Width * scale), visual.Top + (visual.Height - (int)(hero.Height * scale)) / 2, (int)(hero.Width * scale), (int)(hero.Height * scale));
        GraphicsState state = e.Graphics.Save();
        e.Graphics.SetClip(visual);
        e.Graphics.DrawImage(hero, source);
        Rectangle fade = new Rectangle(0, visual.Y, Math.Max(1, visual.Width / 2), visual.Height);
        using (LinearGradientBrush shade = new LinearGradientBrush(fade, CydezaTheme.Back, Color.Transparent, 0F))
            e.Graphics.FillRectangle(shade, fade);
        // Restoring the saved state lifts the clip, so the footer divider below can be drawn at y
        // = 606, just above the status label at 612.
        e.Graphics.Restore(state);
        using (Pen line = new Pen(Color.FromArgb(65, 44, 53)))
            e.Graphics.DrawLine(line, 26, ClientSize.Height - 42, ClientSize.Width - 26, ClientSize.Height - 42);
    }

    /// <summary>
    /// Returns the button so callers such as the constructor and OpenPage can keep a reference to
    /// it.
    /// </summary>
    private static Button AddButton(Control parent, string label, int x, int y, int w, int h, bool primary, EventHandler action)
    {
        Button b = CydezaTheme.Button(label, new Rectangle(x, y, w, h), primary);
        b.Click += action;
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Disposing a child removes it from surface.Controls, which is what lets the loop end.
    /// AcceptButton is dropped first because it points at a button being disposed.
    /// </summary>
    private void ClearSurface()
    {
        AcceptButton = null;
        while (surface.Controls.Count > 0) surface.Controls[0].Dispose();
        // Cleared so the next page's checks see only the fields that page creates.
        email = password = code = repeated = null;
        ticketBox = null;
        mainButton = null;
    }

    /// <summary>
    /// Adds a caption label and a borderless TextBox inside a coloured host panel, 22 px lower. The
    /// TextBox's Parent is that host panel, which OpenPage uses for tab order and SetBusy disables.
    /// </summary>
    private TextBox Field(string title, int y, bool secret, int maxLength, string text)
    {
        surface.Controls.Add(CydezaTheme.Label(title, new Rectangle(26, y, 385, 20), CydezaTheme.Small, CydezaTheme.Muted));
        Panel host = new Panel();
        host.Bounds = new Rectangle(26, y + 22, 386, 36);
        host.BackColor = CydezaTheme.Entry;
        TextBox value = new TextBox();
        value.Bounds = new Rectangle(10, 7, 364, 25);
        value.Font = CydezaTheme.Normal;
        value.BorderStyle = BorderStyle.None;
        value.ForeColor = CydezaTheme.White;
        value.BackColor = CydezaTheme.Entry;
        value.MaxLength = maxLength;
        value.Text = text ?? "";
        value.UseSystemPasswordChar = secret;
        value.AccessibleName = title;
        host.Controls.Add(value);
        surface.Controls.Add(host);
        return value;
    }

    private void OpenPage(AccountPage target, string message)
    {
        // Saves what was typed before the old fields are disposed, so the address carries over to
        // the next page.
        if (email != null) address = email.Text.Trim();
        page = target;
        ClearSurface();
        string title, body, action;
        switch (target)
        {
        case AccountPage.Register: title = "Створити акаунт"; body = "Надішлемо код підтвердження на твою пошту."; action = "Надіслати код"; break;
        case AccountPage.ConfirmEmail: title = "Підтвердити пошту"; body = "Введи шестизначний код із листа."; action = "Підтвердити"; break;
        case AccountPage.Recover: title = "Відновити пароль"; body = "Вкажи пошту, яку використав під час реєстрації."; action = "Надіслати код"; break;
        case AccountPage.ResetPassword: title = "Новий пароль"; body = "Введи код із листа та встанови новий пароль."; action = "Зберегти пароль"; break;
        case AccountPage.Home: title = "Місто чекає"; body = "Підтверджений акаунт готовий до входу на CYDEZA UA."; action = "Копіювати код і грати"; break;
        // The default case covers Login.
        default: title = "Вхід у CYDEZA UA"; body = "Увійди за поштою, щоб перейти до гри."; action = "Увійти"; break;
        }
        surface.Controls.Add(CydezaTheme.Label(title, new Rectangle(25, 23, 390, 52), CydezaTheme.Title, CydezaTheme.White));
        surface.Controls.Add(CydezaTheme.Label(body, new Rectangle(26, 79, 382, 50), CydezaTheme.Normal, CydezaTheme.Muted));
        if (target == AccountPage.Home)
        {
            // Home has no editable fields. It shows the signed-in address and a read-only box that
            // Play fills with the join ticket.
            surface.Controls.Add(CydezaTheme.Label(address, new Rectangle(26, 143, 385, 38), CydezaTheme.Bold, CydezaTheme.White));
            ticketBox = Field("Код входу в гру", 197, false, 64, "");
            ticketBox.ReadOnly = true;
            ticketBox.TabStop = false;
            // The box is empty until Play succeeds, so copying is skipped before then.
            AddButton(surface, "Копіювати код", 26, 420, 183, 38, false, delegate(object sender, EventArgs args) { if (ticketBox.TextLength != 0) CopyTicket(); });
            AddButton(surface, "Вийти", 220, 420, 192, 38, false, async delegate(object sender, EventArgs args) { await LogOut(); });
        }
        else
        {
            email = Field("Електронна пошта", 130, false, 254, address);
            // Fields step down 72 px (130, 202, 274). The same password reference is used for the
            // new password on ResetPassword, so one check in Submit covers login, registration and
            // reset.
            if (target == AccountPage.Login || target == AccountPage.Register) password = Field(target == AccountPage.Register ? "Пароль · від 10 символів" : "Пароль", 202, true, 128, "");
            if (target == AccountPage.Register) repeated = Field("Повтори пароль", 274, true, 128, "");
            if (target == AccountPage.ConfirmEmail || target == AccountPage.ResetPassword) code = Field("Шестизначний код", 202, false, 6, "");
            if (target == AccountPage.ResetPassword) password = Field("Новий пароль · від 10 символів", 274, true, 128, "");
            if (target == AccountPage.Login)
            {
                AddButton(surface, "Зареєструватися", 26, 420, 183, 38, false, delegate(object sender, EventArgs args) { OpenPage(AccountPage.Register, null); });
                AddButton(surface, "Забув пароль", 220, 420, 192, 38, false, delegate(object sender, EventArgs args) { OpenPage(AccountPage.Recover, null); });
            }
            else
            {
                AddButton(surface, "До входу", 26, 420, 183, 38, false, delegate(object sender, EventArgs args) { OpenPage(AccountPage.Login, null); });
                // Offered only after a registration request returned a requestId.
                if (target == AccountPage.Register && !string.IsNullOrEmpty(verificationId)) AddButton(surface, "У мене є код", 220, 420, 192, 38, false, delegate(object sender, EventArgs args) { OpenPage(AccountPage.ConfirmEmail, null); });
                if (target == AccountPage.Recover) AddButton(surface, "У мене є код", 220, 420, 192, 38, false, delegate(object sender, EventArgs args) { OpenPage(AccountPage.ResetPassword, null); });
                if (target == AccountPage.ConfirmEmail || target == AccountPage.ResetPassword) AddButton(surface, "Повторити лист", 220, 420, 192, 38, false, async delegate(object sender, EventArgs args) { await Resend(); });
            }
        }
        // Starts at y 368, directly below the feedback label at 334, and sends every page's form
        // through Submit.
        mainButton = AddButton(surface, action, 26, 368, 386, 43, true, async delegate(object sender, EventArgs args) { await Submit(); });
        // On Home the main button is first in tab order. On other pages it shares the last field's
        // tab index and, added later, follows it, before the page's other buttons.
        mainButton.TabIndex = target == AccountPage.Home ? 0 : (repeated ?? password ?? code ?? email).Parent.TabIndex;
        AcceptButton = mainButton;
        feedback = CydezaTheme.Label("", new Rectangle(26, 334, 388, 32), CydezaTheme.Small, CydezaTheme.Success);
        surface.Controls.Add(feedback);
        // A message passed in by the caller always shows in the success colour. Errors are set
        // afterwards with SetFeedback.
        if (!string.IsNullOrEmpty(message)) SetFeedback(message, true);
        // Focus goes to the code field when there is one, because the email there is usually
        // already filled in.
        if (target == AccountPage.Home) mainButton.Focus(); else if (code != null) code.Focus(); else if (email != null) email.Focus();
    }

    private void SetFeedback(string text, bool success)
    {
        // Bright marks errors; Success marks progress and confirmations.
        feedback.ForeColor = success ? CydezaTheme.Success : CydezaTheme.Bright;
        feedback.Text = text;
    }

    /// <summary>
    /// Disabling a host panel also disables its TextBox. Labels stay as they are, and the top-bar
    /// buttons are outside surface, so they remain usable while busy.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        foreach (Control control in surface.Controls)
            if (control is Button || control is Panel) control.Enabled = !value;
        UseWaitCursor = value;
    }

    private static bool ValidEmail(string input)
    {
        if (input.Length == 0 || input.Length > 254 || input.IndexOf('@') <= 0) return false;
        try { return new MailAddress(input).Address == input; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Length counts UTF-16 characters, but the upper limit counts UTF-8 bytes. Seventy Cyrillic
    /// letters are 140 bytes and fail, even though the field allows 128 characters.
    /// </summary>
    private static bool ValidPassword(string input)
    {
        return input.Length >= 10 && Encoding.UTF8.GetByteCount(input) <= 128;
    }

    /// <summary>
    /// Checks run in screen order and stop at the first failure, focusing that field. The page is
    /// copied into active before the await, and the reply is handled for that page.
    /// </summary>
    private async Task Submit()
    {
        if (busy) return;
        if (page == AccountPage.Home) { await Play(); return; }
        address = email.Text.Trim();
        if (!ValidEmail(address)) { SetFeedback("Введи коректну електронну пошту.", false); email.Focus(); return; }
        if (password != null && !ValidPassword(password.Text)) { SetFeedback("Пароль від 10 символів, до 128 байтів.", false); password.Focus(); return; }
        if (repeated != null && repeated.Text != password.Text) { SetFeedback("Паролі не збігаються.", false); repeated.Focus(); return; }
        // \A and \z require exactly six ASCII digits once surrounding spaces are trimmed.
        if (code != null && !Regex.IsMatch(code.Text.Trim(), "\\A[0-9]{6}\\z")) { SetFeedback("Введи шість цифр із листа.", false); code.Focus(); return; }
        AccountPage active = page;
        // A code can be confirmed only with a requestId issued for this same address. Otherwise
        // the user is sent back to registration.
        if (active == AccountPage.ConfirmEmail && !HasPendingVerification())
        {
            OpenPage(AccountPage.Register, "Розпочни реєстрацію, щоб отримати новий код.");
            return;
        }
        string endpoint;
        object body;
        switch (active)
        {
        case AccountPage.Register: endpoint = "register"; body = new { email = address, password = password.Text }; break;
        case AccountPage.ConfirmEmail: endpoint = "verify"; body = new { email = address, code = code.Text.Trim(), requestId = verificationId }; break;
        case AccountPage.Recover: endpoint = "forgot"; body = new { email = address }; break;
        case AccountPage.ResetPassword: endpoint = "reset"; body = new { email = address, code = code.Text.Trim(), password = password.Text }; break;
        default: endpoint = "login"; body = new { email = address, password = password.Text }; break;
        }
        SetBusy(true);
        SetFeedback("Обробляємо запит…", true);
        // No session is sent, because none of these endpoints need a logged-in user.
        AccountResponse result = await api.Post(endpoint, body, null, lifetime.Token);
        // When closing interrupts the request, the handler leaves without re-enabling controls,
        // since the form is going away.
        if (IsDisposed || lifetime.IsCancellationRequested) return;
        SetBusy(false);
        if (!result.ok)
        {
            // A correct login to an unconfirmed account goes to ConfirmEmail if a request for this
            // address is still pending, and otherwise back to registration.
            if (active == AccountPage.Login && result.error == "not_verified")
            {
                OpenPage(HasPendingVerification() ? AccountPage.ConfirmEmail : AccountPage.Register,
                    HasPendingVerification() ? "Запроси новий код або введи наявний." : "Підтвердь пошту, почавши реєстрацію знову.");
                return;
            }
            SetFeedback(AccountApi.Message(result.error), false);
            return;
        }
        switch (active)
        {
        case AccountPage.Register:
            // Without a requestId, the confirm step could not be completed, so this is treated as
            // the service being unavailable and the page stays.
            if (string.IsNullOrEmpty(result.requestId)) { SetFeedback(AccountApi.Message("unavailable"), false); break; }
            verificationId = result.requestId;
            verificationEmail = address;
            OpenPage(AccountPage.ConfirmEmail, "Перевір пошту та папку «Спам».");
            break;
        case AccountPage.ConfirmEmail:
            verificationId = verificationEmail = null;
            OpenPage(AccountPage.Login, "Пошту підтверджено. Тепер можна увійти.");
            break;
        case AccountPage.Recover:
            OpenPage(AccountPage.ResetPassword, "Якщо акаунт існує, код надійде на пошту.");
            break;
        case AccountPage.ResetPassword:
            OpenPage(AccountPage.Login, "Пароль змінено. Увійди з новим паролем.");
            break;
        default:
            // Login must return both a token and an account. If the server sends its own form of
            // the email, it replaces the typed one. It is also written into the box because
            // OpenPage reads the box back into address.
            if (string.IsNullOrEmpty(result.token) || result.account == null) { SetFeedback(AccountApi.Message("unavailable"), false); break; }
            session = result.token;
            address = result.account.email ?? address;
            email.Text = address;
            OpenPage(AccountPage.Home, null);
            break;
        }
    }

    /// <summary>
    /// On ResetPassword this re-posts forgot. On ConfirmEmail it posts resend with the pending
    /// requestId, and that needs a pending request for the same address.
    /// </summary>
    private async Task Resend()
    {
        if (busy) return;
        address = email.Text.Trim();
        if (!ValidEmail(address)) { SetFeedback("Введи коректну електронну пошту.", false); return; }
        bool reset = page == AccountPage.ResetPassword;
        if (!reset && !HasPendingVerification())
        {
            OpenPage(AccountPage.Register, "Розпочни реєстрацію, щоб отримати новий код.");
            return;
        }
        SetBusy(true);
        AccountResponse result = reset ? await api.Post("forgot", new { email = address }, null, lifetime.Token) : await api.Post("resend", new { email = address, requestId = verificationId }, null, lifetime.Token);
        if (IsDisposed || lifetime.IsCancellationRequested) return;
        SetBusy(false);
        SetFeedback(result.ok ? "Запит прийнято. Перевір пошту." : AccountApi.Message(result.error), result.ok);
    }

    private bool HasPendingVerification()
    {
        return !string.IsNullOrEmpty(verificationId) && string.Equals(verificationEmail, address, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The session is cleared and the login page shown before the server is told. The logout reply
    /// is not checked.
    /// </summary>
    private async Task LogOut()
    {
        if (busy) return;
        string old = session;
        session = null;
        OpenPage(AccountPage.Login, null);
        if (!string.IsNullOrEmpty(old)) await api.Post("logout", new { }, old, lifetime.Token);
    }

    private async Task Play()
    {
        if (string.IsNullOrEmpty(session)) { OpenPage(AccountPage.Login, "Увійди для запуску гри."); return; }
        // Both game checks must pass before a ticket is requested; otherwise the setup dialog
        // opens.
        if (!GameSetup.HasFiveM() || !GameSetup.HasGame()) { SetFeedback("Перевір GTA V Legacy та FiveM в ігрових файлах.", false); ShowGameSetup(); return; }
        SetBusy(true);
        AccountResponse result = await api.Post("join-ticket", new { }, session, lifetime.Token);
        if (IsDisposed || lifetime.IsCancellationRequested) return;
        SetBusy(false);
        if (!result.ok)
        {
            // An unauthorized reply means the stored session is no longer accepted, so it is
            // dropped and the user must log in again.
            if (result.error == "unauthorized") { session = null; OpenPage(AccountPage.Login, "Сесія закінчилася. Увійди ще раз."); }
            else SetFeedback(AccountApi.Message(result.error), false);
            return;
        }
        // Only a ticket of exactly 32 uppercase hex characters is shown.
        if (!Regex.IsMatch(result.ticket ?? "", "\\A[A-F0-9]{32}\\z")) { SetFeedback(AccountApi.Message("unavailable"), false); return; }
        ticketBox.Text = result.ticket;
        // FiveM is opened only when the ticket is already on the clipboard, ready for the user to
        // paste.
        if (CopyTicket()) OpenLink("fivem://connect/" + LauncherConfig.GameAddress);
    }

    private bool CopyTicket()
    {
        try
        {
            // Copies data that stays after the launcher exits, retrying up to 4 times, 80 ms
            // apart, while another program holds the clipboard.
            Clipboard.SetDataObject(ticketBox.Text, true, 4, 80);
            SetFeedback("Код скопійовано. Встав його у вікні входу FiveM.", true);
            return true;
        }
        catch (ExternalException)
        {
            // If copying fails, the code is selected in its box so the user can copy it by hand.
            SetFeedback("Виділи код і скопіюй через Ctrl+C.", false);
            ticketBox.Focus();
            ticketBox.SelectAll();
            return false;
        }
    }

    private void ShowGameSetup()
    {
        // Modal, and disposed once it closes.
        using (GameSetup setup = new GameSetup()) setup.ShowDialog(this);
    }

    private void OpenLink(string target)
    {
        // Shell execution lets Windows choose the handler for both web links and the fivem:
        // scheme. A failure is reported in the status line.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Win32Exception) { appStatus.Text = "Windows не вдалося відкрити це посилання."; }
    }

    private void ShowUpdates()
    {
        using (UpdateDialog updates = new UpdateDialog()) updates.ShowDialog(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling here makes every pending await in this form return early, before it is
        // disposed.
        lifetime.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels only when closing has not already done so, then disposes the images, the
            // account client and the token source.
            if (!lifetime.IsCancellationRequested) lifetime.Cancel();
            hero.Dispose();
            mark.Dispose();
            api.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
