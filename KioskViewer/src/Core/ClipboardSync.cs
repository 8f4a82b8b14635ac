using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using KioskViewer.Protocol;
using MessagePack;

namespace KioskViewer.Core;

/// <summary>
/// Portapapeles compartido entre los dos extremos: texto y archivos, en ambos
/// sentidos. Lo local se vigila por sondeo; lo que llega del otro lado se pone
/// en el portapapeles y se recuerda, para no devolverlo como eco. Todo acceso al
/// portapapeles corre en un hilo STA propio.
/// </summary>
public sealed class ClipboardSync : IDisposable
{
    private const int PollMs = 250;
    private const int ChunkSize = 64 * 1024;

    private readonly Func<MessageType, object, Task> _send;
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _sta;
    private string _lastText = "";
    private string _lastFiles = "";

    // Transferencia entrante en curso (una a la vez).
    private string? _inId;
    private string[] _inPaths = Array.Empty<string>();

    public ClipboardSync(Func<MessageType, object, Task> send)
    {
        _send = send;
        _sta = new Thread(Run) { IsBackground = true, Name = "ClipboardSync" };
        _sta.SetApartmentState(ApartmentState.STA);
        _sta.Start();
    }

    private void Run()
    {
        try
        {
            // Lo que ya estaba copiado al arrancar no se envía.
            TryRead(out _lastText, out _lastFiles, out _);
            while (!_work.IsCompleted)
            {
                if (_work.TryTake(out var action, PollMs))
                {
                    try { action(); } catch { }
                }
                else Poll();
                // Quien pega en otra aplicación pide lo copiado por mensajes de ventana (X11).
                Application.DoEvents();
            }
        }
        catch (InvalidOperationException) { /* CompleteAdding */ }
    }

    private static bool TryRead(out string text, out string files, out StringCollection? list)
    {
        text = ""; files = ""; list = null;
        try
        {
            // Texto primero: Mono también anuncia texto como lista de archivos.
            if (Clipboard.ContainsText())
                text = Clipboard.GetText();
            else if (Clipboard.ContainsFileDropList())
            {
                list = Clipboard.GetFileDropList();
                var a = new string[list.Count];
                list.CopyTo(a, 0);
                files = string.Join("|", a);
            }
            return true;
        }
        catch { return false; }
    }

    private void Poll()
    {
        if (!TryRead(out var text, out var files, out var list)) return;
        if (text.Length > 0 && text != _lastText)
        {
            _lastText = text;
            _ = _send(MessageType.ClipboardText, new ClipboardTextMsg { Text = text });
        }
        if (files.Length > 0 && files != _lastFiles && list != null)
        {
            _lastFiles = files;
            var paths = new List<string>();
            foreach (var p in list) if (File.Exists(p)) paths.Add(p!);
            if (paths.Count > 0) _ = Task.Run(() => SendFilesAsync(paths));
        }
    }

    private async Task SendFilesAsync(List<string> paths)
    {
        var id = Guid.NewGuid().ToString("N");
        bool ok = true;
        try
        {
            await _send(MessageType.ClipboardFiles, new ClipboardFilesMsg
            {
                TransferId = id,
                Names = paths.ConvertAll(Path.GetFileName).ToArray(),
                Sizes = paths.ConvertAll(p => new FileInfo(p).Length).ToArray()
            });
            var buffer = new byte[ChunkSize];
            for (int i = 0; i < paths.Count; i++)
            {
                using var fs = File.OpenRead(paths[i]);
                int n;
                while ((n = await fs.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    await _send(MessageType.ClipboardFileChunk, new ClipboardFileChunkMsg { TransferId = id, FileIndex = i, Data = data });
                }
            }
        }
        catch { ok = false; }
        try { await _send(MessageType.ClipboardFilesEnd, new ClipboardFilesEndMsg { TransferId = id, Ok = ok }); }
        catch { }
    }

    public void HandleIncoming(MessageType type, byte[] payload)
    {
        try { _work.Add(() => Apply(type, payload)); }
        catch (InvalidOperationException) { /* ya dispuesto */ }
    }

    private void Apply(MessageType type, byte[] payload)
    {
        switch (type)
        {
            case MessageType.ClipboardText:
                var text = MessagePackSerializer.Deserialize<ClipboardTextMsg>(payload).Text;
                if (string.IsNullOrEmpty(text)) return;
                _lastText = text;
                Clipboard.SetText(text);
                break;

            case MessageType.ClipboardFiles:
                var files = MessagePackSerializer.Deserialize<ClipboardFilesMsg>(payload);
                var dir = Path.Combine(Path.GetTempPath(), "KioskViewer_clip", files.TransferId);
                Directory.CreateDirectory(dir);
                _inId = files.TransferId;
                _inPaths = Array.ConvertAll(files.Names, n => Path.Combine(dir, Path.GetFileName(n)));
                foreach (var p in _inPaths) File.WriteAllBytes(p, Array.Empty<byte>());
                break;

            case MessageType.ClipboardFileChunk:
                var chunk = MessagePackSerializer.Deserialize<ClipboardFileChunkMsg>(payload);
                if (chunk.TransferId != _inId || chunk.FileIndex < 0 || chunk.FileIndex >= _inPaths.Length) return;
                using (var fs = new FileStream(_inPaths[chunk.FileIndex], FileMode.Append, FileAccess.Write))
                    fs.Write(chunk.Data, 0, chunk.Data.Length);
                break;

            case MessageType.ClipboardFilesEnd:
                var end = MessagePackSerializer.Deserialize<ClipboardFilesEndMsg>(payload);
                if (end.TransferId != _inId) return;
                _inId = null;
                if (!end.Ok)
                {
                    foreach (var p in _inPaths) try { File.Delete(p); } catch { }
                    return;
                }
                var list = new StringCollection();
                list.AddRange(_inPaths);
                _lastFiles = string.Join("|", _inPaths);
                Clipboard.SetFileDropList(list);
                break;
        }
    }

    public void Dispose()
    {
        _work.CompleteAdding();
    }
}
