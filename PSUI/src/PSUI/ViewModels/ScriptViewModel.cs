/*
 * Wraps a read script together with the stream it came from. Each of the script's methods is
 * wrapped in a MethodViewModel that points back to this wrapper, through which it reaches Script
 * and ScriptStream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PascalScript;

namespace PSUI.ViewModels
{
    public class ScriptViewModel
    {
        public ScriptViewModel(Script script, Stream scriptStream) {
            Script = script;
            ScriptStream = scriptStream;
            // The list is built once, so it does not follow later changes to script.Methods.
            Methods = script.Methods.Select(m => new MethodViewModel(m, this)).ToList();
        }

        public Script Script { get; }
        public Stream ScriptStream { get; }
        public IList<MethodViewModel> Methods { get; }
    }

    public class MethodViewModel
    {
        public MethodViewModel(PSMethod method, ScriptViewModel scriptViewModel) {
            Method = method;
            ScriptViewModel = scriptViewModel;
        }

        public PSMethod Method { get; }
        public ScriptViewModel ScriptViewModel { get; }
    }
}
