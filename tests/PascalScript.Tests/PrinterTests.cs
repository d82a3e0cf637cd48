/*
 * Builds the full program text for a sample. The script is read from its path, every routine that
 * is not external is disassembled from a second stream opened on the same file, and WriteProgram
 * then prints everything into a temporary file. The text is returned without normalisation, so
 * expectations spell line ends as "\r\n". External routines are skipped only for disassembly; the
 * printer still writes their declarations, as the MessageBoxA check shows.
 */
using System.IO;
using PascalScript.Printing;
using Xunit;

namespace PascalScript.Tests
{
    public class PrinterTests
    {
        static string PrintProgram(string sample)
        {
            var path = ReaderTests.Sample(sample);
            var script = Script.ReadScript(path);
            using (var stream = File.OpenRead(path))
            {
                foreach (var method in script.Methods)
                {
                    if (!method.Decl.IsExternal)
                    {
                        script.DisassembleProc(method, stream);
                    }
                }
            }
            var file = Path.GetTempFileName();
            using (var output = new StreamTextOutput(file))
            {
                new Printer(output, script).WriteProgram();
            }
            var text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        [Fact]
        public void WriteProgramWritesTypesVariablesImportsAndRoutines()
        {
            var calls = PrintProgram("calls");
            // Globals that share a type share one declaration line, so gvar_0, gvar_5 and gvar_6
            // sit together rather than in index order.
            Assert.StartsWith("var\r\n\tgvar_0, gvar_5, gvar_6: String;\r\n\tgvar_1, gvar_2, gvar_3, gvar_4: Integer;\r\n", calls);
            // An imported DLL routine's parameters and result print as "?", and its import string
            // is repeated in the external clause.
            Assert.Contains("function MessageBoxA(Arg1: ?; Arg2: ?; Arg3: ?; Arg4: ?): ? stdcall;\r\n"
                + "\texternal 'MessageBoxA@user32.dll stdcall';", calls);
            Assert.Contains("procedure DESCRIBE(Arg1: Integer; var Arg2: String);\r\nbegin\r\n", calls);
            Assert.Contains("\tgvar_2 := 3;\r\n", calls);

            var classes = PrintProgram("classes");
            // Class types appear first, as forward declarations in a type section, each followed
            // by a blank line.
            Assert.StartsWith("type\r\n\tTSTRINGLIST = class;\r\n\r\n\tTSTRINGS = class;\r\n", classes);
        }
    }
}
