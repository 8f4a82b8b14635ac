using System.Net.Sockets;
using KioskViewer.Config;
using KioskViewer.Protocol;
using KioskViewer.Transport;

namespace KioskViewer.Forms;

public partial class ViewerForm
{
    /// <summary>
    /// Abre el canal según el modo: Internet = relay con reintentos (y se guardan
    /// servidor, ID y contraseña tras conectar); LAN = TCP directo al agente.
    /// </summary>
    private async Task<IMessageChannel> OpenChannelAsync(bool reconnect, CancellationToken ct)
    {
        if (_relayRadio.Checked)
        {
            string url = _relayUrlBox.Text.Trim(), id = _agentIdBox.Text.Trim(), password = _passwordBox.Text;
            var channel = await ConnectRelayWithRetryAsync(url, id, password, reconnect, ct);
            SettingsStore.SaveViewer(new ViewerSettings { RelayUrl = url, AgentId = id, Password = password });
            return channel;
        }

        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using (ct.Register(() => tcp.Close()))
                await tcp.ConnectAsync(_ipTextBox.Text.Trim(), StreamMessageChannel.LanPort);
        }
        catch
        {
            tcp.Close();
            ct.ThrowIfCancellationRequested();
            throw;
        }
        return new StreamMessageChannel(tcp.GetStream(), tcp);
    }
}
