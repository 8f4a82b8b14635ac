using System;
using Serilog.Core;
using Serilog.Events;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Identifica el equipo en cada línea de log: el ID fijo
/// permite filtrar en Serilog (Seq, sinks JSON, etc.) por <c>TotemId</c> aunque compartan <c>MachineName</c>.
/// </summary>
public static class WorkerLogContext
{
	/// <summary>
	/// Zero means no totem ID has been set yet; the enricher then leaves out the TotemId property.
	/// </summary>
	public static int TotemId => _totemId;

	public static string? AgentId
	{
		get => _agentId;
		set
		{
			// Blank or whitespace-only values are stored as null, so the enricher never tags an
			// empty AgentId.
			_agentId = string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
		}
	}

	public static readonly string MachineName = Environment.MachineName;

	private static volatile int _totemId;
	private static volatile string? _agentId;

	public static void SetTotemId(int totemId)
	{
		// Zero and negative IDs are ignored, so once set, a valid ID can't be cleared or reset to
		// zero.
		if (totemId > 0)
			_totemId = totemId;
	}
}

/// <summary>Enriquecedor global: agrega <c>MachineName</c>, <c>TotemId</c> y opcionalmente <c>AgentId</c>.</summary>
public sealed class WorkerIdentityEnricher : ILogEventEnricher
{
	public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
	{
		// AddPropertyIfAbsent lets a property already on the event override these global values.
		logEvent.AddPropertyIfAbsent(
			propertyFactory.CreateProperty("MachineName", WorkerLogContext.MachineName));
		var tid = WorkerLogContext.TotemId;
		if (tid > 0)
			logEvent.AddPropertyIfAbsent(
				propertyFactory.CreateProperty("TotemId", tid));
		var agent = WorkerLogContext.AgentId;
		if (!string.IsNullOrWhiteSpace(agent))
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("AgentId", agent));
	}
}
