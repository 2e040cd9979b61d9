using FlowDesk.Core.Indexing;
using FlowDesk.Core.Models;

namespace FlowDesk.Core.Abstractions;

/// <summary>
/// One volume's change journal. Entries carry their file reference in NtfsFileReference.
/// </summary>
public interface IChangeJournalVolume
{
    string VolumeRoot { get; }
    string Identity { get; }
    JournalState Query();
    IEnumerable<IndexedFile> EnumerateBaseline(CancellationToken cancellationToken);
    JournalReadResult Read(long nextUsn, string journalId, CancellationToken cancellationToken);
    IEnumerable<IndexedFile> ResolveCurrentEntries(JournalRecord record);
    IEnumerable<IndexedFile> EnumerateSubtree(string path, CancellationToken cancellationToken);
}
