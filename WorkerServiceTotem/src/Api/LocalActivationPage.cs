using System.Net;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Api;

/// <summary>
/// Pantalla del operador para activar el modo de arranque: muestra el estado de GET /kiosk/modo,
/// pide el código del comercio y lo envía a POST /kiosk/modo; si todo va bien abre la URL de inicio.
/// </summary>
public static class LocalActivationPage
{
    public static string Html(AgentOptions opt, bool canOfferLocal)
    {
        var localBtn = canOfferLocal ? "<button onclick=\"cambiar('local')\">Modo local</button>" : "";
        return $$"""
<!doctype html>
<html lang="es"><head><meta charset="utf-8"><title>Activación del tótem</title>
<style>body{font-family:sans-serif;max-width:32em;margin:3em auto}input,button{font-size:1.2em;margin:.3em}#error{color:#b00}</style>
</head><body>
<h1>Activación del tótem {{WebUtility.HtmlEncode(opt.AgentId)}}</h1>
<p id="estado">Consultando estado…</p>
<label>Código del comercio <input id="codigo" type="password" autocomplete="off"></label><br>
<button onclick="cambiar('web')">Modo web</button>{{localBtn}}
<p id="error"></p>
<script>
const textos = {
  modo_invalido: 'Modo no válido.', bloqueado: 'Demasiados intentos. Espera un minuto.',
  sin_codigo: 'Falta el código de activación.', codigo_incorrecto: 'Código incorrecto.',
  no_elegible: 'Este tótem no puede usar el modo local.', sin_copia: 'Este tótem todavía no tiene la copia local.',
  ocupado: 'Hay un cobro en curso. Intenta de nuevo en un momento.', sin_nube: 'Sin conexión con la nube.'
};
async function estado() {
  try {
    const r = await (await fetch('/kiosk/modo')).json();
    const m = r.modo || {};
    document.getElementById('estado').textContent = 'Modo actual: ' + m.autostartMode
      + (m.cacheCodeError ? ' (local no disponible: ' + (textos[m.cacheCodeError] || m.cacheCodeError) + ')' : '');
  } catch (e) { document.getElementById('estado').textContent = 'Sin respuesta del agente.'; }
}
async function cambiar(modo) {
  const err = document.getElementById('error');
  err.textContent = '';
  try {
    const resp = await fetch('/kiosk/modo', { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ modo, codigo: document.getElementById('codigo').value }) });
    const r = await resp.json();
    if (r.ok && r.modo && r.modo.urlInicioKiosco) { location.href = r.modo.urlInicioKiosco; return; }
    err.textContent = r.error || textos[r.motivo] || r.motivo || ('Error ' + resp.status);
  } catch (e) { err.textContent = 'Sin respuesta del agente.'; }
  estado();
}
estado();
</script>
</body></html>
""";
    }
}
