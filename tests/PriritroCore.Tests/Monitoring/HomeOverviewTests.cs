using Priritro.Core.Monitoring;
using Priritro.Core.Sessions;

namespace Priritro.Core.Tests.Monitoring;

public class HomeOverviewTests
{
    [Fact]
    public void FullDisksComeFirstThenMemoryFiveAtMost()
    {
        var sessions = new[] { "srv1", "srv2", "srv3", "srv4", "srv9", "srv10" }.Select(n => new Session { Name = n }).ToList();
        var at = DateTimeOffset.UtcNow;
        LastMeasure Measure(double? disk, double? memory) => new(at, "/data", disk, memory);
        var measures = new Dictionary<Guid, LastMeasure>
        {
            [sessions[0].Id] = Measure(10, 99),
            [sessions[1].Id] = Measure(90.5, 50),
            [sessions[2].Id] = Measure(95, 95),
            [sessions[3].Id] = Measure(null, 97),
            [sessions[4].Id] = Measure(89.6, 94.9),
            [sessions[5].Id] = Measure(100, null),
        };

        var alerts = HomeOverview.Make(sessions, [], measures).Alerts;

        Assert.Equal(["srv2 : disque /data plein à 91 %", "srv3 : disque /data plein à 95 %", "srv10 : disque /data plein à 100 %",
                "srv1 : mémoire utilisée à 99 %", "srv3 : mémoire utilisée à 95 %"],
            alerts.Select(a => a.Title));
    }
}
