using PascalScript;
using PascalScript.Printing;
using PascalScript.Decompiler;
using PSUI.ViewModels;
using ICSharpCode.Decompiler;

namespace PSUI.Printing
{
    public class PrintUtils
    {
        /// <summary>
        /// Builds the callback the printer runs before each routine. It returns true when code
        /// should be printed, and false after writing a one-line comment in its place.
        /// </summary>
        public static Printer.MethodPrePrint GetPrePrint(ScriptViewModel scriptViewModel, ITextOutput output) {
            return (m, o) =>
                {
                    if (m.DecompiledStatus == DecompileStatus.NotDecompiled)
                    {
                        Decompiler decomp = new Decompiler(scriptViewModel.Script, scriptViewModel.ScriptStream);
                        decomp.Decompile(m);
                    }

                    switch (m.DecompiledStatus)
                    {
                        case DecompileStatus.Decompiled:
                            return true;
                        case DecompileStatus.Failed:
                            output.Write($"// Failed to decompile '{m.Name}'.");
                            output.WriteLine();
                            return false;
                        case DecompileStatus.External:
                            output.Write($"// '{m.Name}' is external (nothing to decompile).");
                            output.WriteLine();
                            return false;
                        // Any other status also gets a comment line that includes the status
                        // value.
                        default:
                            output.Write($"// Failed to decompile '{m.Name}'. Status: {m.DecompiledStatus}");
                            output.WriteLine();
                            return false;
                    }
                };
        }
    }
}
