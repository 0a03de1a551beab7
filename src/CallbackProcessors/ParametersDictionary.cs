/*
 * Keeps the latest value of each named parameter under the LockedValue spin lock. It marks entries
 * that changed, so CopyModified can return only those and clear the marks. _hasModified lets
 * CopyModified return early when nothing changed.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class ParametersDictionary : LockedValue
    {
        /// <summary>
        /// Distinct nonzero codes, because GetLock rejects zero; the value only records which
        /// operation holds the lock.
        /// </summary>
        private const int AddOperation = 1;
        private const int CopyOperation = 2;
        private const int GetOperation = 3;

        private const int DefaultDictionaryCapacity = 32;

        private Dictionary<string, Value> _parameters = new Dictionary<string, Value>(DefaultDictionaryCapacity);

        private bool _hasModified = false;

        private class Value
        {
            internal bool modified;
            internal string value;
        }

        internal void AddOrUpdate(String name, String value)
        {
            using (this.GetLock(AddOperation))
            {
                Value param = null;
                if (_parameters.ContainsKey(name))
                {
                    param = _parameters[name];
                    // Ordinal comparison: an equal value changes nothing and leaves the entry
                    // unmarked, so it is not reported again.
                    if (String.Equals(param.value, value, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                if (param == null)
                {
                    param = new Value();
                    _parameters.Add(name, param);
                }

                param.value = value;
                param.modified = _hasModified = true;
            }
        }

        internal List<ModifiedParameter> CopyModified()
        {
            // Checked before taking the lock; an empty list comes back when nothing is marked.
            if (!_hasModified)
            {
                return new List<ModifiedParameter>(0);
            }

            List<ModifiedParameter> result = new List<ModifiedParameter>(100);
            using (this.GetLock(CopyOperation))
            {
                foreach (var v in _parameters)
                {
                    // Each marked entry is returned once and then unmarked. Setting a to 1 and
                    // then 2 before a copy yields the single pair a=2.
                    if (v.Value.modified)
                    {
                        v.Value.modified = false;
                        result.Add(new ModifiedParameter(v.Key, v.Value.value));
                    }
                }
                _hasModified = false;
            }

            return result;
        }

        internal String Get(string parameterName)
        {
            using (this.GetLock(GetOperation))
            {
                if (_parameters.ContainsKey(parameterName))
                {
                    return _parameters[parameterName].value;
                }
                // Unknown names give null.
                return null;
            }
        }

        internal bool HasModified
        {
            get
            {
                return _hasModified;
            }
        }
    }
}
