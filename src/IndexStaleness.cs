/*
 * Records which document key the index was last built for and whether that document was edited
 * since, all under one lock. NeedsRebuild combines that record with whether an index exists now.
 */
using System;

namespace CadCore
{
    public sealed class IndexStaleness
    {
        private readonly object _gate = new object();
        private string _builtFor;   // DocumentKey 文字列（未計算なら null）
        private bool _dirty;

        public void MarkBuilt(string docKey)
        {
            lock (_gate) { _builtFor = docKey; _dirty = false; }
        }

        public void MarkChanged(string docKey)
        {
            // Edits to any other document are ignored, because a key mismatch already forces a
            // rebuild.
            lock (_gate) { if (Same(docKey, _builtFor)) _dirty = true; }
        }

        /// <summary>再計算が必要か。</summary>
        public bool NeedsRebuild(string docKey, bool hasIndex, bool insideWrite = false)
        {
            lock (_gate)
            {
                if (!hasIndex) return true;                 // 未計算
                if (insideWrite) return false;              // write 内連続行は再計算しない
                return !Same(docKey, _builtFor) || _dirty;  // 図面差し替え or 編集済み
            }
        }

        public bool IsDirty { get { lock (_gate) return _dirty; } }
        /// <summary>
        /// A null on either side never matches, so a null key always forces a rebuild; "A.dwg" and
        /// "a.DWG" count as the same document.
        /// </summary>
        private static bool Same(string a, string b) => a != null && b != null &&
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
