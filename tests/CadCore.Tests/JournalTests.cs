/*
 * Exercises two journals. DeltaJournal numbers each append and folds the entries after a
 * checkpoint into net added, modified and erased handle sets. It reports truncation when a
 * checkpoint has left its fixed-size ring, and DeltaToken carries a document name and a checkpoint
 * as one string. Journal hands out sequential operation ids on Begin, keeps the uncommitted
 * entries that Undo and DiscardUncommitted act on, and refuses undo once CommitAll has run.
 */
namespace CadCore.Tests;

public class JournalTests
{
    [Fact]
    public void DeltaJournal_FoldsChangesSinceACheckpoint()
    {
        var j = new DeltaJournal();
        j.AppendAdded("A");
        var cp = j.TakeCheckpoint();
        j.AppendCommand("MOVE");
        // A existed before the checkpoint, so it stays modified, and B's repeat collapses to one
        // entry. C is added and then erased, so it cancels out, while D is added and then
        // modified, so it stays added.
        j.AppendModified("A"); j.AppendModified("B"); j.AppendModified("B");
        j.AppendAdded("C"); j.AppendErased("C");
        j.AppendAdded("D"); j.AppendModified("D");
        // The expected checkpoint of 10 equals the number of appends with a non-empty argument, so
        // the empty handle adds no entry.
        j.AppendErased("E"); j.AppendAdded("");
        var d = j.ReadSince(cp);
        Assert.Equal(new[] { "MOVE" }, d.Commands);
        Assert.Equal(new[] { "D" }, d.Added);
        Assert.Equal(new[] { "A", "B" }, d.Modified);
        Assert.Equal(new[] { "E" }, d.Erased);
        Assert.Equal((false, 10L), (d.Truncated, d.Checkpoint));

        var token = DeltaToken.Format("doc1", d.Checkpoint);
        Assert.Equal("cp:doc1:10", token);
        Assert.True(DeltaToken.TryParse(token, out var doc, out var seq));
        Assert.Equal(("doc1", 10L), (doc, seq));
        // Reading from the checkpoint just returned yields no further changes.
        Assert.Empty(j.ReadSince(seq).Added);
    }

    [Fact]
    public void DeltaJournal_CheckpointOutsideTheRingIsTruncated()
    {
        var j = new DeltaJournal(cap: 3);
        foreach (var h in new[] { "1", "2", "3", "4", "5" }) j.AppendAdded(h);
        // With cap 3 only sequences 3 to 5 remain, so a read after 2 is complete. A read after 1
        // needs the dropped entry 2, so it is truncated, returns no handles and hands back the
        // newest sequence, 5, to resync from.
        Assert.Equal(new[] { "3", "4", "5" }, j.ReadSince(2).Added);
        var old = j.ReadSince(1);
        Assert.Equal((true, 5L), (old.Truncated, old.Checkpoint));
        Assert.Empty(old.Added);
        // A checkpoint beyond the newest sequence is also treated as truncated.
        Assert.True(j.ReadSince(6).Truncated);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("cp:doc")]
    [InlineData("cp:a:b:1")]
    [InlineData("xx:doc:1")]
    [InlineData("cp::1")]
    [InlineData("cp:doc:1.5")]
    public void DeltaToken_RejectsMalformedTokens(string? token)
    {
        // Each case breaks one part of the cp:doc:seq form: it is absent, has too few or too many
        // fields, has the wrong prefix, an empty document or a non-integer sequence. Failure still
        // resets both outputs to "" and 0.
        Assert.False(DeltaToken.TryParse(token, out var doc, out var seq));
        Assert.Equal(("", 0L), (doc, seq));
    }

    [Fact]
    public void Journal_UndoesNewestUncommittedAndReportsWhatItTouched()
    {
        var j = new Journal();
        var a = j.Begin("insert");
        a.CreatedHandles.Add("1A");
        a.AffectedBbox = [0, 0, 2, 2];
        var b = j.Begin("set_layer");
        b.RevertState["2B"] = new EntityRevertState("0", null, "ByLayer", null);
        b.VertexRevert["2b"] = [0, 0];
        b.AffectedBbox = [1, -1, 5, 1];
        var empty = j.Begin("noop");
        // The discarded noop still used up id op3, which is why the Begin after the undo returns
        // op4.
        j.DiscardIfEmpty(empty);
        Assert.Equal(new[] { "op1", "op2" }, j.Entries.Select(e => e.Id));
        // The pending box is the union of [0,0,2,2] and [1,-1,5,1]. The next asserts show that
        // filtering by id limits it to op1 and that the union does not write into a.AffectedBbox.
        Assert.Equal(new[] { 0.0, -1, 5, 2 }, j.PendingBbox());
        Assert.Equal(new[] { 0.0, 0, 2, 2 }, j.PendingBbox("op1"));
        Assert.Equal(new[] { 0.0, 0, 2, 2 }, a.AffectedBbox);
        j.MarkVerified("op2");
        Assert.Equal(new[] { "op1" }, j.Unverified.Select(e => e.Id));

        var undo = j.Undo();
        Assert.True(undo.Ok);
        // Undo takes the newest uncommitted entry, op2, and reports one handle, although op2
        // recorded state under both '2B' and '2b'.
        Assert.Equal(new[] { "2b" }, undo.RolledBackHandles);
        Assert.Equal(new[] { "op1" }, j.Entries.Select(e => e.Id));
        Assert.Equal("op4", j.Begin("move").Id);
        // DiscardUncommitted returns the handles that the dropped entries had created.
        Assert.Equal(new[] { "1A" }, j.DiscardUncommitted());
        Assert.False(j.HasUncommitted);
    }

    [Fact]
    public void Journal_RefusesUndoAfterCommitAndForUnknownIds()
    {
        var j = new Journal();
        j.Begin("insert").CreatedHandles.Add("1A");
        j.CommitAll();
        var none = j.Undo();
        Assert.Equal((false, Journal.NothingToUndo), (none.Ok, none.Reason));
        Assert.Empty(none.RolledBackHandles);
        Assert.StartsWith("Operation op1 is committed", j.Undo("op1").Reason);
        Assert.Equal("Operation op9 not found.", j.Undo("op9").Reason);
        Assert.Single(j.Entries);
        // DiscardIfEmpty keeps this committed entry, which still lists a created handle.
        j.DiscardIfEmpty(j.Entries[0]);
        Assert.Single(j.Entries);
    }

    [Fact]
    public void DiscardIfEmpty_KeepsAnEntryHoldingOnlyOldBlockDefinitions()
    {
        var j = new Journal();
        var e = j.Begin("restore_revision");
        // A block-definition revert on its own counts as content, so the entry survives and can be
        // undone.
        e.BlockDefRevert["KAPI"] = "eski";
        j.DiscardIfEmpty(e);
        Assert.Single(j.Entries);
        Assert.True(j.Undo().Ok);
    }
}
