using System.IO;
using System.Linq;
using PascalScript.Decompiler;
using PascalScript.Printing;
using Xunit;

namespace PascalScript.Tests
{
    public class DecompilerTests
    {
        static (Script, PSMethod) Decompile(string sample, int index)
        {
            var path = ReaderTests.Sample(sample);
            using var stream = File.OpenRead(path);
            var script = Script.ReadScript(stream);
            var method = script.Methods[index];
            using (var decompiler = new Decompiler.Decompiler(script, stream))
            {
                decompiler.Decompile(method);
            }
            return (script, method);
        }

        static string Print(string sample, int index)
        {
            var (script, method) = Decompile(sample, index);
            // Checking the status first makes an external or failed routine stop here instead of
            // being printed as empty or partial text.
            Assert.Equal(DecompileStatus.Decompiled, method.DecompiledStatus);
            var file = Path.GetTempFileName();
            using (var output = new StreamTextOutput(file))
            {
                new Printer(output, script).WriteMethod(method);
            }
            var text = File.ReadAllText(file).Replace("\r\n", "\n");
            File.Delete(file);
            return text;
        }

        [Fact]
        public void DecompiledRoutinePrintsCallsResultsAndLabels()
        {
            var text = Print("records_arrays", 2);

            // The labels carry absolute addresses: 1492 - 1384 = 108, the same gap as between the
            // loop top (start+25) and the exit (start+133) that ReaderTests finds in this routine.
            Assert.Equal("procedure CLEARARRAY(var Arg1: Array30);\nvar\n\tVar1, Var3: Integer;\n\tVar2: BOOLEAN;\n\tVar4: Array30;\nbegin\n"
                + "\tVar1 := 0;\n\n\tlabel_1384:\n\tVar3 := GETARRAYLENGTH(Arg1);\n\tVar3 := Var3 - 1;\n\tVar2 := Var1 <= Var3;\n"
                + "\tif not Var2 then goto label_1492;\n\tArg1[Var1] := 0;\n\tinc(Var1);\n\tgoto label_1384;\n\n\tlabel_1492:\n\texit;\nend;", text);
        }

        [Fact]
        public void ParameterAndResultSlotsTakeTheDeclarationsNames()
        {
            // Routine 4 has an Integer result, so its result slot prints as Result and is assigned
            // twice in a row rather than folded into one expression.
            Assert.Contains("begin\n\tResult := Arg1;\n\tResult := Result * Arg1;\n", Print("calls", 4));
            Assert.Contains("begin\n\tVar1 := Arg1;\n\tArg1 := Arg2;\n\tArg2 := Var1;\n", Print("calls", 3));
        }

        [Fact]
        public void CallArgumentsNestAndVarArgumentsNameTheirVariable()
        {
            Assert.Contains("\tVar4 := INTTOSTR(LENGTH(INTTOSTR(Arg1)));\n", Print("calls", 6));
            Assert.Contains("begin\n\tDOUBLEIT({var}Arg1);\n\tDOUBLEIT({var}Arg1);\n", Print("calls", 10));
            var main = Print("calls", 0);
            Assert.Contains("\tSWAPINTS({var}gvar_2, {var}gvar_3);\n", main);
            Assert.Contains("\tgvar_1 := SUMOFSQUARES(gvar_2, gvar_3);\n\tVar6 := SQUARE(2);\n\tgvar_1 := gvar_1 + Var6;\n", main);
            // Stack bookkeeping must be folded into the printed calls and expressions, so neither
            // a PushType nor a Pop instruction may appear as text.
            Assert.DoesNotContain("PushType", main);
            Assert.DoesNotContain("Pop", main);
        }

        [Fact]
        public void ClassMembersTakeSelfAndASettersValueComesFirst()
        {
            Assert.Contains("\tVar1 := Arg1.ADD('gamma');\n", Print("classes", 1));
            var main = Print("classes", 0);
            Assert.Contains("\tgvar_0.SORTED := 1;\n\tgvar_1 := gvar_0.COUNT;\n\tgvar_3 := gvar_0.STRINGS[0];\n", main);

            var (script, method) = Decompile("classes", 0);
            // Picks the only instruction whose first operand invokes routine 9; Single throws if
            // none or several do, so the check also proves there is exactly one such call.
            var setter = method.DisassembledCode.Select(i => i.Operands.FirstOrDefault()).OfType<PSInvoke>().Single(i => i.Proc == script.Methods[9]);
            Assert.Same(script.Vars[0], setter.ClassSelf);
            // The assigned value 'BETA' is listed before the other argument 1, although it is the
            // last thing written in the source assignment.
            Assert.Equal(new[] { "'BETA'", "1" }, setter.ParamValues.Select(v => v.ToString()));
        }

        [Fact]
        public void ConstantIndexOnARecordIsItsField()
        {
            var (_, method) = Decompile("records_arrays", 1);
            // On a record, a constant index resolves to a PSField named by its position, not to a
            // plain integer.
            var access = Assert.IsType<IndexAccess>(method.DisassembledCode[0].Operands[0]);
            Assert.Equal("Result", access.Source.ToString());
            Assert.Equal("field_0", Assert.IsType<PSField>(access.Index).Name);
        }

        [Fact]
        public void ExternalAndRejectedRoutinesGetTheirStatus()
        {
            // Routine 1 of "calls" is the MessageBoxA DLL import, so it has no code; the "misc"
            // routine reads but is refused and ends as Failed.
            Assert.Equal(DecompileStatus.External, Decompile("calls", 1).Item2.DecompiledStatus);
            Assert.Equal(DecompileStatus.Failed, Decompile("misc", 0).Item2.DecompiledStatus);
        }
    }
}
