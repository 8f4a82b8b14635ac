using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Local;
using Xunit;

namespace WorkerServiceTotem.Tests;

public class LocalSaleQueueTests
{
    [Fact]
    public void Queue_replaces_by_buy_order_lists_oldest_first_and_sets_aside()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var q = new LocalSaleQueue(Options.Create(new AgentOptions { WorkDir = dir }), NullLogger<LocalSaleQueue>.Instance);
        LocalSaleFile Sale(string bo, int minutesAgo, long total) =>
            new() { Venta = new LocalSale { BuyOrder = bo, FechaUtc = DateTime.UtcNow.AddMinutes(-minutesAgo), Total = total } };

        Assert.True(q.Guardar(Sale("BO-NEWER-0001", 1, 100)));
        Assert.True(q.Guardar(Sale("BO-OLDER-0002", 5, 200)));
        Assert.True(q.Guardar(Sale("BO-NEWER-0001", 1, 150)));
        Assert.False(q.Guardar(Sale("../escape", 1, 1)));

        Assert.Equal(["BO-OLDER-0002", "BO-NEWER-0001"], q.Listar().Select(e => e.Datos.Venta.BuyOrder));
        Assert.Equal(150, q.Buscar("BO-NEWER-0001")!.Venta.Total);

        q.Apartar(q.Listar().First(), "HTTP 422 rechazada");
        Assert.Equal("BO-NEWER-0001", Assert.Single(q.Listar()).Datos.Venta.BuyOrder);
        Assert.Contains("HTTP 422", File.ReadAllText(Path.Combine(dir, "local", "ventas", "apartadas", "BO-OLDER-0002.json")));
        Assert.Null(q.Buscar("BO-OLDER-0002"));
    }
}
