/*
 * Exercises the file organizer end to end against a temporary folder. OperationPlanFactory builds
 * a move or copy plan from file metadata, FileOperationExecutor runs it and reports per-item
 * counts, and UndoAsync reverses one item given both its plan entry and its result. Separate tests
 * cover a source edited after planning, a taken target name, a copy cancelled mid-way and a
 * refused destination.
 */
using FlowDesk.Core.Organizing;
using FlowDesk.Infrastructure.Indexing;
using FlowDesk.Infrastructure.Organizing;

namespace FlowDesk.Tests;

public sealed class OrganizingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and
    /// executor.
    /// </summary>
    private readonly TestFolder _folder = new();
    private readonly FileOperationExecutor _executor = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task AMoveAndACopyRunAndAreUndone()
    {
        var moving = _folder.File("in/report.txt", "report");
        var copying = _folder.File("in/notes.txt", "notes");
        var target = _folder.Path("out");
        // The plan records each file's metadata now, and the executor later checks the source
        // against it.
        var move = OperationPlanFactory.CreateMovePlan([FileMetadataFactory.Create(moving)], target);
        var copy = OperationPlanFactory.CreateCopyPlan([FileMetadataFactory.Create(copying)], target);

        var moved = await _executor.ExecuteAsync(move);
        var copied = await _executor.ExecuteAsync(copy);

        Assert.Equal((1, 0, 0), (moved.Succeeded, moved.Failed, moved.Skipped));
        Assert.Equal((1, 0, 0), (copied.Succeeded, copied.Failed, copied.Skipped));
        Assert.False(File.Exists(moving));
        Assert.Equal("report", File.ReadAllText(Path.Combine(target, "report.txt")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(target, "notes.txt")));

        // Undo needs the plan item and its matching result item. Undoing the move puts the file
        // back, and undoing the copy removes the copied file.
        Assert.Equal(OperationItemState.Restored, (await _executor.UndoAsync(move.Items[0], moved.Items[0])).State);
        Assert.Equal(OperationItemState.Restored, (await _executor.UndoAsync(copy.Items[0], copied.Items[0])).State);
        Assert.Equal("report", File.ReadAllText(moving));
        Assert.True(File.Exists(copying));
        // After both undos the out folder is empty, so the copy was deleted and not left behind.
        Assert.Empty(Directory.EnumerateFiles(target));
    }

    [Fact]
    public async Task ACopyCancelledPartWayLeavesNoTarget()
    {
        var source = _folder.File("in/large.bin");
        // SetLength makes a 256 MiB file (256 << 20 = 268,435,456 bytes), big enough that the copy
        // is still running when the target appears.
        using (var stream = File.OpenWrite(source)) stream.SetLength(256L << 20);
        var copy = OperationPlanFactory.CreateCopyPlan([FileMetadataFactory.Create(source)], _folder.Path("out"));
        // The target path is set in the plan before execution, so the canceller can watch for it.
        var target = copy.Items[0].TargetPath!;
        using var cancellation = new CancellationTokenSource();
        // LongRunning gives the spinning canceller its own thread, so it does not hold a pool
        // thread.
        var canceller = Task.Factory.StartNew(() =>
        {
            // Cancels once the partial target exists, or after ten seconds if it never shows up.
            SpinWait.SpinUntil(() => File.Exists(target), TimeSpan.FromSeconds(10));
            cancellation.Cancel();
        }, TaskCreationOptions.LongRunning);

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _executor.ExecuteAsync(copy, null, cancellation.Token));
        await canceller;
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task ASourceChangedAfterThePreviewFails()
    {
        var source = _folder.File("in/report.txt", "report");
        var plan = OperationPlanFactory.CreateMovePlan([FileMetadataFactory.Create(source)], _folder.Path("out"));
        // The content changes after planning, so the executor must refuse the move.
        File.WriteAllText(source, "edited after the preview");

        var result = await _executor.ExecuteAsync(plan);

        Assert.Equal((0, 1), (result.Succeeded, result.Failed));
        Assert.Equal("The source file changed after the preview was created.", result.Items[0].Error);
        // The failed move leaves the source where it was.
        Assert.True(File.Exists(source));
    }

    [Fact]
    public async Task TheRenamePolicyKeepsTheExistingTarget()
    {
        var source = _folder.File("in/report.txt", "new");
        var existing = _folder.File("out/report.txt", "old");

        var result = await _executor.ExecuteAsync(
            OperationPlanFactory.CreateCopyPlan([FileMetadataFactory.Create(source)], _folder.Path("out")));

        // Because out/report.txt already exists, the new copy is expected as "report (1).txt".
        Assert.Equal(_folder.Path("out", "report (1).txt"), result.Items[0].ResultPath);
        Assert.Equal(("old", "new"), (File.ReadAllText(existing), File.ReadAllText(result.Items[0].ResultPath!)));
    }

    [Fact]
    public void AProtectedDestinationIsRefused()
    {
        var source = FileMetadataFactory.Create(_folder.File("in/report.txt"));
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // The user profile folder itself is refused as a destination.
        Assert.Throws<InvalidOperationException>(() => OperationPlanFactory.CreateMovePlan([source], profile));
        Assert.Throws<InvalidOperationException>(() => OperationPlanFactory.CreateCopyPlan(
            [source], Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/FlowDesk"));
        // The profile is refused, but its Documents subfolder is not.
        Assert.False(ProtectedPathPolicy.IsProtected(Path.Combine(profile, "Documents")));
        // Overwrite is rejected as an argument for a move plan.
        Assert.Throws<ArgumentException>(() => OperationPlanFactory.CreateMovePlan([source], _folder.Path("out"), ConflictPolicy.Overwrite));
    }
}
