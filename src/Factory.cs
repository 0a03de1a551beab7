/*
 * The host uses this factory to get the debugger: each CreateDebuggerInstance call returns a new
 * DevWebDebuggerPlugin, and Name returns the DebuggerName constant.
 */
using IXVEVO.Utt.DebuggerInterface;

namespace IXVEVO.LR.Vugen.BackEnd.Debugger.VuGenDevWebDebugger
{
    public class Factory : IUttDebuggerInterfaceFactory
    {
        private const string DebuggerName = "DevWebVuGenDebugger";
        public IUttDebuggerInterface CreateDebuggerInstance()
        {
            return new DevWebDebuggerPlugin();
        }

        public string Description => "The VuGen debugger for devweb";

        public string Name => DebuggerName;
    }
}
