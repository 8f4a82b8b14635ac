/*
 * Lists the kiosk's windows and sends close or kill commands for a selected entry through the
 * injected send delegate; replies come back through HandleWindowList and HandleActionResult. Every
 * request restarts one shared timeout timer, and whichever path ends the exchange first (a reply,
 * a send failure, or the timer's Tick) stops it, so only one status message wins. After an action
 * result, the list is requested again after a short delay.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using KioskViewer.Protocol;

namespace KioskViewer.Forms
{
    /// <summary>
    /// Diálogo modeless de gestión de ventanas remotas:
    /// lista las ventanas del tótem (título, proceso, PID), permite cerrar una
    /// o terminar el proceso de forma individual, y refleja el resultado de la
    /// acción con un mensaje corto. Si el agente no responde a tiempo,
    /// el diálogo lo dice en vez de quedarse colgado.
    /// </summary>
    public sealed class RemoteWindowsForm : Form
    {
        /// <summary>
        /// Reply window for any request. If no reply handler stops the timer within 3000 ms, the
        /// status shows UnsupportedMsg.
        /// </summary>
        private const int ResponseTimeoutMs = 3000;
        private const string UnsupportedMsg =
            "El agente del tótem no soporta esta función: actualiza el instalador del agente";

        /// <summary>
        /// Receives the message type and payload and is awaited. Any exception it throws is
        /// reported as having no connection.
        /// </summary>
        private readonly Func<MessageType, object, Task> _send;
        private readonly ListView _list;
        private readonly Label _status;
        private readonly Button _refreshBtn;
        private readonly Button _closeBtn;
        private readonly Button _killBtn;
        private readonly System.Windows.Forms.Timer _timeout;

        public RemoteWindowsForm(Func<MessageType, object, Task> send)
        {
            _send = send;
            Text = "Ventanas del tótem";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 380);
            MinimumSize = new Size(440, 260);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
            };
            _list.Columns.Add("Título", 330);
            _list.Columns.Add("Proceso", 140);
            _list.Columns.Add("PID", 70);
            _list.SelectedIndexChanged += (s, e) => UpdateButtons();
            // Worked example: at a client width of 600, the title column gets 600 - 140 - 70 - 4 =
            // 386. Below a width of 334 it stays at 120.
            _list.Resize += (s, e) =>
            {
                // Las dos últimas columnas fijas; el título se lleva el ancho
                // que sobra: la lista nunca muestra barra horizontal.
                _list.Columns[0].Width = Math.Max(120, _list.ClientSize.Width - 140 - 70 - 4);
            };

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6),
            };
            _killBtn = new Button { Text = "Terminar proceso", Width = 130, Height = 30, Enabled = false };
            _closeBtn = new Button { Text = "Cerrar ventana", Width = 120, Height = 30, Enabled = false };
            _refreshBtn = new Button { Text = "Actualizar", Width = 100, Height = 30 };
            _killBtn.Click += (s, e) => KillSelected();
            _closeBtn.Click += (s, e) => CloseSelected();
            _refreshBtn.Click += (s, e) => RequestList();
            // RightToLeft: se añaden de derecha a izquierda, así el orden visual
            // queda "Actualizar · Cerrar ventana · Terminar proceso".
            bottom.Controls.Add(_killBtn);
            bottom.Controls.Add(_closeBtn);
            bottom.Controls.Add(_refreshBtn);

            _status = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 6, 0),
                ForeColor = Color.DimGray,
            };

            Controls.Add(_list);
            Controls.Add(_status);
            Controls.Add(bottom);

            _timeout = new System.Windows.Forms.Timer { Interval = ResponseTimeoutMs };
            // Fires once per request because it stops itself. A late reply only stops an
            // already-stopped timer and then overwrites this message.
            _timeout.Tick += (s, e) =>
            {
                _timeout.Stop();
                SetStatus(UnsupportedMsg, error: true);
            };

            // Requests the first list only once the form is visible, so the status label and timer
            // belong to a shown window.
            Shown += (s, e) => RequestList();
        }

        /// <summary>
        /// Reads the Tag of the first selected row. It is null when nothing is selected or when the
        /// Tag is not a WindowInfoMsg.
        /// </summary>
        private WindowInfoMsg? Selected =>
            _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as WindowInfoMsg : null;

        private void UpdateButtons()
        {
            bool any = Selected != null;
            _closeBtn.Enabled = any;
            _killBtn.Enabled = any;
        }

        /// <summary>
        /// Mensajes cortos de estado: gris para los neutros, rojo para los fallos.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.ForeColor = error ? Color.FromArgb(180, 40, 40) : Color.DimGray;
        }

        private async void RequestList()
        {
            SetStatus("Consultando ventanas…", false);
            // Stop followed by Start restarts the full interval. A new request then never inherits
            // the remaining time of an earlier one.
            _timeout.Stop();
            _timeout.Start();
            try
            {
                await _send(MessageType.WindowListRequest, new WindowListRequestMsg());
            }
            catch
            {
                // Stops the timer first. Otherwise its Tick would later replace the connection
                // error with the unsupported message.
                _timeout.Stop();
                SetStatus("No se pudo enviar la solicitud (sin conexión)", error: true);
            }
        }

        private async void CloseSelected()
        {
            var w = Selected;
            if (w == null) return;
            SetStatus($"Cerrando \"{w.Title}\"…", false);
            _timeout.Stop();
            _timeout.Start();
            try
            {
                // Targets the window by its handle, whereas KillSelected targets the process by
                // its PID.
                await _send(MessageType.CloseWindow, new CloseWindowMsg { Hwnd = w.Hwnd });
            }
            catch
            {
                _timeout.Stop();
                SetStatus("No se pudo enviar la orden (sin conexión)", error: true);
            }
        }

        private async void KillSelected()
        {
            var w = Selected;
            if (w == null) return;
            // Button2 is the default, so pressing Enter answers No and nothing is sent.
            var r = MessageBox.Show(this,
                $"¿Terminar el proceso {w.ProcessName} (PID {w.Pid}) y todo su árbol?\n" +
                "Se perderá lo que no esté guardado.",
                "Terminar proceso", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
            SetStatus($"Terminando {w.ProcessName} (PID {w.Pid})…", false);
            _timeout.Stop();
            _timeout.Start();
            try
            {
                await _send(MessageType.KillProcess, new KillProcessMsg { Pid = w.Pid });
            }
            catch
            {
                _timeout.Stop();
                SetStatus("No se pudo enviar la orden (sin conexión)", error: true);
            }
        }

        /// <summary>Se llama al recibir la lista de ventanas del agente.</summary>
        public void HandleWindowList(WindowListMsg msg)
        {
            // Replies can arrive after the form has closed. This check keeps them from touching
            // disposed controls.
            if (IsDisposed) return;
            // A reply arrived, so the pending timeout must not overwrite the result.
            _timeout.Stop();
            // Batches the clear and refill, so the list redraws once rather than once per item.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var w in msg.Windows)
            {
                var item = new ListViewItem(new[] { w.Title, w.ProcessName, w.Pid.ToString() })
                {
                    Tag = w,
                };
                if (w.IsForeground)
                    item.Font = new Font(_list.Font, FontStyle.Bold);
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            // Clearing the items dropped the selection, so this disables Close and Kill until the
            // user selects a row again.
            UpdateButtons();
            SetStatus($"{msg.Windows.Count} ventana(s)", false);
        }

        /// <summary>Se llama al recibir el resultado de cerrar/matar.</summary>
        public void HandleActionResult(ActionResultMsg r)
        {
            if (IsDisposed) return;
            _timeout.Stop();
            // The agent's own text is shown, in red when Ok is false.
            SetStatus(r.Message, error: !r.Ok);
            // Refrescar la lista tras un ratito: el proceso tarda unos instantes.
            RefreshSoonAsync();
        }

        private async Task RefreshSoonAsync()
        {
            await Task.Delay(700);
            // The form may have been closed during the 700 ms wait, so the list is requested only
            // if it is still alive.
            if (!IsDisposed) RequestList();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer before disposing it, so no Tick runs against a closed form.
            _timeout.Stop();
            _timeout.Dispose();
            base.OnFormClosed(e);
        }
    }
}
