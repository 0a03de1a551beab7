/*
 * Fixed name and value pair that ParametersDictionary.CopyModified returns for each parameter
 * changed since the last copy.
 */
using System;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger.CallbackProcessors
{
    class ModifiedParameter
    {
        public ModifiedParameter(String name, String value)
        {
            this.Name = name;
            this.Value = value;
        }

        public String Name { get; private set; }
        public String Value { get; private set; }
    }
}
