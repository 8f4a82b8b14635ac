using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Tunnel;
using Xunit;
using static WorkerServiceTotem.Tunnel.CommandDedupStore;

namespace WorkerServiceTotem.Tests;

public class CommandDedupStoreTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private CommandDedupStore NewStore() => new(Options.Create(new AgentOptions { WorkDir = _dir }), NullLogger<CommandDedupStore>.Instance);

    [Fact]
    public void An_in_flight_record_survives_a_new_store_and_a_torn_record_reads_as_damaged()
    {
        var id = Guid.NewGuid();
        NewStore().Save(id, new StoredResult { Phase = DedupPhase.InFlight, Type = "pos.sale", BuyOrder = "BO-1", StoredUtc = DateTime.UtcNow });
        Assert.True(NewStore().TryGet(id, out var r, out var damaged));
        Assert.Equal((DedupPhase.InFlight, "BO-1", false), (r!.Phase, r.BuyOrder, damaged));

        var torn = Guid.NewGuid();
        File.WriteAllText(Path.Combine(_dir, "dedup", torn + ".json"), "{\"Success\":tr");
        Assert.False(NewStore().TryGet(torn, out _, out var isDamaged));
        Assert.True(isDamaged);
        Assert.False(NewStore().TryGet(Guid.NewGuid(), out _, out var missingDamaged));
        Assert.False(missingDamaged);
    }

    [Fact]
    public void Undelivered_lists_only_young_completed_money_results()
    {
        var store = NewStore();
        Guid Save(string type, DedupPhase phase, bool delivered, TimeSpan age)
        {
            var id = Guid.NewGuid();
            store.Save(id, new StoredResult { Type = type, Phase = phase, Delivered = delivered, StoredUtc = DateTime.UtcNow - age });
            return id;
        }
        var wanted = Save(" POS.Sale ", DedupPhase.Completed, false, TimeSpan.FromMinutes(1));
        var delivered = Save("pos.refund", DedupPhase.Completed, false, TimeSpan.FromMinutes(1));
        store.MarkDelivered(delivered);
        Save("pos.sale", DedupPhase.Completed, false, TimeSpan.FromHours(2));
        Save("pos.sale", DedupPhase.InFlight, false, TimeSpan.FromMinutes(1));
        Save("net.diagnose", DedupPhase.Completed, false, TimeSpan.FromMinutes(1));

        var (id, _) = Assert.Single(store.ListUndelivered(TimeSpan.FromMinutes(30)));
        Assert.Equal(wanted, id);
    }
}
