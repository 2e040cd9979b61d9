// Stand-in for an NTFS volume's change journal, which this machine lacks. It watches one real
// folder: every path it sees gets a file reference of its own, and Query() compares the folder
// with what it last saw, appending a record for each path created, changed or gone (a rename is a
// path gone and a path new). Entries come from FileMetadataFactory, as the indexer's would.
using FlowDesk.Core.Abstractions;
using FlowDesk.Core.Indexing;
using FlowDesk.Core.Models;
using FlowDesk.Infrastructure.Indexing;

namespace FlowDesk.Stubs;

public sealed class DirectoryChangeJournalVolume(string folder) : IChangeJournalVolume
{
    /// <summary>
    /// Only these three reasons are set, one per record; a real NTFS change journal also reports
    /// renames and attribute changes and may combine several reason bits in one record.
    /// </summary>
    private const uint DataChange = 0x1, FileCreate = 0x100, FileDelete = 0x200;
    private readonly string _folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
    private readonly string _journalId = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, long> _references = new(StringComparer.Ordinal);
    private readonly List<JournalRecord> _records = [];
    private Dictionary<string, IndexedFile> _seen = new(StringComparer.Ordinal);
    private long _lastReference;
    private long _nextUsn = 1;

    public string VolumeRoot => Path.GetPathRoot(_folder)!;

    public string Identity { get; } = Guid.NewGuid().ToString("N");

    public JournalState Query()
    {
        var current = Walk(_folder, includeRoot: true).ToDictionary(entry => entry.FullPath, StringComparer.Ordinal);
        foreach (var gone in _seen.Values.Where(entry => !current.ContainsKey(entry.FullPath)))
        {
            Append(gone, FileDelete);
            _references.Remove(gone.FullPath);
        }
        foreach (var entry in current.Values)
        {
            if (!_seen.TryGetValue(entry.FullPath, out var seen)) Append(entry, FileCreate);
            else if (seen.Size != entry.Size || seen.ModifiedUtc != entry.ModifiedUtc) Append(entry, DataChange);
        }
        _seen = current;
        return new JournalState(_journalId, 1, _nextUsn);
    }

    public IEnumerable<IndexedFile> EnumerateBaseline(CancellationToken cancellationToken) =>
        Walk(_folder, includeRoot: true).Select(WithReference);

    public JournalReadResult Read(long nextUsn, string journalId, CancellationToken cancellationToken) =>
        journalId == _journalId
            ? new JournalReadResult(_records.Where(record => record.Usn >= nextUsn).ToArray(), _nextUsn)
            : throw new IOException("The journal was replaced.");

    public IEnumerable<IndexedFile> ResolveCurrentEntries(JournalRecord record) =>
        _references.Where(pair => pair.Value == record.FileReference)
            .Select(pair => FileMetadataFactory.TryCreate(pair.Key)).OfType<IndexedFile>().Select(WithReference).ToArray();

    public IEnumerable<IndexedFile> EnumerateSubtree(string path, CancellationToken cancellationToken) =>
        Walk(path, includeRoot: false).Select(WithReference);

    private void Append(IndexedFile entry, uint reason) => _records.Add(new JournalRecord(
        Reference(entry.FullPath),
        _references.GetValueOrDefault(Path.GetDirectoryName(entry.FullPath) ?? string.Empty),
        _nextUsn++,
        reason,
        (uint)entry.Attributes,
        entry.Name));

    /// <summary>
    /// Numbers count up from 1 in the order paths are first seen; on NTFS a file reference comes
    /// from the file's own record on the volume.
    /// </summary>
    private long Reference(string path) =>
        _references.TryGetValue(path, out var reference) ? reference : _references[path] = ++_lastReference;

    private IndexedFile WithReference(IndexedFile entry) => entry with { NtfsFileReference = Reference(entry.FullPath) };

    private static IEnumerable<IndexedFile> Walk(string path, bool includeRoot)
    {
        var paths = Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories);
        return (includeRoot ? paths.Prepend(path) : paths).Select(FileMetadataFactory.TryCreate).OfType<IndexedFile>();
    }
}
