using System.Windows.Forms;
using System.Drawing;
using KioskViewer.Network;
using KioskViewer.Protocol;
using KioskViewer.Transport;

namespace KioskViewer.Forms;

public partial class ViewerForm : Form
{
    private ViewerClient? _client;
    private CancellationTokenSource? _cts;

    // Connection panel
    private Panel _connectionPanel = null!;
    private RadioButton _lanRadio = null!;
    private RadioButton _relayRadio = null!;
    private Label _lanLabel = null!;
    private TextBox _ipTextBox = null!;
    private Label _idLabel = null!;
    private TextBox _agentIdBox = null!;
    private Label _pwdLabel = null!;
    private TextBox _passwordBox = null!;
    private Label _relayLabel = null!;
    private TextBox _relayUrlBox = null!;
    private Button _connectButton = null!;

    // Relay público por defecto.
    private const string DefaultRelayUrl = "wss://viewer.example";

    private D3DVideoView _screenBox = null!;
    private Button _disconnectButton = null!;
    private Button _keysButton = null!;
    private Button _windowsButton = null!;
    private ContextMenuStrip _keysMenu = null!;
    private RemoteWindowsForm? _windowsDialog;
    private Label _statusLabel = null!;
    private DateTime _lastMouseMoveTime;
    private Core.ClipboardSync? _clipSync;

    private readonly bool _autoConnect;
    private readonly string? _totemName;
    private bool _connected;
    private bool _closing;
    private bool _reconnecting;
    private bool _pendingDisconnect;
    private bool _gaveUp;   // fin definitivo ya notificado al usuario (último único aviso)
    private int _framelessSessions;   // sesiones seguidas que terminaron sin ningún frame

    public ViewerForm() : this(null, null, null, false, null) { }

    public ViewerForm(string? relayUrl, string? agentId, string? password, bool autoConnect, string? totemName = null)
    {
        _autoConnect = autoConnect;
        // A whitespace-only name counts as absent, so the title stays plain.
        _totemName = string.IsNullOrWhiteSpace(totemName) ? null : totemName.Trim();
        ConfigureForm();
        _clipSync = new Core.ClipboardSync((type, msg) =>
        {
            var c = _client;
            // Clipboard changes are sent through the current client; with no client they are
            // dropped quietly.
            return c == null ? Task.CompletedTask : c.SendCommandAsync(type, msg);
        });

        // --- Arranque directo (launch): --relay <url> --id <ID> --password <código> ---
        // Sin esto, el acceso remoto abría el viewer sin datos y no conectaba.
        if (!string.IsNullOrWhiteSpace(agentId))
        {
            _relayRadio.Checked = true;
            UpdateMode();
            if (!string.IsNullOrWhiteSpace(relayUrl))
                _relayUrlBox.Text = relayUrl!.Trim();
            _agentIdBox.Text = agentId!.Trim();
            if (password != null) _passwordBox.Text = password;

            // Conexión arrancada desde el panel web:
            //  · ocultamos el panel LAN/Internet y toda la ventana permanece oculta
            //    (SetVisibleCore la deja invisible) mientras conecta;
            //  · si la conexión falla, la app se cierra sola (--auto-connect).
            _connectionPanel.Visible = false;
            _statusLabel.Text = "Conectando…";
            if (autoConnect)
            {
                // Reading Handle forces the window handle to exist; BeginInvoke throws on a form
                // without a handle, and the form is never shown in this mode before connecting.
                _ = Handle;
                // Connect is deferred to the message loop so it runs after the constructor
                // returns, rather than starting an async UI flow from inside construction.
                BeginInvoke(new Action(Connect));
            }
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // While auto-connect is on and no session is established, every request to show the form
        // is forced to hidden, so Show() in Connect only takes effect once _connected is set to
        // true.
        base.SetVisibleCore(_autoConnect && !_connected ? false : value);
    }

    private void OnClipboardMessage(MessageType type, byte[] payload)
    {
        _clipSync?.HandleIncoming(type, payload);
    }

    private void ConfigureForm()
    {
        Text = _totemName != null ? $"Viewer — {_totemName}" : "Viewer";
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(1024, 768);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = System.Drawing.SystemIcons.Application;
        DoubleBuffered = true;

        // Connection panel
        _connectionPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 100,
            BackColor = Color.FromArgb(240, 240, 240),
            Padding = new Padding(10, 6, 10, 6)
        };

        // Fila superior: radios de modo (izquierda) + Conectar / abrir (derecha)
        var topRow = new Panel { Dock = DockStyle.Top, Height = 36 };
        _lanRadio = new RadioButton
        {
            Text = "LAN (por IP)",
            AutoSize = true,
            Left = 4,
            Top = 7,
            Checked = true
        };
        _relayRadio = new RadioButton
        {
            Text = "Internet (por ID)",
            AutoSize = true,
            Left = 132,
            Top = 7
        };
        _lanRadio.CheckedChanged += (_, _) => UpdateMode();
        _relayRadio.CheckedChanged += (_, _) => UpdateMode();
        _connectButton = new Button
        {
            Text = "Conectar",
            Dock = DockStyle.Right,
            Width = 130,
            BackColor = Color.FromArgb(0, 150, 136),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _connectButton.Click += (_, _) => Connect();
        topRow.Controls.Add(_connectButton);
        topRow.Controls.Add(_lanRadio);
        topRow.Controls.Add(_relayRadio);

        // Inputs (fila inferior)
        var inputRow = new Panel { Dock = DockStyle.Fill };

        // Los valores guardados se cargan SIEMPRE (tanto para acceso directo
        // como para conexiones manuales).
        var savedSettings = KioskViewer.Config.SettingsStore.LoadViewer();
        // A blank saved relay URL falls back to the built-in default.
        var defaultRelayUrl = string.IsNullOrWhiteSpace(savedSettings.RelayUrl)
            ? DefaultRelayUrl
            : savedSettings.RelayUrl;

        _lanLabel = new Label { Text = "IP del equipo:", AutoSize = true, Left = 4, Top = 12 };
        _ipTextBox = new TextBox { Width = 220, Left = 100, Top = 9, Font = new Font("Segoe UI", 10) };
        _idLabel = new Label { Text = "ID:", AutoSize = true, Left = 4, Top = 12, Visible = false };
        _agentIdBox = new TextBox { Width = 150, Left = 36, Top = 9, Font = new Font("Consolas", 10), Visible = false, Text = savedSettings.AgentId };
        _pwdLabel = new Label { Text = "Contraseña:", AutoSize = true, Left = 200, Top = 12, Visible = false };
        _passwordBox = new TextBox { Width = 140, Left = 288, Top = 9, Font = new Font("Segoe UI", 10), UseSystemPasswordChar = true, Visible = false, Text = savedSettings.Password };
        _relayLabel = new Label { Text = "Servidor:", AutoSize = true, Left = 440, Top = 12, Visible = false };
        _relayUrlBox = new TextBox { Width = 260, Left = 505, Top = 9, Font = new Font("Segoe UI", 10), Visible = false, Text = defaultRelayUrl, PlaceholderText = "wss://relay.tudominio.com" };

        inputRow.Controls.Add(_lanLabel);
        inputRow.Controls.Add(_ipTextBox);
        inputRow.Controls.Add(_idLabel);
        inputRow.Controls.Add(_agentIdBox);
        inputRow.Controls.Add(_pwdLabel);
        inputRow.Controls.Add(_passwordBox);
        inputRow.Controls.Add(_relayLabel);
        inputRow.Controls.Add(_relayUrlBox);

        _connectionPanel.Controls.Add(inputRow);
        _connectionPanel.Controls.Add(topRow);
        Controls.Add(_connectionPanel);

        // Si hay datos guardados de un acceso remoto anterior, abrir en modo
        // Internet y rellenarlos para evitar re-teclear.
        if (!string.IsNullOrEmpty(savedSettings.AgentId))
        {
            // Setting Checked raises UpdateMode; the explicit call below still covers the default
            // LAN state.
            _relayRadio.Checked = true;
        }
        UpdateMode();

        // Screen capture box
        _screenBox = new D3DVideoView
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            Visible = false,
            Cursor = Cursors.Hand
        };
        _screenBox.MouseMove += ScreenBox_MouseMove;
        _screenBox.MouseDown += ScreenBox_MouseDown;
        _screenBox.MouseUp += ScreenBox_MouseUp;
        _screenBox.MouseWheel += ScreenBox_MouseWheel;
        _screenBox.KeyDown += ScreenBox_KeyDown;
        _screenBox.KeyUp += ScreenBox_KeyUp;
        // Que las teclas de flecha lleguen al handler KeyDown (y no las coma
        // el manejo interno de los controles).
        _screenBox.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        Controls.Add(_screenBox);

        // Control panel
        var controlPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            BackColor = Color.FromArgb(240, 240, 240),
            Padding = new Padding(10)
        };

        _statusLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Left = 10,
            Top = 15
        };

        _disconnectButton = new Button
        {
            Text = "Desconectar",
            Width = 120,
            Height = 35,
            BackColor = Color.FromArgb(200, 60, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Visible = true
        };
        _disconnectButton.Click += (_, _) => Close();

        _keysMenu = BuildKeysMenu();
        _keysButton = MakePanelButton("Enviar teclas ▾", 130);
        _keysButton.Click += (_, _) => _keysMenu.Show(_keysButton, new Point(0, _keysButton.Height));

        _windowsButton = MakePanelButton("Ventanas", 100);
        _windowsButton.Click += (_, _) => ShowWindowsDialog();

        controlPanel.Resize += (_, _) =>
        {
            // Buttons are right-aligned and centred vertically by hand because they are not
            // docked.
            var y = (controlPanel.ClientSize.Height - _disconnectButton.Height) / 2;
            _disconnectButton.Left = controlPanel.ClientSize.Width - _disconnectButton.Width - 12;
            _disconnectButton.Top = y;
            _keysButton.Left = _disconnectButton.Left - _keysButton.Width - 8;
            _keysButton.Top = y;
            _windowsButton.Left = _keysButton.Left - _windowsButton.Width - 8;
            _windowsButton.Top = y;
        };

        controlPanel.Controls.Add(_statusLabel);
        controlPanel.Controls.Add(_disconnectButton);
        controlPanel.Controls.Add(_keysButton);
        controlPanel.Controls.Add(_windowsButton);
        Controls.Add(controlPanel);
    }

    private static Button MakePanelButton(string text, int width) => new()
    {
        Text = text,
        Width = width,
        Height = 35,
        BackColor = Color.FromArgb(80, 80, 80),
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat
    };

    private ContextMenuStrip BuildKeysMenu()
    {
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        void Add(string text, string combo, string? tip = null)
        {
            var item = new ToolStripMenuItem(text) { Tag = combo, ToolTipText = tip };
            item.Click += (_, _) => SendCombo(combo);
            menu.Items.Add(item);
        }
        Add("Ctrl+Alt+Supr", "ctrl+alt+del", "Abre la pantalla de seguridad de Windows; el video puede congelarse hasta cerrarla");
        Add("Alt+F4", "alt+f4");
        Add("Ctrl+Shift+Esc (Administrador de tareas)", "ctrl+shift+esc");
        Add("Alt+Tab", "alt+tab");
        Add("Tecla Windows", "win");
        Add("Win+D (mostrar escritorio)", "win+d");
        Add("Esc", "esc");
        return menu;
    }

    private async void SendCombo(string combo)
    {
        var client = _client;
        if (client == null) return;
        // Focus is moved back first so later typing goes to the remote session rather than the
        // menu.
        _screenBox.Focus(); // las teclas siguientes vuelven al canal de entrada
        try
        {
            await client.SendCommandAsync(MessageType.KeyCombo,
                new KeyComboMsg { Combo = combo });
        }
        catch { /* el loop de lectura maneja la desconexión */ }
    }

    private void ShowWindowsDialog()
    {
        // Only one window dialog at a time; the field is also where incoming window lists and
        // results are routed.
        if (_windowsDialog != null) return;
        using var dlg = new RemoteWindowsForm((type, msg) =>
        {
            var c = _client;
            return c == null ? Task.CompletedTask : c.SendCommandAsync(type, msg);
        });
        _windowsDialog = dlg;
        try { dlg.ShowDialog(this); }
        finally
        {
            // Cleared in finally so later list and result callbacks go nowhere once the dialog has
            // closed.
            _windowsDialog = null;
            if (!IsDisposed) _screenBox.Focus();
        }
    }

    /// <summary>
    /// Ajusta el tamaño de la ventana del viewer al del escritorio remoto
    /// (1:1, sin escalar), acotado al área útil del monitor del viewer.
    /// </summary>
    private void FitWindowToRemote(int remoteW, int remoteH)
    {
        if (IsDisposed || remoteW <= 0 || remoteH <= 0) return;

        Rectangle area = Screen.FromControl(this).WorkingArea;
        int chrome = 50 + (_connectionPanel.Visible ? _connectionPanel.Height : 0); // panel de control + panel de conexión
        int borderW = Width - ClientSize.Width;
        int borderH = Height - ClientSize.Height;

        // The window is limited to 90% of the monitor working area minus borders and panels; for a
        // 1920x1080 area with 16 px borders, maxClientW is 1712.
        int maxClientW = (int)(area.Width * 0.9) - borderW;
        int maxClientH = (int)(area.Height * 0.9) - borderH - chrome;
        // On a tiny working area resizing is skipped altogether rather than shrinking below the
        // minimum usable size.
        if (maxClientW < 200 || maxClientH < 200) return;

        // Escala única que preserva la relación de aspecto, nunca agranda más de 1:1
        double s = Math.Min(1.0, Math.Min((double)maxClientW / remoteW, (double)maxClientH / remoteH));
        // The minimum of 320x240 keeps very small remote desktops usable, at the cost of the exact
        // aspect ratio.
        int clientW = Math.Max(320, (int)(remoteW * s));
        int clientH = Math.Max(240, (int)(remoteH * s));

        // Chrome is added back to the height because ClientSize includes the docked control panel
        // and connection panel.
        ClientSize = new Size(clientW, clientH + chrome);
        CenterToScreen();
    }

    private void UpdateMode()
    {
        bool isRelay = _relayRadio.Checked;

        _lanLabel.Visible = !isRelay;
        _ipTextBox.Visible = !isRelay;

        _idLabel.Visible = isRelay;
        _agentIdBox.Visible = isRelay;
        _pwdLabel.Visible = isRelay;
        _passwordBox.Visible = isRelay;
        _relayLabel.Visible = isRelay;
        _relayUrlBox.Visible = isRelay;
    }

    /// <summary>
    /// Conecta por relay reintentando de forma transitoria (intento 12 s, pausas
    /// entre intentos). Sólo el modo Internet/ID usa este camino. Los errores
    /// definitivos (contraseña incorrecta, sin URL) salen a la primera. Nunca
    /// cancela el propio cts — sólo acota cada intento con uno enlazado.
    /// </summary>
    private async Task<IMessageChannel> ConnectRelayWithRetryAsync(string relayUrl, string agentId, string password, bool reconnect, CancellationToken ct)
    {
        // A reconnect allows 45 s in total against 25 s for a first connect; each attempt is also
        // capped at 12 s, so a first connect makes about two attempts when each one times out.
        var deadline = DateTime.UtcNow.AddSeconds(reconnect ? 45 : 25);
        int attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            attempt++;
            if (_statusLabel != null)
                _statusLabel.Text = reconnect ? $"Conexión perdida — reconectando… (intento {attempt})" : attempt == 1 ? "Conectando…" : "Conectando… (esperando al equipo)";
            try
            {
                // The linked source is disposed per attempt; cancelling it only ends this attempt
                // and leaves the caller's token untouched.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(12));
                return await RelayViewerTransport.ConnectAsync(relayUrl, agentId, password, attemptCts.Token);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsTransientConnect(ex, reconnect) && DateTime.UtcNow < deadline)
            {
                // Passing ct means closing the form during the pause ends the loop with an
                // OperationCanceledException.
                await Task.Delay(1500, ct);   // tiempo de respiro entre intentos reales
            }
        }
    }

    /// <summary>
    /// ¿Vale la pena reintentar este error, o es definitivo? Password incorrecta
    /// nunca; "ocupado" sólo durante una reconexión (en el primer intento avisa).
    /// </summary>
    private static bool IsTransientConnect(Exception ex, bool retryBusy)
    {
        // Classification relies on the wording of the exception message, so changing the text of
        // those messages changes retry behaviour.
        var m = ex.Message ?? "";
        if (m.IndexOf("incorrecta", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // On a first connect a busy agent is reported at once; during a reconnect it is retried,
        // since the busy agent may be this viewer's own previous session.
        if (!retryBusy && m.IndexOf("ocupado", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    private async void Connect()
    {
        if (_relayRadio.Checked)
        {
            if (string.IsNullOrEmpty(_relayUrlBox.Text.Trim()) || string.IsNullOrEmpty(_agentIdBox.Text.Trim()))
            {
                MessageBox.Show("Escribe el servidor relay y el ID del equipo.", "KioskViewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        else if (string.IsNullOrEmpty(_ipTextBox.Text.Trim()))
        {
            MessageBox.Show("Ingresa la IP del equipo.", "KioskViewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _cts = new CancellationTokenSource();

        try
        {
            // 1) Abrir el canal de mensajes según el modo elegido
            var channel = await OpenChannelAsync(false, _cts.Token);
            WireClient(channel);
            // Must be set before Show(), or SetVisibleCore keeps the window hidden.
            _connected = true;

            // Intercambiar paneles
            _connectionPanel.Visible = false;
            _screenBox.Visible = true;
            _disconnectButton.Visible = true;

            // Mostrar la ventana (oculta en modo arranque directo) y traerla al frente
            Show();
            CenterToScreen();
            Activate();
            _screenBox.Focus();

            _statusLabel.Text = "";

            // 2) Ordenar al Agente que empiece a capturar
            await SendStartCaptureAsync();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error de conexión";
            MessageBox.Show("No se pudo conectar: " + ex.Message, "Kiosk Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Arranque directo: si no se pudo conectar, la ventana no tiene sentido.
            if (_autoConnect && !_connected) Close();
        }
    }

    private void WireClient(IMessageChannel channel)
    {
        var client = new ViewerClient(channel);
        _client = client;

        client.OnNv12Decoded += (nv12, w, h) => _screenBox.RenderNv12(nv12, w, h);
        client.OnClipboardMessage += OnClipboardMessage;
        client.OnAgentReady += (w, h) =>
        {
            // Client events come from a background thread, so UI work is marshalled with
            // BeginInvoke, which throws once the handle is gone.
            try { BeginInvoke(() => FitWindowToRemote(w, h)); }
            catch { /* el form se cerró/dispuso */ }
        };
        client.OnWindowList += list =>
        {
            try { BeginInvoke(() => _windowsDialog?.HandleWindowList(list)); }
            catch { /* el form se cerró/dispuso */ }
        };
        client.OnActionResult += r =>
        {
            try { BeginInvoke(() => _windowsDialog?.HandleActionResult(r)); }
            catch { /* el form se cerró/dispuso */ }
        };
        client.OnDisconnected += () =>
        {
            // The client that raised the event is captured so HandleDisconnect can tell a stale
            // session from the current one.
            try { BeginInvoke(() => HandleDisconnect(client)); }
            catch { /* el form se cerró/dispuso */ }
        };

        // The reader starts only after every handler is attached, so no early event is missed.
        client.Start(_cts!.Token);
    }

    private Task SendStartCaptureAsync() => _client?.SendCommandAsync(MessageType.StartCapture, new StartCaptureMsg
    {
        SessionToken = Guid.NewGuid().ToString(),
        TargetFpsIdle = 10,
        TargetFpsActive = 30
    }, _cts!.Token) ?? Task.CompletedTask;

    // --- Reconexión ante caídas (p. ej. "la foto dejó de llegar" por un reinicio) ---

    private void HandleDisconnect(ViewerClient from)
    {
        // After closing, disposal or a final notice, late disconnect callbacks from any client are
        // dropped, so the user sees at most one final message.
        if (_closing || IsDisposed || _gaveUp) return;

        // Ya estamos reintentando: la desconexión del cliente viejo es parte del
        // mismo ciclo (marcamos pendiente y el bucle de reconexión decide).
        if (_reconnecting)
        {
            // Only the current client's drop is remembered; a drop from the client being replaced
            // is expected during the cycle and is discarded.
            if (ReferenceEquals(from, _client)) _pendingDisconnect = true;
            return;
        }

        // A disconnect raised by a client that is no longer _client belongs to an earlier session
        // and must not trigger a new reconnect.
        if (!ReferenceEquals(from, _client)) return; // ya se reemplazó

        // El servidor terminó la sesión a propósito (otro viewer tomó el control,
        // la cerró el usuario…): NO insistir con reconexiones contra él — eso sólo
        // se echarían encima el uno al otro en bucle. Fin definitivo, sin cuadros.
        if (from.EndReason != null)
        {
            // A server-given end reason is final, so no reconnect is attempted, which keeps two
            // viewers from repeatedly displacing each other.
            GiveUp(from.EndReason);
            return;
        }

        // The counter counts consecutive frameless sessions; one session that delivered a frame
        // resets it to zero.
        if (from.FrameSeen) _framelessSessions = 0;
        else _framelessSessions++;

        // Ya se reconectó dos veces y sigue sin entregar un solo cuadro: el canal
        // (relay + agente) está vivo pero el agente no manda vídeo. No insistir
        // para siempre con la ventana congelada.
        if (_framelessSessions >= 2)
        {
            GiveUp("El equipo remoto no está enviando vídeo (revisa el agente del tótem).");
            return;
        }

        _ = ReconnectAsync();
    }

    /// <summary>
    /// Reconecta por relay reintentando (el agente puede tardar en estar disponible):
    /// abre canal nuevo, reenvía StartCapture y reanuda la pantalla.
    /// </summary>
    private async Task ReconnectAsync()
    {
        // Set before any await so a disconnect arriving mid-reconnect is routed to the pending
        // flag instead of starting a second ReconnectAsync.
        _reconnecting = true;
        try
        {
            if (_statusLabel != null) _statusLabel.Text = "Conexión perdida — reconectando…";

            // Buttons pressed on the old session cannot be released on the new one, so the Up
            // filter starts empty.
            _sentDown.Clear();

            var oldClient = _client;
            // Clearing _client first makes input handlers and the clipboard and window callbacks
            // skip sending while no channel exists.
            _client = null;
            if (oldClient != null)
            {
                try { await oldClient.DisposeAsync(); } catch { }
            }

            // The same _cts is reused, so closing the form (which cancels it) also aborts the
            // reconnect wait.
            var channel = await OpenChannelAsync(true, _cts!.Token);
            WireClient(channel);
            if (_statusLabel != null) _statusLabel.Text = "";
            try { await SendStartCaptureAsync(); } catch { }
        }
        catch (Exception ex)
        {
            // Cancellation caused by closing is not reported; only a genuine failure while the
            // form is still open produces the final notice.
            if (!_closing && !IsDisposed && _cts is { IsCancellationRequested: false })
            {
                string detail = ex is OperationCanceledException ? "se agotó el tiempo de reintento" : ex.Message;
                GiveUp("No fue posible reconectar automáticamente (" + detail + ").");
            }
        }
        finally
        {
            _reconnecting = false;
            // The new client may have dropped while the flag still said reconnecting; that drop is
            // replayed now so it is not lost.
            if (_pendingDisconnect)
            {
                _pendingDisconnect = false;
                var c = _client;
                if (c != null && !_closing && !IsDisposed) HandleDisconnect(c);
            }
        }
    }

    // --- Fin definitivo: conexión perdida y no se pudo recuperar ---

    /// <summary>
    /// Notifica UNA sola vez al usuario y cierra la ventana. Sin esto, con la
    /// conexión caída los cuadros dejan de llegar y no salía ningún mensaje:
    /// la ventana se quedaba congelada "como en video".
    /// </summary>
    private void GiveUp(string reason)
    {
        if (_closing || IsDisposed || _gaveUp) return;
        // Set before MessageBox.Show, because the modal box pumps messages and queued disconnects
        // could otherwise re-enter and show a second notice.
        _gaveUp = true;
        if (_statusLabel != null) _statusLabel.Text = "Conexión perdida";

        var oldClient = _client;
        _client = null;
        // Disposal is fire-and-forget so the notice appears without waiting on a possibly hung
        // channel.
        if (oldClient != null) _ = SafeDisposeAsync(oldClient);

        MessageBox.Show(this,
            "Se perdió la conexión con el equipo remoto.\n" + reason,
            "Kiosk Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Close();
    }

    private static async Task SafeDisposeAsync(ViewerClient client)
    {
        try { await client.DisposeAsync(); } catch { }
    }

    private async void Disconnect()
    {
        var client = _client;
        _client = null;
        if (client != null)
        {
            // Best-effort: avisar al Agente. Si la conexión ya cayó, no importa.
            try { await client.SendCommandAsync(MessageType.StopCapture, new StopCaptureMsg { SessionToken = "" }); }
            catch { }
        }
        // Cancelling _cts stops the read loop and any reconnect wait that is in progress.
        _cts?.Cancel();
        // With no active client the panels are left unchanged, which is the case after GiveUp.
        if (client == null) return;
        try { await client.DisposeAsync(); } catch { }

        _screenBox.Visible = false;
        _connectionPanel.Visible = true;
        _disconnectButton.Visible = false;
        _statusLabel.Text = "";
        _ipTextBox.Clear();
    }

    // Mouse event handlers
    private async void ScreenBox_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_client == null || !_screenBox.Visible) return;

        // Throttle: solo cada ~16ms (60fps max)
        var now = DateTime.UtcNow;
        // At most one move every 16 ms, which is about 60 per second; moves that are dropped in
        // between are not sent later.
        if ((now - _lastMouseMoveTime).TotalMilliseconds < 16) return;
        _lastMouseMoveTime = now;

        if (!_screenBox.TryMapToVideo(e.Location, out var relX, out var relY)) return;

        try
        {
            await _client.SendCommandAsync(MessageType.MouseMove, new MouseMoveMsg
            {
                RelX = relX,
                RelY = relY
            });
        }
        catch { }
    }

    // Botones que ya recibieron el down en el agente. Un MouseUp huérfano (cuyo
    // Down no llegó, o que se envía con panel/desconexión de por medio) deja el
    // botón "pegado" en el host remoto, así que sólo se manda Up si hubo Down.
    private readonly HashSet<MouseButtons> _sentDown = new();

    private async void ScreenBox_MouseDown(object? sender, MouseEventArgs e)
    {
        if (_client == null) return;
        _screenBox.Focus();

        MouseButton button = e.Button == MouseButtons.Left ? MouseButton.Left
            : e.Button == MouseButtons.Right ? MouseButton.Right : MouseButton.Middle;

        if (!_screenBox.TryMapToVideo(e.Location, out var relX, out var relY)) return;

        // Recorded before sending, so a Down whose send fails still counts as sent and its Up is
        // still forwarded.
        _sentDown.Add(e.Button);

        try
        {
            await _client.SendCommandAsync(MessageType.MouseClick, new MouseClickMsg
            {
                RelX = relX,
                RelY = relY,
                Button = button,
                IsDown = true
            });
        }
        catch { }
    }

    private async void ScreenBox_MouseUp(object? sender, MouseEventArgs e)
    {
        if (_client == null) return;

        MouseButton button = e.Button == MouseButtons.Left ? MouseButton.Left
            : e.Button == MouseButtons.Right ? MouseButton.Right : MouseButton.Middle;

        // Sin Down previo para este botón, ignorar el Up (evita botón fantasma).
        if (!_sentDown.Remove(e.Button)) return;

        // El cursor puede estar fuera del rectángulo de imagen (letterbox o fuera
        // de la ventana). Clampeamos el ratón relativo: el botón SIEMPRE se suelta
        // en el agente, aunque se haya movido fuera.
        _screenBox.TryMapToVideo(e.Location, out var relX, out var relY);
        relX = Math.Clamp(relX, 0.0f, 1.0f);
        relY = Math.Clamp(relY, 0.0f, 1.0f);

        try
        {
            await _client.SendCommandAsync(MessageType.MouseClick, new MouseClickMsg
            {
                RelX = relX,
                RelY = relY,
                Button = button,
                IsDown = false
            });
        }
        catch { }
    }

    private async void ScreenBox_MouseWheel(object? sender, MouseEventArgs e)
    {
        if (_client == null) return;

        if (!_screenBox.TryMapToVideo(e.Location, out var relX, out var relY)) return;

        try
        {
            await _client.SendCommandAsync(MessageType.MouseScroll, new MouseScrollMsg
            {
                RelX = relX,
                RelY = relY,
                DeltaY = e.Delta / 120,  // 120 = un click de scroll en Windows
                DeltaX = 0
            });
        }
        catch { }
    }

    // Keyboard event handlers
    private async void ScreenBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_client == null) return;

        // Marking the key handled keeps local shortcuts and control navigation from also acting on
        // the key.
        e.Handled = true;

        try
        {
            await _client.SendCommandAsync(MessageType.KeyPress, new KeyPressMsg
            {
                VirtualKeyCode = (ushort)e.KeyCode,
                ScanCode = 0,
                IsExtendedKey = false
            });
        }
        catch { }
    }

    private async void ScreenBox_KeyUp(object? sender, KeyEventArgs e)
    {
        if (_client == null) return;

        e.Handled = true;

        try
        {
            await _client.SendCommandAsync(MessageType.KeyRelease, new KeyReleaseMsg
            {
                VirtualKeyCode = (ushort)e.KeyCode,
                ScanCode = 0,
                IsExtendedKey = false
            });
        }
        catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set first so disconnect callbacks raised by the teardown are ignored by HandleDisconnect
        // and GiveUp.
        _closing = true;
        _clipSync?.Dispose();
        Disconnect();
        base.OnFormClosing(e);
    }
}
