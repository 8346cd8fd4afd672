/*
 * Builds every control in the constructor at fixed positions through Add, and wires each button to
 * a handler that calls the licence client, the native authenticator functions, TelegramSettings or
 * Hardening. Each handler puts its result in its group's label or the log box and then calls
 * RefreshStatus, so the three-line status at the top follows the new state. The agent list is
 * filled once, at construction, from a registry scan. Install builds an InstallRequest from the
 * checkboxes only after the Telegram fields and the licence check pass.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

// The setup window: licence, authenticator enrolment, install / uninstall and Telegram admins.
// The rules live in the classes it calls; this only joins them to controls.
class MainForm : Form
{
    Label status, licenceResult, authResult, telegramResult;
    TextBox keyBox, secretBox, backupBox, codeBox, tokenBox, adminBox, logBox;
    PictureBox qrBox;
    CheckBox firewall, winRm, lockout, inactivity, disableAgents, bitLocker, disableWinRe;
    CheckedListBox agents;

    public MainForm()
    {
        Text = "windowslock setup";
        ClientSize = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterScreen;

        status = Add(this, new Label(), 10, 8, 980, 52);

        GroupBox licence = Add(this, new GroupBox { Text = "Licence" }, 10, 64, 485, 96);
        Add(licence, new Label { Text = "Key" }, 10, 26, 40, 20);
        keyBox = Add(licence, new TextBox(), 50, 22, 225, 24);
        // The lambda reads keyBox.Text when clicked, not when the button is built.
        AddButton(licence, "Activate", 285, 20, 90, delegate { Licence(() => LicenseClient.Activate(keyBox.Text)); });
        // TransferUnbind is passed as a method group that matches Func<LicenseInfo>.
        AddButton(licence, "Move licence", 380, 20, 95, delegate { Licence(LicenseClient.TransferUnbind); });
        licenceResult = Add(licence, new Label(), 10, 52, 465, 38);

        GroupBox auth = Add(this, new GroupBox { Text = "Authenticator" }, 10, 166, 485, 330);
        AddButton(auth, "Set up", 10, 22, 90, SetUp);
        qrBox = Add(auth, new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle }, 10, 54, 230, 230);
        Add(auth, new Label { Text = "Secret" }, 250, 26, 225, 18);
        secretBox = Add(auth, new TextBox { ReadOnly = true }, 250, 46, 225, 24);
        Add(auth, new Label { Text = "Backup codes" }, 250, 76, 225, 18);
        backupBox = Add(auth, new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical }, 250, 96, 225, 150);
        Add(auth, new Label { Text = "Code" }, 250, 258, 40, 20);
        codeBox = Add(auth, new TextBox(), 290, 254, 90, 24);
        AddButton(auth, "Verify", 385, 252, 90, Verify);
        authResult = Add(auth, new Label(), 10, 292, 465, 32);

        GroupBox telegram = Add(this, new GroupBox { Text = "Telegram admins" }, 10, 502, 485, 190);
        Add(telegram, new Label { Text = "Bot token" }, 10, 26, 70, 20);
        tokenBox = Add(telegram, new TextBox(), 85, 22, 390, 24);
        Add(telegram, new Label { Text = "Admin ID" }, 10, 58, 70, 20);
        adminBox = Add(telegram, new TextBox(), 85, 54, 150, 24);
        AddButton(telegram, "Replace token", 10, 88, 120, delegate { Telegram(() => TelegramSettings.ReplaceToken(tokenBox.Text)); });
        AddButton(telegram, "Add admin", 140, 88, 120, delegate { Telegram(() => TelegramSettings.AddAdmin(adminBox.Text)); });
        AddButton(telegram, "Remove admin", 270, 88, 120, delegate { Telegram(() => TelegramSettings.RemoveAdmin(adminBox.Text)); });
        telegramResult = Add(telegram, new Label(), 10, 122, 465, 60);

        GroupBox protection = Add(this, new GroupBox { Text = "Protection" }, 505, 64, 485, 628);
        // A fresh InstallRequest supplies the initial checkbox states, so the form starts with
        // that class's defaults.
        InstallRequest defaults = new InstallRequest();
        firewall = AddCheck(protection, "Turn on the firewall", 10, 22, defaults.Firewall);
        winRm = AddCheck(protection, "Disable WinRM", 10, 46, defaults.WinRm);
        lockout = AddCheck(protection, "Lock accounts after 5 wrong passwords", 10, 70, defaults.Lockout);
        inactivity = AddCheck(protection, "Lock the screen after 15 idle minutes", 10, 94, defaults.Inactivity);
        disableAgents = AddCheck(protection, "Disable the remote-access agents below", 10, 118, defaults.DisableAgents);
        bitLocker = AddCheck(protection, "Turn on BitLocker (shows a recovery key)", 10, 142, defaults.BitLocker);
        disableWinRe = AddCheck(protection, "Disable the recovery environment", 10, 166, defaults.DisableWinRe);
        agents = Add(protection, new CheckedListBox { CheckOnClick = true }, 10, 194, 465, 110);
        // Every agent found is added already ticked, so all of them are acted on unless the user
        // unticks them or clears disableAgents.
        foreach (AgentHit hit in Hardening.Scan()) agents.Items.Add(hit, true);
        AddButton(protection, "Install", 10, 312, 120, Install);
        AddButton(protection, "Uninstall", 140, 312, 120, Uninstall);
        logBox = Add(protection, new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false }, 10, 346, 465, 272);

        RefreshStatus();
    }

    /// <summary>
    /// Returns the same control with its own type, so callers can keep a typed reference after it
    /// is positioned and parented.
    /// </summary>
    static T Add<T>(Control parent, T control, int x, int y, int width, int height) where T : Control
    {
        control.SetBounds(x, y, width, height);
        parent.Controls.Add(control);
        return control;
    }

    static void AddButton(Control parent, string text, int x, int y, int width, EventHandler click)
    {
        Add(parent, new Button { Text = text }, x, y, width, 28).Click += click;
    }

    static CheckBox AddCheck(Control parent, string text, int x, int y, bool on)
    {
        return Add(parent, new CheckBox { Text = text, Checked = on }, x, y, 465, 22);
    }

    /// <summary>
    /// Any SG_IsEnrolled result other than 1 is shown as no authenticator.
    /// </summary>
    void RefreshStatus()
    {
        status.Text = LicenseClient.DescribeLocal() + "\n" + TelegramSettings.Describe() + "\n"
            + (Native.SG_IsEnrolled() == 1 ? "An authenticator is set up." : "No authenticator is set up yet.");
    }

    /// <summary>
    /// Shows the returned LicenseInfo's Message, or the exception text on any failure, and then
    /// refreshes the status either way.
    /// </summary>
    void Licence(Func<LicenseInfo> call)
    {
        // The licence server may be out of reach; that is shown, not thrown.
        try { licenceResult.Text = call().Message; }
        catch (Exception ex) { licenceResult.Text = "The licence server could not be reached: " + ex.Message; }
        RefreshStatus();
    }

    /// <summary>
    /// The first SG_Enroll call passes 0 as its last argument. Only if it returns Already and the
    /// user answers Yes is it repeated with 1, and declining leaves Already to be described. Each
    /// buffer's capacity is passed with it. The QR code, secret and backup codes are shown only
    /// when the final result is Ok.
    /// </summary>
    void SetUp(object sender, EventArgs e)
    {
        StringBuilder uri = new StringBuilder(512), secret = new StringBuilder(128), backups = new StringBuilder(512);
        int rc = Native.SG_Enroll(uri, uri.Capacity, secret, secret.Capacity, backups, backups.Capacity, 0);
        if (rc == Native.Already
            && MessageBox.Show(this, "An authenticator is already set up. Replace it?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            rc = Native.SG_Enroll(uri, uri.Capacity, secret, secret.Capacity, backups, backups.Capacity, 1);
        if (rc != Native.Ok) { authResult.Text = Native.Describe(rc); return; }
        qrBox.Image = Native.MakeQr(uri.ToString());
        secretBox.Text = secret.ToString();
        backupBox.Text = backups.ToString();
        authResult.Text = "Scan the code with the authenticator app, then enter a code from it and press Verify.";
    }

    void Verify(object sender, EventArgs e)
    {
        // The typed code is trimmed, and the numeric result is turned into text by
        // Native.Describe.
        authResult.Text = Native.Describe(Native.SG_VerifyCode(codeBox.Text.Trim(), 1));
        RefreshStatus();
    }

    void Install(object sender, EventArgs e)
    {
        // Telegram input is checked only when either box is non-blank. The token is checked first,
        // and ?? keeps the first problem found, where null means no problem. With both boxes
        // blank, the empty values go straight to Install.
        if (tokenBox.Text.Trim().Length > 0 || adminBox.Text.Trim().Length > 0)
        {
            string problem = TelegramSettings.CheckToken(tokenBox.Text) ?? TelegramSettings.CheckAdmin(adminBox.Text);
            if (problem != null) { Log(problem); return; }
        }
        string message;
        // The licence check comes before any change is made to the machine.
        if (!LicenseClient.EnsureLicensed(out message)) { Log(message); return; }
        InstallRequest req = new InstallRequest();
        req.Firewall = firewall.Checked;
        req.WinRm = winRm.Checked;
        req.Lockout = lockout.Checked;
        req.Inactivity = inactivity.Checked;
        req.DisableAgents = disableAgents.Checked;
        req.BitLocker = bitLocker.Checked;
        req.DisableWinRe = disableWinRe.Checked;
        req.TelegramToken = tokenBox.Text;
        req.TelegramAdmin = adminBox.Text;
        // Only the ticked agents go into the request. The disableAgents box decides whether
        // Install acts on them at all.
        foreach (AgentHit hit in agents.CheckedItems) req.Agents.Add(hit);
        // Log is the say callback, so each step's line is appended to the log box.
        Hardening.Install(req, Log);
        RefreshStatus();
    }

    void Uninstall(object sender, EventArgs e)
    {
        Hardening.Uninstall(Log);
        RefreshStatus();
    }

    void Log(string line)
    {
        logBox.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Only ArgumentException, which AddAdmin throws when the admin list is full, is turned into a
    /// message. Other exceptions propagate.
    /// </summary>
    void Telegram(Func<string> action)
    {
        try { telegramResult.Text = action(); }
        catch (ArgumentException ex) { telegramResult.Text = ex.Message; }
        RefreshStatus();
    }
}
