/*
 * Keeps the debugger's breakpoints in one lock-guarded list indexed two ways: by file name and
 * line, and by an id assigned after creation. BreakpointKey and its comparer make lookups ignore
 * the column and the case of the file name, so each file and line holds at most one breakpoint.
 * Add and Delete raise OnAdd and OnRemove while the lock is held. SetId must follow Add for the id
 * index to learn about a breakpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Utt.DebuggerInterface;


namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    /// <summary>
    /// FunctionName and Id start empty. Id is filled in later by BreakpointList.SetId, and
    /// FunctionName can be set only from inside this assembly.
    /// </summary>
    internal class Breakpoint : IUttDebuggerInterfaceBreakpoint, IUttDebuggerInterfaceSourcePosition
    {
        internal String Id { get; set; }
        public string Condition { get; private set; }
        public string FileName { get; private set; }
        public string FunctionName { get; internal set; }
        public int LineColumn { get; private set; }
        public int LineNumber { get; private set; }

        public Breakpoint(string fileName, int lineNumber, int lineColumn, string condition)
        {
            this.FileName = fileName;
            this.LineNumber = lineNumber;
            this.LineColumn = lineColumn;
            this.Condition = condition;
            this.FunctionName = string.Empty;
            this.Id = string.Empty;
        }
    }

    /// <summary>
    /// Identifies a breakpoint slot by file and line only, so two breakpoints on the same line in
    /// different columns share one key.
    /// </summary>
    internal class BreakpointKey
    {
        public BreakpointKey(string fileName, int lineNumber)
        {
            this.FileName = fileName;
            this.LineNumber = lineNumber;
        }

        public string FileName { get; private set; }
        public int LineNumber { get; private set; }
    }

    internal class BreakpointKeyEqualityComparer : IEqualityComparer<BreakpointKey>
    {
        static StringComparer _ignoreCaseComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Two nulls are equal and a single null is not. Otherwise keys match when the lines match
        /// and the file names match ignoring case, so "Script.js" and "script.js" name the same
        /// slot.
        /// </summary>
        public bool Equals(BreakpointKey x, BreakpointKey y)
        {
            if(x == null)
                return (y == null);
            if(y == null)
                return false;
            if(ReferenceEquals(x, y))
                return true;
            else
                return (x.LineNumber == y.LineNumber) && _ignoreCaseComparer.Equals(x.FileName, y.FileName);
        }

        public int GetHashCode(BreakpointKey obj)
        {
            if(obj == null)
                return 0;
            // XORs the line with the case-insensitive hash of the file name, so keys that Equals
            // treats as equal also get equal hashes.
            return obj.LineNumber ^ _ignoreCaseComparer.GetHashCode(obj.FileName);
        }
    }

    internal class BreakpointList : IUttDebuggerInterfaceBreakpointList, IEnumerable<Breakpoint>, System.Collections.IEnumerable
    {
        public event EventHandler<Breakpoint> OnAdd;
        public event EventHandler<Breakpoint> OnRemove;

        /// <summary>
        /// Locked like Add and Delete; the column is not part of the lookup.
        /// </summary>
        internal Breakpoint Find(String fileName, int lineNumber)
        {
            BreakpointKey key = new BreakpointKey(fileName, lineNumber);
            lock (_lock)
            {
                if (!_breakpoints.ContainsKey(key))
                {
                    return null;
                }
                else
                {
                    return _breakpoints[key];
                }
            }
        }

        
        internal List<Breakpoint> GetAllBreakpoints()
        {
            lock(_lock)
            {
                // Returns a copy of the values, so callers can keep it after the lock is released
                // and Clear can delete entries while walking it.
                return _breakpoints.Values.ToList();
            }

        }

        internal Breakpoint FindById(String id)
        {
            lock (_lock)
            {
                if(!_breakpointsById.ContainsKey(id))
                {
                    return null;
                }
                else
                {
                    return _breakpointsById[id];
                }
            }
        }

        public void SetId(string fileName, int lineNumber, string id)
        {
            lock (_lock)
            {
                // Find takes the same lock again; C# locks are re-entrant on one thread, so this
                // nested call does not block.
                Breakpoint bp = Find(fileName, lineNumber);
                if(bp != null)
                {
                    bp.Id = id;
                    // The indexer adds or overwrites, so setting the same id twice keeps one entry
                    // pointing at the latest breakpoint.
                    _breakpointsById[id] = bp;
                }
            }
        }

        public int Add(string fileName, int lineNumber, int lineColumn, string condition)
        {
            lock (_lock)
            {
                // Deleting first means re-adding at the same file and line replaces the old
                // breakpoint, whatever the columns. OnRemove is raised for the old one before
                // OnAdd for the new one.
                this.Delete(fileName, lineNumber, lineColumn);
                BreakpointKey key = new BreakpointKey(fileName, lineNumber);
                Breakpoint breakpoint = new Breakpoint(fileName, lineNumber, lineColumn, condition);
                _breakpoints[key] = breakpoint;
                OnAdd?.Invoke(this, breakpoint);
                // Returns the count minus one, so the first Add on an empty list returns 0.
                // Replacing a breakpoint at an existing line does not grow the count, so the
                // result does not grow either.
                return _breakpoints.Count - 1;
            }
        }

        /// <summary>
        /// Removes each breakpoint as Delete does, under the same lock, so both indexes are emptied
        /// and OnRemove is raised for each.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Iterates a snapshot from GetAllBreakpoints, because Delete removes from the
                // dictionary and changing a Dictionary while enumerating it directly would throw.
                foreach (var bp in GetAllBreakpoints())
                {
                    this.Delete(bp.FileName, bp.LineNumber, bp.LineColumn);
                }
            }
        }

        public bool Delete(string fileName, int lineNumber, int lineColumn)
        {
            lock (_lock)
            {
                BreakpointKey key = new BreakpointKey(fileName, lineNumber);
                Breakpoint bp;
                _breakpoints.TryGetValue(key, out bp);
                if (bp == null)
                    return false;

                // Both indexes lose the breakpoint before OnRemove fires, so a handler that looks
                // it up by key or id no longer finds it.
                _breakpointsById.Remove(bp.Id);
                bool ret = _breakpoints.Remove(key);
                OnRemove?.Invoke(this, bp);
                return ret;
            }
        }

        public IUttDebuggerInterfaceBreakpoint Find(string fileName, int lineNumber, int lineColumn)
        {
            return Find(fileName, lineNumber);
        }

        public IEnumerator<Breakpoint> GetEnumerator()
        {
            return _breakpoints.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _breakpoints.Values.GetEnumerator();
        }

        /// <summary>
        /// BreakpointKeyEqualityComparer makes keys compare by value rather than by reference;
        /// without it every newly built BreakpointKey would miss.
        /// </summary>
        Dictionary<BreakpointKey, Breakpoint> _breakpoints = new Dictionary<BreakpointKey, Breakpoint>(new BreakpointKeyEqualityComparer());
        Dictionary<string, Breakpoint> _breakpointsById = new Dictionary<String, Breakpoint>();
        object _lock = new object();
    }

}
