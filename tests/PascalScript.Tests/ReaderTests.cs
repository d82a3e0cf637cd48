/*
 * Tests reading script headers, type tables, routine declarations and globals, disassembling
 * routine code into instructions with resolved operands, and the incoming edges that CalcRefs
 * builds. Sample points to named binaries under a Samples folder beside the test assembly.
 * MakeScript and the inline writer build minimal scripts in memory, so header checks and operand
 * encodings can be tested byte by byte. Addresses are compared relative to a routine's first
 * instruction, because absolute offsets depend on where the code sits in its file.
 */
using System;
using System.IO;
using System.Linq;
using PascalScript;
using PascalScript.Decompiler;
using Xunit;

namespace PascalScript.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Resolved against AppContext.BaseDirectory, so the Samples folder must be present in the
        /// build output.
        /// </summary>
        internal static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Samples", name + ".bin");

        /// <summary>
        /// A build-23 script with one S32 type, one global and the main routine holding the given code.
        /// </summary>
        internal static byte[] MakeScript(byte[] code, int build = 23, int signature = 0x53504649)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Seven Int32 header fields: signature, build, one type, one routine, one global, then
            // two zero fields.
            foreach (var v in new[] { signature, build, 1, 1, 1, 0, 0 }) w.Write(v);
            w.Write((byte)TypeCode.S32); w.Write(0);
            // Routine entry: a flag byte, a zero placeholder for the code offset that is patched
            // below, then the code length.
            w.Write((byte)2); w.Write(0); w.Write(code.Length);
            // Each string is an Int32 length followed by its characters; BinaryWriter writes these
            // ASCII characters as one byte each.
            w.Write(5); w.Write("!MAIN".ToCharArray()); w.Write(2); w.Write("-1".ToCharArray());
            // The single global is a type index 0 followed by a zero byte.
            w.Write(0); w.Write((byte)0);
            var codeStart = (int)ms.Position;
            w.Write(code);
            // The placeholder can only be filled once the code's position is known: 28 header
            // bytes + 5 type bytes + 1 flag byte = 34.
            ms.Position = 34; // the routine's code offset
            w.Write(codeStart);
            return ms.ToArray();
        }

        [Fact]
        public void ReadScriptGivesTypesRoutinesAndGlobals()
        {
            var script = Script.ReadScript(Sample("calls"));

            // These indexes and counts belong to the "calls" sample, so they change if that binary
            // is rebuilt.
            Assert.Equal(29, script.Types.Count);
            Assert.Equal("Integer", script.Types[11].Name);
            Assert.Equal("BOOLEAN", script.Types[27].Name);
            Assert.Equal(14, script.Methods.Count);
            Assert.Same(script.Methods[0], script.Main);
            Assert.Equal("!MAIN", script.Main.Name);
            var describe = script.Methods[6];
            Assert.Equal("DESCRIBE", describe.Name);
            Assert.False(describe.Decl.HasResult);
            Assert.Equal(new[] { "Arg1", "Arg2" }, describe.Decl.Params.Select(p => p.Name));
            Assert.Equal(new[] { ParamAccessType.In, ParamAccessType.InOut }, describe.Decl.Params.Select(p => p.AccessType));
            Assert.Equal("String", describe.Decl.Params[1].Type.Name);
            Assert.Equal("Integer", script.Methods[4].Decl.Result.Type.Name);
            Assert.Equal(7, script.Vars.Count);
            Assert.Equal(new[] { "gvar_0", "String" }, new[] { script.Vars[0].Name, script.Vars[0].Type.Name });

            // Integer, array of Integer, a record of that array, an array of that record: all but the first unnamed.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Four types, one routine and no globals.
            foreach (var v in new[] { 0x53504649, 23, 4, 1, 0, 0, 0 }) w.Write(v);
            w.Write((byte)TypeCode.S32); w.Write(0);
            w.Write((byte)TypeCode.Array); w.Write(0); w.Write(0);
            // The record's single field points back at type 1, and the array after it points at
            // type 2; each type refers only to types read before it.
            w.Write((byte)TypeCode.Record); w.Write(1); w.Write(1); w.Write(0);
            w.Write((byte)TypeCode.Array); w.Write(2); w.Write(0);
            w.Write((byte)2); w.Write(0); w.Write(0);
            w.Write(5); w.Write("!MAIN".ToCharArray()); w.Write(2); w.Write("-1".ToCharArray());
            var nested = Script.ReadScript(new MemoryStream(ms.ToArray()));
            Assert.Same(nested.Types[1], Assert.IsType<PSRecord>(nested.Types[2]).Fields[0].Type);
            Assert.Same(nested.Types[2], Assert.IsType<PSArray>(nested.Types[3]).Type);
            Assert.Equal("Array3", nested.Types[3].Name);
        }

        [Fact]
        public void DisassembleProcDecodesInstructionsAndJumpTargets()
        {
            var path = Sample("records_arrays");
            var script = Script.ReadScript(path);
            var clearArray = script.Methods[2];
            using var stream = File.OpenRead(path);

            var code = script.DisassembleProc(clearArray, stream);

            var start = code[0].Address;
            // Instruction lengths vary with their operand kinds, e.g. the first takes 5 bytes and
            // the next 15.
            Assert.Equal(new long[] { 0, 5, 20, 25, 30, 35, 46, 52, 57, 58, 59, 75, 92, 93, 103, 122, 128, 133, 134 },
                code.Select(i => i.Address - start));
            Assert.Equal(CommandType.ConditionalNotGoto, code[13].Command);
            // Jump targets are stored as absolute addresses; start+133 is the final instruction,
            // where the loop exits.
            Assert.Equal(start + 133, code[13].Operands[1]);
            Assert.Equal(CommandType.Goto, code[16].Command);
            Assert.Equal(start + 25, code[16].Operands[0]);
            // A call operand resolves to the PSMethod object itself, not to its index.
            Assert.Same(script.Methods[3], code[7].Operands[0]);
            // A second call returns the same list object, so the disassembly is cached on the
            // routine.
            Assert.Same(code, script.DisassembleProc(clearArray, stream));
        }

        [Fact]
        public void CalcRefsGivesTheEdgesOfALoop()
        {
            var path = Sample("records_arrays");
            var script = Script.ReadScript(path);
            var clearArray = script.Methods[2];
            using var stream = File.OpenRead(path);
            var start = script.DisassembleProc(clearArray, stream)[0].Address;

            clearArray.CalcRefs();

            // InRefs is keyed by absolute address cast to int, so the keys depend on the routine's
            // position in the file.
            var top = clearArray.InRefs[(int)start + 25];
            Assert.Equal(new[] { (start + 20, EdgeType.Straight), (start + 128, EdgeType.Goto) },
                top.Select(e => (e.FromAddr, e.Type)).OrderBy(e => e.FromAddr));
            // The exit has no straight edge, because the instruction before it, at start+128, is
            // an unconditional goto.
            var exit = Assert.Single(clearArray.InRefs[(int)start + 133]);
            Assert.Equal((start + 93, EdgeType.ConditionalGoto), (exit.FromAddr, exit.Type));
        }

        [Fact]
        public void HeaderIsRejectedForAWrongSignatureOrBuild()
        {
            // The single byte 9 is a Return, as OperandsOfTheFourKindsAreDecoded shows.
            var code = new byte[] { 9 };
            // IsPascalScript accepts build 12, so it does not reject old builds; only the changed
            // signature fails it.
            Assert.True(Script.IsPascalScript(new MemoryStream(MakeScript(code, build: 12))));
            Assert.False(Script.IsPascalScript(new MemoryStream(MakeScript(code, signature: 0x53504650))));
            // Assert.Throws needs the exact Exception type, so ReadScript must throw a plain
            // Exception for builds 11 and 24, while 23 reads.
            Assert.Throws<Exception>(() => Script.ReadScript(new MemoryStream(MakeScript(code, build: 11))));
            Assert.Throws<Exception>(() => Script.ReadScript(new MemoryStream(MakeScript(code, build: 24))));
        }

        [Fact]
        public void OperandsOfTheFourKindsAreDecoded()
        {
            // Each instruction is opcode 0 followed by two operands, and each operand starts with
            // a kind byte. Kind 0 is a variable, kind 1 is a constant with a type index and a
            // value, kind 2 is a variable indexed by a constant Int32, and kind 3 is a variable
            // indexed by another variable. Stack slots are offsets from 0x60000000: 0x60000001
            // gives position 1 and 0x5FFFFFFF gives -1.
            var code = new byte[] {
                0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 7, 0, 0, 0,           // gvar_0 := 7
                0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1, 0, 0, 0x60,      // gvar_0.[2] := Base[1]
                0, 3, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0x5F, 0, 0, 0, 0, 0, // gvar_0.[Base[-1]] := gvar_0
                9 };
            var bytes = MakeScript(code);
            var script = Script.ReadScript(new MemoryStream(bytes));

            var ins = script.DisassembleProc(script.Main, new MemoryStream(bytes));

            Assert.Equal(4, ins.Count);
            Assert.Same(script.Vars[0], ins[0].Operands[0]);
            Assert.Equal(7, ins[0].Operands[1]);
            var constIndex = Assert.IsType<IndexAccess>(ins[1].Operands[0]);
            Assert.Equal((script.Vars[0], 2), (constIndex.Source, constIndex.Index));
            Assert.Equal(1, Assert.IsType<StackVariable>(ins[1].Operands[1]).Position);
            var varIndex = Assert.IsType<IndexAccess>(ins[2].Operands[0]);
            Assert.Equal(-1, Assert.IsType<StackVariable>(varIndex.Index).Position);
            Assert.Equal(CommandType.Return, ins[3].Command);
        }

        [Fact]
        public void ExternalDeclarationsOfEachForm()
        {
            var calls = Script.ReadScript(Sample("calls"));
            var intToStr = calls.Methods[7].Decl;
            Assert.IsType<ExternMethodDecl>(intToStr);
            Assert.True(intToStr.HasResult);
            Assert.Equal(ParamAccessType.In, Assert.Single(intToStr.Params).AccessType);
            var setLength = calls.Methods[13].Decl;
            Assert.Equal(new[] { "s", "newLength" }, setLength.Params.Select(p => p.Name));
            var dll = Assert.IsType<DllMethodDecl>(calls.Methods[1].Decl);
            Assert.Equal("MessageBoxA", calls.Methods[1].Name);
            Assert.Equal(("MessageBoxA", "user32.dll", CallingConvention.Stdcall, false), (dll.FunctionName, dll.LibraryName, dll.CallingConvention, dll.DelayLoad));
            Assert.True(dll.IsExternalFromDLL && dll.HasResult);
            Assert.Equal(4, dll.Params.Count);

            var classes = Script.ReadScript(Sample("classes"));
            var add = Assert.IsType<ClassFunctionDecl>(classes.Methods[2].Decl);
            Assert.Equal(("TSTRINGS.ADD", "TSTRINGS", "ADD"), (classes.Methods[2].Name, add.ClassName, add.MethodName));
            Assert.True(add.HasResult);
            Assert.Equal(CallingConvention.None, add.CallingConvention);
            Assert.Single(add.Params);
            var getter = Assert.IsType<ClassPropertyDecl>(classes.Methods[8].Decl);
            // A property getter takes the index as a parameter and returns the value.
            Assert.Equal(("STRINGS", false, true), (getter.PropertyName, getter.Setter, getter.HasResult));
            Assert.Single(getter.Params);
            var setter = Assert.IsType<ClassPropertyDecl>(classes.Methods[6].Decl);
            Assert.Equal(("TSTRINGLIST.SORTED", "SORTED", true, false), (classes.Methods[6].Name, setter.PropertyName, setter.Setter, setter.HasResult));
            // A setter such as SORTED lists no parameters; the value being set is not counted
            // among them.
            Assert.Empty(setter.Params);
        }

        [Theory]
        [InlineData("abc", "'abc'")]
        [InlineData("it's", "'it''s'")]
        [InlineData("a\r\nb", "'a'#13#10'b'")]
        [InlineData("\t", "#9")]
        [InlineData("", "''")]
        public void StringLiteralsPrintAsPascal(string value, string printed)
        {
            // Quotes are doubled, and control characters leave the quoted run as #n codes. A lone
            // tab gives just #9, with no empty quotes around it, while an empty string still
            // prints as ''.
            Assert.Equal(printed, new PSStringLiteral(value, TypeCode.String).PrintableValue);
        }
    }
}
