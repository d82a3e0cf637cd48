/*
 * Loads a compiled PascalScript binary in file order: header, type table, procedure table, then
 * global variable table, filling the Script's read-only Types, Methods and Vars views through
 * AddType, AddProc and AddVar. While procedures are read, a Mapping records the file range of each
 * procedure header and each byte-code block. DisassembleProc later uses those ranges to seek the
 * same stream and decode instructions on demand. Decoded operands become variables, stack slots,
 * inline constants, indexed accesses, types, methods or absolute jump targets. External
 * declarations are parsed from their raw descriptor bytes, and after loading several built-in
 * routines get parameter lists added by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VDisAsm.Helpers;


namespace PascalScript {
    public class Script {
        private readonly List<PSType> TypeList = new List<PSType>();
        public readonly IList<PSType> Types;
        private readonly List<PSMethod> ProcList = new List<PSMethod>();
        public readonly IList<PSMethod> Methods;
        private readonly List<PascalVariable> VarList = new List<PascalVariable>();
        public readonly IList<PascalVariable> Vars;
        /// <summary>
        /// Set by ReadScript to the first procedure read from the file, which is the object from
        /// the read list rather than any renamed copy that AddProc stored.
        /// </summary>
        public PSMethod Main;
        /// <summary>
        /// File ranges of procedure headers and byte code, keyed by the PSMethod objects created
        /// while reading; DisassembleProc seeks the stream to these positions.
        /// </summary>
        public Mapping Mapping;

        /// <summary>
        /// Decodes a method's byte code from a stream over the same file the script was read from
        /// and caches the list on the method; later calls return the cache unless force is set. The
        /// method must be a key in Mapping.ProcByteCode, which only holds procedures with byte
        /// code, or an exception naming it is thrown. The stream position is moved by decoding.
        /// </summary>
        public List<Instruction> DisassembleProc(PSMethod method, Stream stream, bool force = false) {
            if (method.DisassembledCode == null || force) {
                FileRange proc;
                if (!Mapping.ProcByteCode.TryGetValue(method, out proc)) {
                    throw new Exception(string.Format("Cannot find byte code to disassemble for method '{0}'", method.Name));
                }

                var instructions = new List<Instruction>();

                // Instructions are decoded back to back, and each decode advances the stream by
                // exactly that instruction's size, so the loop stops once the position reaches the
                // range end.
                stream.Position = proc.Position;
                while (stream.Position < proc.End) {
                    var instr = DecodeInstruction(stream);
                    instructions.Add(instr);
                }

                method.DisassembledCode = instructions;
            }
            return method.DisassembledCode;
        }

        public Instruction DecodeInstruction(Stream stream) {
            var start = stream.Position;
            // The byte is cast without a range check; a value that is not a handled command
            // reaches the default case of DecodeOperands.
            var cmd = (CommandType)stream.ReadUInt8();
            var i = new Instruction();
            DecodeOperands(stream, cmd, i.Operands);

            i.Address = start;
            // Set after the operands are decoded because Size is how far decoding moved the
            // stream. An Inc at 40 with a kind-0 operand (kind byte plus 4-byte address) has Size
            // 6 and EndAddress 46, where the next instruction starts.
            i.Size = stream.Position - start;
            i.Command = cmd;
            return i;
        }

        /// <summary>
        /// Appends one instruction's operands, with a fixed layout for each command. Relative jump
        /// offsets are turned into absolute stream positions held as long, so later passes need no
        /// instruction sizes to follow jumps.
        /// </summary>
        private void DecodeOperands(Stream stream, CommandType cmd, List<object> ops) {
            switch (cmd) {
                case CommandType.Assign: {
                        var v = ReadValue(stream);
                        var val = ReadValue(stream);
                        ops.Add(v);
                        ops.Add(val);
                        break;
                    }

                case CommandType.Calculate: {
                        // The operands become the operation kind, then the destination, then the
                        // source value.
                        var calcType = (CalculateType)stream.ReadUInt8();
                        var v = ReadValue(stream);
                        var val = ReadValue(stream);
                        ops.Add(calcType);
                        ops.Add(v);
                        ops.Add(val);
                        break;
                    }

                case CommandType.Push:
                    throw new NotImplementedException();

                case CommandType.PushVar: {
                        var val = ReadValue(stream);
                        ops.Add(val);
                        break;
                    }

                case CommandType.Call: {
                        // The index is resolved against Methods, so every procedure must already
                        // be added before decoding; an index outside the table throws.
                        var procIdx = stream.ReadInt32();
                        var proc = Methods[procIdx];
                        ops.Add(proc);
                        break;
                    }

                case CommandType.PopAndGoto:
                case CommandType.PopTwiceAndGoto:
                    throw new NotImplementedException();

                case CommandType.Goto: {
                        // The offset counts from the position just after the 4-byte offset, which
                        // is this instruction's end: a Goto at 100 reads its offset from 101 to
                        // 104, so an offset of 20 gives 125 and -5 gives 100, the Goto itself.
                        var offset = stream.ReadInt32();
                        var dest = stream.Position + offset;
                        ops.Add(dest);
                        break;
                    }

                case CommandType.ConditionalGoto:
                case CommandType.ConditionalNotGoto: {
                        // The offset is read before the condition value but applied after it, so
                        // the target is again relative to the instruction's end; the operands are
                        // stored as condition then destination, the reverse of stream order.
                        var offset = stream.ReadInt32();
                        var addr = ReadValue(stream);
                        var dest = stream.Position + offset;
                        ops.Add(addr);
                        ops.Add(dest);
                        break;
                    }

                case CommandType.PushType: {
                        var typeIdx = stream.ReadInt32();
                        var type = Types[typeIdx];
                        ops.Add(type);
                        break;
                    }

                case CommandType.Compare: {
                        // The operands are the comparison kind, the variable that receives the
                        // result, and then the two compared values.
                        var compareType = (CompareType)stream.ReadUInt8();
                        var addr = ReadValue(stream);
                        var val1 = ReadValue(stream);
                        var val2 = ReadValue(stream);
                        ops.Add(compareType);
                        ops.Add(addr);
                        ops.Add(val1);
                        ops.Add(val2);
                        break;
                    }

                case CommandType.CallVar: {
                        var addr = ReadValue(stream);
                        ops.Add(addr);
                        break;
                    }

                case CommandType.Inc: {
                        var addr = ReadValue(stream);
                        ops.Add(addr);
                        break;
                    }

                case CommandType.Dec: {
                        var addr = ReadValue(stream);
                        ops.Add(addr);
                        break;
                    }

                case CommandType.SetPointer:
                case CommandType.SetStackPointerToCopy: {
                        var addr1 = ReadValue(stream);
                        var addr2 = ReadValue(stream);
                        ops.Add(addr1);
                        ops.Add(addr2);
                        break;
                    }

                case CommandType.BooleanNot:
                case CommandType.VarMinus:
                case CommandType.IntegerNot: {
                        var addr = ReadValue(stream);
                        ops.Add(addr);
                        break;
                    }

                case CommandType.SetFlag: {
                        var addr = ReadValue(stream);
                        // Any nonzero byte counts as true.
                        var flag = (stream.ReadUInt8() != 0);
                        ops.Add(addr);
                        ops.Add(flag);
                        break;
                    }

                case CommandType.FlagGoto: {
                        // Uses the same end-relative rule as Goto, and only the absolute
                        // destination is kept.
                        var offset = stream.ReadInt32();
                        var dest = stream.Position + offset;
                        ops.Add(dest);
                        break;
                    }

                case CommandType.PushExceptionHandler: {
                        // All four offsets are relative to the position after the last of them,
                        // which is the instruction's end; for an instruction at 200 that is 217,
                        // so excOfs 10 gives 227. An offset of -1 marks an absent section and is
                        // stored as null, so the four operands always keep their positions.
                        var excOfs = stream.ReadInt32();
                        var finOfs = stream.ReadInt32();
                        var ensOfs = stream.ReadInt32();
                        var endOfs = stream.ReadInt32();
                        var handlerStartPos = stream.Position;

                        if (excOfs == -1) {
                            ops.Add(null);
                        }
                        else {
                            ops.Add(handlerStartPos + excOfs);
                        }

                        if (finOfs == -1) {
                            ops.Add(null);
                        }
                        else {
                            ops.Add(handlerStartPos + finOfs);
                        }

                        if (ensOfs == -1) {
                            ops.Add(null);
                        }
                        else {
                            ops.Add(handlerStartPos + ensOfs);
                        }

                        if (endOfs == -1) {
                            ops.Add(null);
                        }
                        else {
                            ops.Add(handlerStartPos + endOfs);
                        }

                        break;
                    }

                case CommandType.PopExceptionHandler: {
                        var handlerType = (PopExceptionHandlerType)stream.ReadUInt8();
                        ops.Add(handlerType);
                        break;
                    }

                case CommandType.Pop:
                case CommandType.Return:
                    break; // Nothing here

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads one operand. A kind byte comes first: 0 is a 32-bit variable address, 1 is a type
        /// index followed by an inline constant of that type, 2 is an address plus a constant
        /// 32-bit index, and 3 is two addresses where the second variable is the index.
        /// </summary>
        private object ReadValue(Stream stream) {
            var kind = stream.ReadUInt8();
            switch (kind) {
                case 0: {
                        var addr = stream.ReadUInt32();
                        return AddressToVariable(addr);
                    }

                case 1: {
                        var typeIdx = stream.ReadInt32();
                        var type = Types[typeIdx];
                        return ReadValueByType(stream, type);
                    }

                case 2: {
                        var addr = stream.ReadUInt32();
                        var index = stream.ReadInt32();
                        return new IndexAccess(AddressToVariable(addr), index);
                    }

                case 3: {
                        var addr1 = stream.ReadUInt32();
                        var addr2 = stream.ReadUInt32();
                        return new IndexAccess(AddressToVariable(addr1), AddressToVariable(addr2));
                    }

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Addresses below Consts.PSAddrNegativeStackStart index the global variable table
        /// directly, so Vars must be filled before decoding. Any other address becomes a new
        /// StackVariable, so two operands naming the same slot are distinct objects.
        /// </summary>
        private PSExpression AddressToVariable(uint addr) {
            if (addr < Consts.PSAddrNegativeStackStart) {
                return Vars[(int)addr];
            }
            else {
                return new StackVariable((int)addr - Consts.PSAddrStackStart);
            }
        }

        /// <summary>
        /// Reads an inline constant whose encoding is chosen by the type code. Integers come back
        /// as boxed values of the matching width, strings and chars as a PSStringLiteral that keeps
        /// the code, procedure pointers as the PSMethod, and sets as raw bytes.
        /// </summary>
        private object ReadValueByType(Stream stream, PSType type) {
            switch (type.Code) {
                // https://github.com/remobjects/pascalscript/blob/master/Source/uPSRuntime.pas#L5386
                case TypeCode.ProcPtr: {
                        // Actually, this conversion does not support pointer arithmetics.
                        var procOfs = stream.ReadInt32();
                        // The 32-bit value is used as an index into Methods, and the method object
                        // itself is returned.
                        return Methods[procOfs];
                    }

                case TypeCode.U8:
                    return stream.ReadUInt8();

                case TypeCode.S8:
                    return stream.ReadInt8();

                case TypeCode.U16:
                    return stream.ReadUInt16();

                case TypeCode.S16:
                    return stream.ReadInt16();

                case TypeCode.U32:
                    return stream.ReadUInt32();

                case TypeCode.S32:
                    return stream.ReadInt32();

                case TypeCode.S64:
                    return stream.ReadInt64();

                case TypeCode.Single:
                    throw new NotImplementedException();

                case TypeCode.Double:
                    throw new NotImplementedException();

                case TypeCode.Extended:
                    return stream.Read10ByteExtended();

                case TypeCode.String:
                case TypeCode.PChar: {
                        // https://github.com/remobjects/pascalscript/blob/master/Source/uPSRuntime.pas#L5268
                        var length = stream.ReadInt32();
                        // A 32-bit length precedes the text, which is decoded with
                        // Consts.StringEncoding; String and PChar share this format and differ
                        // only in the code kept on the literal.
                        return new PSStringLiteral(stream.ReadString(length, Consts.StringEncoding), type.Code);
                    }

                case TypeCode.Char:
                    // One byte is widened straight to a char, so values map to code points 0 to
                    // 255 without going through Consts.StringEncoding.
                    return new PSStringLiteral(((char)stream.ReadUInt8()).ToString(), type.Code);

                case TypeCode.Set: {
                        var psSet = (PSSet)type;
                        // The cast relies on ReadTypes creating a PSSet for every Set-coded type;
                        // the number of bytes read comes from that PSSet.
                        var values = stream.ReadBytes(psSet.ByteSize);
                        return new PSSetValue(values);
                    }

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Origin of an external declaration, chosen from the text before the first separator in
        /// its descriptor.
        /// </summary>
        enum ExternalSourceType {
            RuntimeFunc,
            RuntimeClass,
            DLL,
        }

        /// <summary>
        /// Splits an external descriptor into a source kind and the rest. Bytes are scanned until
        /// one below a space or a ':' ends the prefix. A nonempty prefix must be 'class' or 'dll',
        /// in any case, and the separator after it is skipped: for 'dll:...' the prefix is three
        /// bytes and parsing resumes at index 4. An empty prefix means a runtime function whose
        /// result and parameter bytes start at index 0.
        /// </summary>
        private static MethodDecl ParseExternalProcDecl(byte[] bytes) {
            var offset = 0;
            var type = ExternalSourceType.RuntimeFunc;

            while (bytes[offset] >= ' ' && bytes[offset] != ':') {
                ++offset;
            }

            if (offset != 0) {
                var typeName = Consts.StringEncoding.GetString(bytes, 0, offset);
                switch (typeName.ToLower()) {
                    case "class":
                        type = ExternalSourceType.RuntimeClass;
                        ++offset;
                        break;

                    case "dll":
                        type = ExternalSourceType.DLL;
                        ++offset;
                        break;

                    default:
                        throw new NotImplementedException();
                }
            }

            switch (type) {
                case ExternalSourceType.RuntimeFunc: {
                        var d = new ExternMethodDecl();
                        ParseResultAndParams(bytes, offset, d);
                        return d;
                    }

                case ExternalSourceType.RuntimeClass:
                    return ParseRuntimeClassDecl(bytes, offset);

                case ExternalSourceType.DLL:
                    return ParseDllDecl(bytes, offset);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads two zero-terminated strings, the library and then the function name, then three
        /// single bytes for calling convention, delay loading and alternative search path, and
        /// passes the remaining bytes to ParseResultAndParams.
        /// </summary>
        private static MethodDecl ParseDllDecl(byte[] bytes, int i) {
            var startPos = i;

            while (bytes[i] != 0) {
                ++i;
            }
            var lib = Consts.StringEncoding.GetString(bytes, startPos, i - startPos);
            ++i;

            startPos = i;
            while (bytes[i] != 0) {
                ++i;
            }
            var func = Consts.StringEncoding.GetString(bytes, startPos, i - startPos);
            ++i;

            var isFiles = false;
            // A 'files:' prefix is stripped and recorded, so 'files:x.dll' gives library 'x.dll'
            // with IsFiles set.
            if (lib.StartsWith("files:")) {
                isFiles = true;
                lib = lib.Substring(6);
            }

            // http://docwiki.embarcadero.com/RADStudio/Rio/en/Library_Files_(Delphi)
            var callingConvention = (CallingConvention)bytes[i++];
            var delayLoad = (bytes[i++] != 0);
            var altSearchPath = (bytes[i++] != 0);

            var d = new DllMethodDecl {
                CallingConvention = callingConvention,
                DelayLoad = delayLoad,
                AlternativeSearchPath = altSearchPath,
                IsFiles = isFiles,
                FunctionName = func,
                LibraryName = lib,
            };

            ParseResultAndParams(bytes, i, d);
            return d;
        }

        /// <summary>
        /// Parses a class member descriptor. A leading '-' or '+' alone selects the nil or cast
        /// declaration. Otherwise the layout is class name, '|', member name, '|', and then either
        /// a zero byte followed by result and parameter bytes for a method, or a 32-bit count for a
        /// property.
        /// </summary>
        private static MethodDecl ParseRuntimeClassDecl(byte[] bytes, int i) {
            // Constructor
            if (bytes[i] == '-') {
                return new ClassNilDecl();
            }

            // Cast
            if (bytes[i] == '+') {
                return new ClassCastDecl();
            }

            int startPos = 0, endPos = 0;

            // Read Class name
            startPos = i;
            while (bytes[i] != '|') {
                ++i;
            }
            var className = Consts.StringEncoding.GetString(bytes, startPos, i - startPos);
            ++i;

            startPos = i;
            int atPos = -1;

            // Read Method or Property name
            while (bytes[i] != '|') {
                // Only the last '@' is kept, because atPos is overwritten each time one is found.
                if (bytes[i] == '@') atPos = i;
                ++i;
            }
            endPos = i;

            bool isSetter = false;
            // The member is a setter only when that '@' sits directly before the closing '|':
            // 'TFoo|Text@|' gives name 'Text' with the '@' dropped, while an '@' anywhere else
            // stays in the name.
            if (atPos + 1 == i) {
                // Method or writer property.
                --endPos;
                isSetter = true;
            }
            var methodName = Consts.StringEncoding.GetString(bytes, startPos, endPos - startPos);
            ++i;

            var paramCount = 0;
            // A zero byte right after the member name marks a method, and that byte is skipped
            // before the result flag is read; isSetter is not carried onto ClassFunctionDecl.
            if (bytes[i] == 0) {
                // Method
                ++i;

                var d = new ClassFunctionDecl {
                    ClassName = className,
                    MethodName = methodName,
                };
                ParseResultAndParams(bytes, i, d);
                return d;
            }
            else {
                // Property
                paramCount = BitConverter.ToInt32(bytes, i) - 1;
                i += 4;

                var d = new ClassPropertyDecl {
                    ClassName = className,
                    PropertyName = methodName,
                    Setter = isSetter,
                };
                // paramCount is one less than the stored 32-bit value, so a stored 3 adds two
                // untyped In parameters and a stored 0 gives -1 and adds none.
                for (var x = 0; x < paramCount; ++x) {
                    d.AddParam(new ParamDecl(ParamAccessType.In));
                }

                // A getter returns the property value as an Out result, and a setter has no
                // result.
                if (!isSetter) {
                    d.Result = new ParamDecl(ParamAccessType.Out);
                }

                return d;
            }
        }

        /// <summary>
        /// Parse Result(1B) and params (1B per param).
        /// </summary>
        private static void ParseResultAndParams(byte[] bytes, int offset, MethodDecl decl) {
            // The first byte is the result flag, and every remaining byte up to the array end is
            // one parameter, so the parameter count is the length minus the offset minus one.
            // Bytes 01 00 01 at offset 0 give a result, then one In and one InOut parameter, all
            // without type or name.
            var hasResult = bytes[offset] != 0;
            ++offset;

            decl.Result = hasResult ? new ParamDecl(ParamAccessType.Out) : null;

            while (offset < bytes.Length) {
                var isIn = bytes[offset] == 0;
                ++offset;

                var p = new ParamDecl(isIn ? ParamAccessType.In : ParamAccessType.InOut);
                decl.AddParam(p);
            }
        }

        /// <summary>
        /// The public lists are ReadOnlyCollection wrappers over the private lists, so they show
        /// every later AddType, AddProc or AddVar but cannot be changed through them.
        /// </summary>
        public Script() {
            Types = TypeList.AsReadOnly();
            Methods = ProcList.AsReadOnly();
            Vars = VarList.AsReadOnly();
        }

        /// <summary>
        /// Reads seven 32-bit fields in order, advancing the stream 28 bytes, then throws unless
        /// the signature matches and the build number lies between Consts.PSLowBuildSupport and
        /// Consts.PSCurrentBuildNo inclusive.
        /// </summary>
        private static PSHeader ReadHeader(Stream stream) {
            var h = new PSHeader {
                Signature = stream.ReadInt32(),
                PSBuildNo = stream.ReadInt32(),
                TypeCount = stream.ReadInt32(),
                ProcCount = stream.ReadInt32(),
                VarCount = stream.ReadInt32(),
                MainProcNo = stream.ReadInt32(),
                ImportTableSize = stream.ReadInt32(),
            };

            // The signature is "IFPS".
            if (h.Signature != Consts.PSValidHeader) {
                throw new Exception("Invalid header signature.");
            }
            // Build 12 (v1.6.9) to build 23 (v2.6.0).
            if (h.PSBuildNo > Consts.PSCurrentBuildNo || h.PSBuildNo < Consts.PSLowBuildSupport) {
                throw new Exception("Invalid header build number.");
            }

            return h;
        }

        private static MethodDecl ParseIntProcDecl(string value, IList<PSType> types) {
            var d = new MethodDecl();

            var s = value.Split(' ');
            for (int x = 0; x < s.Length; ++x) {
                var p = s[x];
                ParamAccessType paramAccess;
                if (x == 0) {
                    paramAccess = ParamAccessType.Out;
                }
                else {
                    if (p[0] == '@') {
                        paramAccess = ParamAccessType.In;
                        p = p.Substring(1);
                    }
                    else if (p[0] == '!') {
                        paramAccess = ParamAccessType.InOut;
                        p = p.Substring(1);
                    }
                    else {
                        throw new NotImplementedException();
                    }
                }

                var typeIdx = int.Parse(p);
                var pd = (typeIdx == -1) ? null : new ParamDecl(paramAccess) { Type = types[typeIdx] };
                if (x == 0) {
                    d.Result = pd;
                }
                else {
                    d.AddParam(pd);
                }
            }

            return d;
        }

        /// <summary>
        /// Reads header.ProcCount entries back to back. When a mapping is given, the byte range
        /// each entry occupied is recorded under its PSMethod. The list keeps file order, which is
        /// the order that Call and ProcPtr indices refer to once AddProc has appended the entries.
        /// </summary>
        private static List<PSMethod> ReadProcs(Stream stream, PSHeader header, IList<PSType> types, Mapping mapping) {
            var procs = new List<PSMethod>();

            for (var i = 0; i < header.ProcCount; ++i) {
                var procStart = stream.Position;
                var proc = ReadProc(stream, types, mapping);
                procs.Add(proc);
                var procEnd = stream.Position;

                mapping?.ProcHeaders.Add(proc, new FileRange(procStart, procEnd - procStart));
            }

            return procs;
        }

        /// <summary>
        /// Reads one procedure entry, starting with a flags byte. External entries carry a name
        /// with a one-byte length and, when declared, a descriptor with a 32-bit length that
        /// ParseExternalProcDecl parses. Internal entries carry the absolute file offset and length
        /// of their byte code, then an optional name and declaration string. Attributes follow
        /// either kind when flagged.
        /// </summary>
        private static PSMethod ReadProc(Stream stream, IList<PSType> types, Mapping mapping) {
            var proc = new PSMethod();

            var flags = (ProcFlags)stream.ReadUInt8();

            if (flags.HasFlag(ProcFlags.External)) {
                // An external name length is one unsigned byte.
                proc.Name = stream.ReadString(stream.ReadUInt8(), Consts.StringEncoding);

                if (flags.HasFlag(ProcFlags.HasDecl)) {
                    var bytes = stream.ReadBytes(stream.ReadInt32());
                    proc.Decl = ParseExternalProcDecl(bytes);
                }
            }
            else {
                var byteCodeOffset = stream.ReadInt32();
                var byteCodeLength = stream.ReadInt32();

                if (flags.HasFlag(ProcFlags.HasDecl)) {
                    var name = stream.ReadString(stream.ReadInt32(), Consts.StringEncoding);
                    var value = stream.ReadString(stream.ReadInt32(), Consts.StringEncoding);
                    proc.Name = name;
                    proc.Decl = ParseIntProcDecl(value, types);
                }

                // Entries with no byte code get no ProcByteCode range, so DisassembleProc throws
                // for them.
                if (byteCodeLength > 0) {
                    mapping?.ProcByteCode.Add(proc, new FileRange(byteCodeOffset, byteCodeLength));
                }
            }

            if (flags.HasFlag(ProcFlags.HasAttr)) {
                proc.Attributes = ReadAttributes(stream);
            }
            return proc;
        }

        /// <summary>
        /// Reads header.TypeCount type entries. Each starts with a code byte; when its Named bit is
        /// set, the bit is removed and a length-prefixed name follows the type-specific data.
        /// Element and field types are looked up by index in the list built so far, so a type can
        /// only refer to types before it, and a later index throws.
        /// </summary>
        private static List<PSType> ReadTypes(Stream stream, PSHeader header) {
            var types = new List<PSType>();

            for (var i = 0; i < header.TypeCount; ++i) {
                PSType type = null;
                var typeCode = (TypeCode)stream.ReadUInt8();
                var named = (typeCode & TypeCode.Named) != 0;
                if (named) {
                    // Subtracting the flag clears it here because the bit is known to be set.
                    typeCode -= TypeCode.Named;
                }
                switch (typeCode) {
                    case TypeCode.U8:
                    case TypeCode.S8:
                    case TypeCode.U16:
                    case TypeCode.S16:
                    case TypeCode.U32:
                    case TypeCode.S32:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Extended:
                    case TypeCode.String:
                    case TypeCode.Pointer:
                    case TypeCode.PChar:
                    case TypeCode.Variant:
                    case TypeCode.S64:
                    case TypeCode.Char:
                    case TypeCode.WideString:
                    case TypeCode.WideChar:
                    case TypeCode.Currency:
                    case TypeCode.UnicodeString:
                        // Simple types carry no extra data and get a generated name from their
                        // code and table position.
                        type = new PSType {
                            Code = typeCode,
                            Name = PSType.CodeToTypeName(typeCode, types.Count),
                        };
                        break;

                    case TypeCode.Class: {
                            // A class type's data is its name, which is also the type name unless
                            // a Named override follows.
                            var className = stream.ReadString(stream.ReadInt32(), Consts.StringEncoding);
                            type = new PSClass {
                                Code = typeCode,
                                Name = className,
                            };
                            break;
                        }

                    case TypeCode.ProcPtr: {
                            var info = stream.ReadBytes(stream.ReadInt32());
                            type = new PSParamInfo {
                                Code = typeCode,
                                Info = info,
                            };
                            break;
                        }

                    case TypeCode.Interface: {
                            // Interfaces carry 16 bytes that are read into a Guid using the
                            // Guid(byte[]) byte layout.
                            var guidBytes = stream.ReadBytes(16);
                            type = new PSGuid {
                                Code = typeCode,
                                GUID = new Guid(guidBytes),
                            };
                            break;
                        }

                    case TypeCode.Set: {
                            // A set stores its size in bits; the byte count used when reading set
                            // constants comes from the PSSet.
                            var bitSize = stream.ReadInt32();
                            type = new PSSet {
                                Code = typeCode,
                                BitSize = bitSize,
                            };
                            break;
                        }

                    case TypeCode.StaticArray: {
                            var index = stream.ReadInt32();
                            var size = stream.ReadInt32();
                            // The start offset field is present only when the header says so;
                            // otherwise it is 0.
                            var startOffset = header.StaticArraysHasStartOffset ? stream.ReadInt32() : 0;
                            type = new PSStaticArray {
                                Code = typeCode,
                                Type = types[index],
                                Size = size,
                                StartOffset = startOffset,
                            };
                            break;
                        }

                    case TypeCode.Array: {
                            var index = stream.ReadInt32();
                            type = new PSArray {
                                Code = typeCode,
                                Type = types[index],
                            };
                            break;
                        }

                    case TypeCode.Record: {
                            var fieldCount = stream.ReadInt32();
                            var r = new PSRecord {
                                Code = typeCode,
                            };
                            // Fields are stored by type index only, and their names are null.
                            for (var n = 0; n < fieldCount; ++n) {
                                var index = stream.ReadInt32();
                                var fieldType = types[index];
                                r.AddField(fieldType, null);
                            }
                            type = r;
                            break;
                        }

                    default:
                        throw new NotImplementedException();
                }

                if (named) {
                    var name = stream.ReadString(stream.ReadInt32(), Consts.StringEncoding);
                    type.Name = name;
                }

                // An unnamed type is named here, as AddType would name its copy, so that the element
                // and field types of later types are the named objects that Types holds.
                if (string.IsNullOrEmpty(type.Name)) {
                    type.Name = PSType.CodeToTypeName(typeCode, types.Count);
                }

                // From build 21 on, every type is followed by an attribute list; earlier files
                // have none.
                if (header.PSBuildNo >= 21) {
                    type.Attributes = ReadAttributes(stream);
                }

                types.Add(type);
            }

            return types;
        }

        private static List<PSAttribute> ReadAttributes(Stream stream) {
            var count = stream.ReadInt32();
            for (var i = 0; i < count; ++i) {
                ReadAttribute(stream);
            }
            // Unused: will not be written to the output
            return null;
        }

        private static PSAttribute ReadAttribute(Stream stream) {
            throw new NotImplementedException("ReadAttribute not implemented");
        }


        /// <summary>
        /// Reads header.VarCount entries, each a 32-bit type index and a flags byte; bit 0 of the
        /// flags means a length-prefixed name follows. The list order is the global address space
        /// that AddressToVariable indexes.
        /// </summary>
        private static List<GlobalVariable> ReadVars(Stream stream, PSHeader header, IList<PSType> types) {
            var vars = new List<GlobalVariable>();

            for (var i = 0; i < header.VarCount; ++i) {
                var typeIdx = stream.ReadInt32();
                var flags = stream.ReadUInt8();
                var v = new GlobalVariable {
                    Type = types[typeIdx],
                };
                if ((flags & 1) != 0) {
                    v.Name = stream.ReadString(stream.ReadInt32(), Consts.StringEncoding);
                }

                // A variable with no name or an empty one gets gvar_ plus its table index, so the
                // third entry becomes gvar_2.
                if (string.IsNullOrEmpty(v.Name)) {
                    v.Name = string.Format("gvar_{0}", i);
                }

                vars.Add(v);
            }

            return vars;
        }

        /// <summary>
        /// Workaround to support standard functions parsing.
        /// </summary>
        private static void FixStandardFuncs(Script script) {

            // Selects procedures that are external but not from a DLL, then gives the listed
            // built-ins parameters by name, matched in any case. The parameters are appended after
            // any the declaration already has, mostly with Type left null. SETARRAYLENGTH and
            // SETLENGTH look up 'integer' with FindType, which throws if the script has no such
            // type.
            var stdFuncs =
                from m in script.Methods
                where m.Decl.IsExternal && !m.Decl.IsExternalFromDLL
                select m;

            foreach (var func in stdFuncs) {
                switch (func.Name.ToUpper()) {
                    case "GETARRAYLENGTH":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = null, Name = "arr" });
                        break;

                    case "SETARRAYLENGTH":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.InOut) { Type = null, Name = "arr" });
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = script.FindType("integer"), Name = "count" });
                        break;

                    case "LENGTH":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = null, Name = "s" });
                        break;

                    case "SETLENGTH":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.InOut) { Type = null, Name = "s" });
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = script.FindType("integer"), Name = "newLength" });
                        break;

                    case "LOW":
                    case "HIGH":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = null, Name = "x" });
                        break;

                    case "DEC":
                    case "INC":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.InOut) { Type = null, Name = "x" });
                        break;

                    case "INCLUDE":
                    case "EXCLUDE":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.InOut) { Type = null, Name = "s" });
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = null, Name = "m" });
                        break;

                    case "SIZEOF":
                        func.Decl.AddParam(new ParamDecl(ParamAccessType.In) { Type = null, Name = "data" });
                        break;
                }
            }
        }

        /// <summary>
        /// An unnamed type is stored as a shallow copy named from its code and its position in the
        /// list, and the caller's object stays unnamed; a named type is stored as it is.
        /// </summary>
        public void AddType(PSType type) {
            if (string.IsNullOrEmpty(type.Name)) {
                type = type.ShallowCopy();
                type.Name = PSType.CodeToTypeName(type.Code, TypeList.Count);
            }
            TypeList.Add(type);
        }
        /// <summary>
        /// Linear, case-insensitive search that returns the first match; the exception message
        /// shows the upper-cased name.
        /// </summary>
        public PSType FindType(string name) {
            name = name.ToUpper();
            foreach (var t in TypeList) {
                if (t.Name.ToUpper() == name) {
                    return t;
                }
            }
            throw new Exception(string.Format("Type not found: {0}", name));
        }

        /// <summary>
        /// An unnamed procedure is stored as a shallow copy with a generated name. The name is the
        /// DLL function name, Class.Method or Class.Property, or else a function or procedure
        /// prefix chosen by whether there is a result, followed by the list position; the fifth
        /// procedure, if unnamed and without a result, becomes Consts.AutoProcNamePrefix followed
        /// by 4. The caller's object, which Main and the Mapping keys refer to, stays unnamed and
        /// is not the one in Methods.
        /// </summary>
        public void AddProc(PSMethod proc) {
            if (string.IsNullOrEmpty(proc.Name)) {
                proc = proc.ShallowCopy();
                if (proc.Decl is DllMethodDecl dll) {
                    proc.Name = dll.FunctionName;
                }
                else if (proc.Decl is ClassFunctionDecl function) {
                    proc.Name = string.Format("{0}.{1}", function.ClassName, function.MethodName);
                }
                else if (proc.Decl is ClassPropertyDecl property) {
                    proc.Name = string.Format("{0}.{1}", property.ClassName, property.PropertyName);
                }
                else if (proc.Decl.HasResult) {
                    proc.Name = string.Format("{0}{1}", Consts.AutoFuncNamePrefix, ProcList.Count);
                }
                else {
                    proc.Name = string.Format("{0}{1}", Consts.AutoProcNamePrefix, ProcList.Count);
                }
            }
            ProcList.Add(proc);
        }
        /// <summary>
        /// Uses the same lookup, but a missing method throws instead of returning null.
        /// </summary>
        public PSMethod GetInternalMethod(string name) {
            var m = TryGetInternalMethod(name);
            if (m == null) {
                throw new Exception("Method not found.");
            }
            return m;
        }
        /// <summary>
        /// Searches only non-external methods and compares names in any case. A null or empty name
        /// gives null, no match gives null, and more than one match makes SingleOrDefault throw.
        /// </summary>
        public PSMethod TryGetInternalMethod(string name) {
            if (string.IsNullOrEmpty(name)) {
                return null;
            }
            name = name.ToUpper();
            return Methods
                .Where(p => !p.Decl.IsExternal)
                .Where(p => p.Name.ToUpper() == name)
                .SingleOrDefault();
        }

        /// <summary>
        /// Appends in order, so a variable's list index is the global address that
        /// AddressToVariable reads.
        /// </summary>
        public void AddVar(GlobalVariable var) {
            VarList.Add(var);
        }

        /// <summary>
        /// Reports whether the stream starts with a valid header, and any exception, such as from a
        /// stream that is too short, gives false. The header is consumed either way, so the caller
        /// must reset the position before calling ReadScript.
        /// </summary>
        public static bool IsPascalScript(Stream stream) {
            try {
                ReadHeader(stream);
                return true;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Types are added to the script before procedures are read, because declaration strings
        /// and variable entries resolve type indices through script.Types. Procedures and variables
        /// are added only after both tables are read. FixStandardFuncs runs last because it needs
        /// Methods and FindType. Main is the first procedure in the file, and a file with no
        /// procedures makes First throw.
        /// </summary>
        public static Script ReadScript(Stream stream) {
            var script = new Script {
                Mapping = new Mapping(),
            };

            // Read header
            var header = ReadHeader(stream);

            foreach (var type in ReadTypes(stream, header)) {
                script.AddType(type);
            }

            var procs = ReadProcs(stream, header, script.Types, script.Mapping);

            var vars = ReadVars(stream, header, script.Types);
            foreach (var proc in procs) {
                script.AddProc(proc);
            }

            foreach (var v in vars) {
                script.AddVar(v);
            }

            FixStandardFuncs(script);

            script.Main = procs.First();
            return script;
        }
        /// <summary>
        /// Opens the file read-only and closes it after loading, so a later disassembly needs a
        /// fresh stream over the same file, since Mapping holds offsets into it.
        /// </summary>
        public static Script ReadScript(string path) {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                return ReadScript(fs);
            }
        }

        /// <summary>
        /// Bits of the first byte of each procedure entry, each tested on its own with HasFlag.
        /// </summary>
        [Flags]
        enum ProcFlags : byte {
            External = 1,
            HasDecl = 2,
            HasAttr = 4,
        }
    }
}
