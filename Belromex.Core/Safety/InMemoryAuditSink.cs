/*
 * Keeps audit entries in a thread-safe queue in arrival order; Entries returns a snapshot copy.
 */
using System.Collections.Concurrent;

namespace Belromex.Core.Safety;

public sealed class InMemoryAuditSink : IAuditSink
{
    private readonly ConcurrentQueue<AuditEntry> _entries = new();

    public void Record(AuditEntry entry) => _entries.Enqueue(entry);

    public IReadOnlyList<AuditEntry> Entries => _entries.ToArray();
}
