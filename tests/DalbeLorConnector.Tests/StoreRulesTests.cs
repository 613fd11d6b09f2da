/*
 * Exercises the relay store's rules: which snapshots it keeps and numbers, how a pull pages them
 * under a size cap, how pruning respects what a device has acknowledged, how phone entries are
 * staged and decided, device lookup by secret, long polls on the store's Version counter, hash
 * comparison and login expiry. Each test builds its own store through StandIn.NewStore, so no
 * state passes between tests, and the Version checks show which calls count as a change.
 */
using TallyConnector;
using TallyConnector.Relay;
using TallyConnector.Tally;
using Xunit;

namespace DalbeLorConnector.Tests;

/// <summary>The store's rules under the phones' pulls and entries, and the identity and login checks.</summary>
public class StoreRulesTests
{
    /// <summary>
    /// Builds a non-full snapshot with `rows` ledger balance rows. Every name has the same fixed
    /// length, so the row count sets the JSON size, which the size-cap test relies on; the default
    /// of one row makes a small delta that is kept.
    /// </summary>
    static CompanySnapshot Delta(string company, int rows = 1) =>
        new() { Company = company, LedgerBalances = Enumerable.Range(0, rows).Select(i => new LedgerBalanceRow($"Ledger number {i:D6} with a name of some length", i)).ToList() };

    [Fact]
    public void AnEmptyDeltaIsNotKeptButAnEmptyFullReadIs()
    {
        var store = StandIn.NewStore();
        var version = store.Version;

        // A delta with nothing in it is refused and leaves Version alone, so no waiting poll is
        // woken for it.
        Assert.False(store.Accept(new CompanySnapshot { Company = "Acme" }).Stored);
        Assert.Equal(version, store.Version);
        // A full read is kept even when empty and takes seq 1; a delta whose only content is the
        // letterhead flag still counts and takes seq 2.
        Assert.Equal(1, store.Accept(new CompanySnapshot { Company = "Acme", IsFull = true }).Seq);
        Assert.Equal(2, store.Accept(new CompanySnapshot { Company = "Acme", LetterheadChanged = true }).Seq);
    }

    [Fact]
    public void APullStopsBeforeTheSizeCapButAlwaysCarriesOne()
    {
        var store = StandIn.NewStore();
        store.Accept(new CompanySnapshot { Company = "Acme", IsFull = true });
        // With the full read at seq 1, these two large deltas become seqs 2 and 3; the pull from 0
        // returns 1 and 2 and stops before adding 3, so HasMore is set.
        foreach (var _ in new[] { 1, 2 }) store.Accept(Delta("Acme", 40000));   // about 2.7 MB of JSON each
        var acme = store.Companies().Single().Id;

        var first = store.Pull(acme, 0)!;
        Assert.Equal([1L, 2], first.Snapshots.Select(s => s.Seq));
        Assert.True(first.HasMore);
        var rest = store.Pull(acme, 2)!;
        Assert.Equal([3L], rest.Snapshots.Select(s => s.Seq));
        Assert.False(rest.HasMore);
        // An unknown company id gives null, not an empty page.
        Assert.Null(store.Pull(99, 0));
    }

    [Fact]
    public void PruneKeepsWhatAPhoneHasNotPulledAndAnythingYoung()
    {
        var store = StandIn.NewStore();
        var acme = store.EnsureCompany("Acme");
        // A company with no snapshots prunes nothing.
        Assert.Equal(0, store.Prune(acme));
        var (device, _) = store.CreateDevice("phone");
        store.Accept(new CompanySnapshot { Company = "Acme", IsFull = true });
        // One full read plus seven deltas gives seqs 1 to 8.
        for (var i = 0; i < 7; i++) store.Accept(Delta("Acme"));
        store.Ack(device, acme, 2);

        Assert.Equal(0, store.Prune(acme));   // all of them younger than the retention age
        // Ages the store's snapshots so that the retention age no longer protects them.
        RelayJobsTests.Age(store);
        // The phone has pulled up to 2, so 3 onwards stay although only the newest five must.
        Assert.Equal(2, store.Prune(acme));
        // Only seqs 1 and 2 went, so a pull from the acknowledged point still starts at 3.
        Assert.Equal(3, store.Pull(acme, 2)!.Snapshots.First().Seq);
    }

    [Fact]
    public void AnAckOnlyMovesForward()
    {
        var store = StandIn.NewStore();
        var acme = store.EnsureCompany("Acme");
        var (device, _) = store.CreateDevice("phone");

        Assert.True(store.Ack(device, acme, 5));
        // A lower ack is still accepted as a call, returning true, but the stored point stays at
        // 5, as the next line shows.
        Assert.True(store.Ack(device, acme, 3));
        Assert.Equal(5, store.CompaniesFor(device).Single().DeviceSeq);
        // An ack for an unknown company returns false.
        Assert.False(store.Ack(device, 99, 1));
    }

    [Fact]
    public void APhoneEntryIsStagedOnceAndDecidedOnce()
    {
        var store = StandIn.NewStore();
        var acme = store.EnsureCompany("Acme");
        var (device, _) = store.CreateDevice("phone");
        var entry = ("e1", "receipt", "2026-12-01", "Sharma Stores", 100m, "R1", "{}");

        // The same entry twice in one batch is staged once; the return value counts newly staged
        // entries.
        Assert.Equal(1, store.UpsertPhoneEntries(device, acme, [entry, entry]));
        var version = store.Version;
        // Resending an entry already staged under the same id stages nothing and leaves Version
        // unchanged.
        Assert.Equal(0, store.UpsertPhoneEntries(device, acme, [entry]));
        Assert.Equal(version, store.Version);
        Assert.Equal(1, store.PendingPhoneEntries());

        // Rejecting sets status "rejected" with the given reason, and the entry leaves the pending
        // list.
        store.DecidePhoneEntry("e1", posted: false, "", "Wrong party");
        Assert.Equal(("rejected", "Wrong party"), (store.PhoneEntry("e1")!.Status, store.PhoneEntry("e1")!.Reason));
        Assert.Empty(store.PhoneEntries("pending"));
    }

    [Fact]
    public void ADeviceIsFoundOnlyByItsWholeSecret()
    {
        var store = StandIn.NewStore();
        var (id, secret) = store.CreateDevice("phone");

        Assert.Equal(id, store.FindDevice(secret)!.Id);
        // A string of the right length that shares the secret's first 12 characters is not
        // matched, so a prefix alone never finds the device.
        Assert.Null(store.FindDevice(secret[..12] + new string('A', secret.Length - 12)));
        Assert.Null(store.FindDevice("not-a-secret-at-all"));
    }

    [Fact]
    public async Task AWaitingPollWakesOnAChangeAndOtherwiseTimesOut()
    {
        var store = StandIn.NewStore();

        // With no change inside 200 ms the wait ends false.
        Assert.False(await store.WaitForChangeAsync(store.Version, TimeSpan.FromMilliseconds(200), CancellationToken.None));
        var seen = store.Version;
        // The wait starts before the change, so the Accept below must wake it well inside its 20
        // second limit.
        var waiting = store.WaitForChangeAsync(seen, TimeSpan.FromSeconds(20), CancellationToken.None);
        store.Accept(Delta("Acme"));
        Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
        Assert.True(await waiting);
        // Waiting from a version already passed returns true without needing a new change.
        Assert.True(await store.WaitForChangeAsync(seen, TimeSpan.FromSeconds(20), CancellationToken.None));
        using var cancelled = new CancellationTokenSource(100);
        // Cancellation surfaces as an exception, not as a false result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.WaitForChangeAsync(store.Version, TimeSpan.FromSeconds(20), cancelled.Token));
    }

    [Fact]
    public void HashesCompareWholeAndHexOnly()
    {
        var hash = Secrets.Sha256Hex("secret");
        // Comparison ignores hex letter case; a hash cut to 62 characters or one holding non-hex
        // characters never matches.
        Assert.True(Secrets.SameHash(hash, hash.ToUpperInvariant()));
        Assert.False(Secrets.SameHash(hash, Secrets.Sha256Hex("other")));
        Assert.False(Secrets.SameHash(hash, hash[..62]));
        Assert.False(Secrets.SameHash(hash, "zz" + hash[2..]));
    }

    [Fact]
    public void ALoginExpiresTheDayAfterItsLastDay()
    {
        string Day(int offset) => DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd");
        // A login is expired only once its last day is past: yesterday's date is expired, today's
        // is not, and a login without a date never expires.
        Assert.True(new CustomerLogin { ExpiresOn = Day(-1) }.ExpiredToday);
        Assert.False(new CustomerLogin { ExpiresOn = Day(0) }.ExpiredToday);
        Assert.False(new CustomerLogin().ExpiredToday);

        // Friendly writes a yyyy-MM-dd value as day, month name and year, and passes any other
        // text through unchanged.
        Assert.Equal("13 December 2026", CustomerLogin.Friendly("2026-12-13"));
        Assert.Equal("next week", CustomerLogin.Friendly("next week"));
    }
}
