using System;
using System.Collections.Generic;

namespace CadCore;

/// <summary>
/// The change journal behind <c>cad_delta</c>: a bounded FIFO event log, the read code that
/// folds it into a delta, and the collapse of the folded sets.
///
/// A handle that was both added and erased inside the window is dropped from the added and
/// the erased lists alike, and a modified handle is only reported when it was neither added
/// nor erased in the window.
/// </summary>
public sealed class DeltaJournal {

    private enum EventKind {
        Added,
        Modified,
        Erased,
        Command,
    }

    private readonly record struct Event(long Seq, EventKind Kind, string Value);

    /// <summary>Ring cap: the number of retained events.</summary>
    public const int DefaultCap = 1000;

    private readonly int _cap;
    private long _seq;
    private long _lowWaterSeq;
    private readonly object _lock = new();
    private readonly Queue<Event> _events = new();

    public DeltaJournal(int cap = DefaultCap) {
        if (cap < 1) {
            throw new ArgumentOutOfRangeException(nameof(cap), "Ring cap must be positive.");
        }

        _cap = cap;
    }

    public void AppendAdded(string handle) => Append(EventKind.Added, handle);

    public void AppendModified(string handle) => Append(EventKind.Modified, handle);

    public void AppendErased(string handle) => Append(EventKind.Erased, handle);

    public void AppendCommand(string name) => Append(EventKind.Command, name);

    /// <summary>The high-water checkpoint to hand back in a result's <c>cp</c> token.</summary>
    public long TakeCheckpoint() {
        lock (_lock) {
            return _seq;
        }
    }

    private void Append(EventKind kind, string value) {
        // Null or empty values are dropped without consuming a seq.
        if (string.IsNullOrEmpty(value)) {
            return;
        }

        lock (_lock) {
            // Seq is pre-incremented, so the first event gets seq 1 and a checkpoint of 0 taken
            // before any append covers everything.
            _events.Enqueue(new Event(++_seq, kind, value));
            while (_events.Count > _cap) {
                // Eviction records the evicted event's seq as the low-water mark, so with cap 3
                // after five appends the queue holds seqs 3..5 and _lowWaterSeq is 2.
                _lowWaterSeq = _events.Dequeue().Seq;
            }
        }
    }

    /// <summary>
    /// Fold every event with seq &gt; <paramref name="sinceSeq"/> into a delta and its
    /// collapsed partition. Emission order within each list is the journal's own append order.
    /// </summary>
    public DeltaResult ReadSince(long sinceSeq) {
        lock (_lock) {
            // A checkpoint older than the last evicted seq may have lost events, and one above the
            // current seq was never issued, so both ask for a full resync. A checkpoint equal to
            // _lowWaterSeq is still complete because every later event is retained.
            if (sinceSeq > _seq || sinceSeq < _lowWaterSeq) {
                return DeltaResult.TruncatedAt(_seq);
            }

            var commands = new List<string>();
            var added = new OrderedHandleSet();
            var modified = new OrderedHandleSet();
            var erased = new OrderedHandleSet();

            foreach (var ev in _events) {
                // The queue is in ascending seq order, so this skips the already-seen prefix.
                if (ev.Seq <= sinceSeq) {
                    continue;
                }

                switch (ev.Kind) {
                    case EventKind.Command:
                        commands.Add(ev.Value);
                        break;

                    case EventKind.Added:
                        added.Add(ev.Value);
                        break;

                    case EventKind.Modified:
                        modified.Add(ev.Value);
                        break;

                    case EventKind.Erased:
                        erased.Add(ev.Value);
                        break;
                }
            }

            // Net partition: added−erased, erased−added, modified−(added∪erased).
            return new DeltaResult(
                Commands: commands,
                Added: added.Except(erased),
                Modified: modified.Except(added, erased),
                Erased: erased.Except(added),
                Truncated: false,
                Checkpoint: _seq);
        }
    }

    /// <summary>Insertion-ordered distinct-handle set.</summary>
    private sealed class OrderedHandleSet {
        private readonly List<string> _order = new();
        /// <summary>
        /// Ordinal comparison, so handles differing only by case are distinct.
        /// </summary>
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

        public void Add(string handle) {
            if (_seen.Add(handle)) {
                _order.Add(handle);
            }
        }

        public bool Contains(string handle) => _seen.Contains(handle);

        /// <summary>
        /// A handle is kept only if no exclude set holds it. Output keeps this set's
        /// first-insertion order, so a handle modified twice is reported once at its first
        /// position.
        /// </summary>
        public List<string> Except(params OrderedHandleSet[] excludes) {
            var kept = new List<string>();
            foreach (var handle in _order) {
                bool excluded = false;
                foreach (var exclude in excludes) {
                    if (exclude.Contains(handle)) {
                        excluded = true;
                        break;
                    }
                }

                if (!excluded) {
                    kept.Add(handle);
                }
            }

            return kept;
        }
    }
}
