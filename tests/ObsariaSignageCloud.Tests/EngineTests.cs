using System.Collections.Concurrent;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Repositories;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class EngineTests(StandIn cloud) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Enrols_pending_then_claimed_and_keeps_the_identity_for_the_next_start()
    {
        string state = StandIn.NewDir(), kept = Path.Combine(state, IdentityRepository.FileName);
        using (var engine = cloud.Engine(state, new Probe()))
        {
            engine.Start();
            await StandIn.Until(() => engine.State == EngineState.Enrolling);
            Assert.StartsWith(cloud.Url, engine.EnrollUrl);
            await Task.Delay(1500);
            Assert.Equal(EngineState.Enrolling, engine.State);
            Assert.False(File.Exists(kept));
            await cloud.Call(HttpMethod.Post, "/stub/claim/" + engine.EnrollCode);
            await StandIn.Until(() => engine.State == EngineState.Connecting);
            Assert.True(File.Exists(kept));
        }

        var seen = new ConcurrentQueue<EngineState>();
        using var again = cloud.Engine(state, new Probe(), terms: _ => throw new InvalidOperationException("asked again"));
        again.StateChanged += () => seen.Enqueue(again.State);
        again.Start();
        await StandIn.Until(() => again.State == EngineState.Connecting);
        await Task.Delay(1500);
        Assert.Equal(EngineState.Connecting, again.State);
        Assert.DoesNotContain(EngineState.Enrolling, seen);
    }

    [Theory]
    [InlineData("nonce")]
    [InlineData("key")]
    public async Task A_bad_claim_is_refused_not_kept_and_enrolment_starts_over(string bad)
    {
        string state = StandIn.NewDir();
        var probe = new Probe();
        using var engine = cloud.Engine(state, probe);
        engine.Start();
        await StandIn.Until(() => engine.EnrollCode is not null);
        string code = engine.EnrollCode!;
        await cloud.Call(HttpMethod.Post, $"/stub/claim/{code}?bad={bad}");
        await StandIn.Until(() => engine.EnrollCode is { } next && next != code);
        Assert.Contains(probe.Warnings, w => w.Contains("claim is refused"));
        Assert.False(File.Exists(Path.Combine(state, IdentityRepository.FileName)));
    }

    [Fact]
    public async Task A_declined_terms_prompt_sends_nothing()
    {
        var wire = new Wire();
        using var engine = cloud.Engine(StandIn.NewDir(), new Probe(), wire, _ => Task.FromResult(false));
        engine.Start();
        await StandIn.Until(() => engine.State == EngineState.TermsDeclined);
        await Task.Delay(300);
        Assert.Equal(0, wire.Sent);
    }
}
