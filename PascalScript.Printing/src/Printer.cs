/*
 * Renders a disassembled script as Pascal-like source text into an ITextOutput. WriteProgram emits
 * class types, then global variables grouped by type, then imported DLL methods, then the
 * remaining non-external methods, with each section inside a fold. Each method goes through
 * WriteMethod, which prints a header, its declared variables and, when asked, a begin...end body
 * built instruction by instruction. Instructions and their operands recurse through
 * WriteInstruction and WriteOp, which give invokes, fields, index accesses and nested methods each
 * their own form. The public flags and CollapseVariableFoldAfter are read at print time, so set
 * them before calling any Write method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler;

namespace PascalScript.Printing
{
	public partial class Printer
	{

		/// <summary>
		/// Sink for all text. Indentation and fold markers stay balanced only if each Indent or
		/// MarkFoldStart below is paired with its Unindent or MarkFoldEnd.
		/// </summary>
		ITextOutput Output;
		/// <summary>
		/// Source of the types, globals and methods that WriteProgram prints.
		/// </summary>
		Script Script;


		/// <summary>
		/// Prehandle a method before printing.
		/// </summary>
		/// <param name="method"></param>
		/// <param name="output"></param>
		/// <returns>Return true if we should print this method, false otherwise.</returns>
		public delegate bool MethodPrePrint(PSMethod method, ITextOutput output);




		/// <summary>
		/// When set, WriteBody lists every incoming edge of an instruction that starts a new block.
		/// </summary>
		public bool PrintReferences = false;
		/// <summary>
		/// When set, each instruction is prefixed with its address, right-aligned to six characters
		/// inside a brace comment; address 42 gives '{    42 }'.
		/// </summary>
		public bool PrintInstructionAddress = false;
		/// <summary>
		/// When set, WriteBody precedes each non-label instruction with a '//' line holding its raw
		/// mnemonic form.
		/// </summary>
		public bool PrintAssembler = false;

		/// <summary>
		/// Print Ldc_I4_1         r4, 1 as 
		/// r4 := 1
		/// </summary>
		public bool PrintInstructionMorePascalLike = true;

		/// <summary>
		/// Variable or group count above which the var fold starts collapsed; with 5, six or more
		/// entries start collapsed.
		/// </summary>
		public int CollapseVariableFoldAfter = 5;


		public Printer(ITextOutput output, Script script)
		{
			this.Output = output;
			this.Script = script;
		}

		/// <summary>
		/// Chooses the Pascal-like or the raw form. A null instruction prints as 'null' and gets no
		/// address.
		/// </summary>
		public void WriteInstruction(Instruction ins)
		{
			
			if (ins == null)
			{
				Output.Write("null");
				return;
			}

			if (PrintInstructionAddress)
				WriteComment(string.Format("{0,6} ", ins.Address));

			if (PrintInstructionMorePascalLike)
			{
				WriteInstructionMorePascalLike(ins);
				return;
			}
			else
			{
				WriteInstructionRaw(ins);
				return;
			}

		}
		/// <summary>
		/// Prints the command name, then the operands separated by commas. Each operand goes
		/// through WriteOp, so nested invokes keep their readable form here too.
		/// </summary>
		void WriteInstructionRaw(Instruction ins)
		{
			Output.Write(ins.Command.ToString());
			if (ins.Operands.Count != 0)
				Output.Write(" ");

			foreach (var op in ins.Operands)
			{
				WriteOp(op);
				if (op != ins.Operands.Last())
				{
					Output.Write(", ");
				}
			}

		}

		/// <summary>
		/// Writes instruction in pascal-like pseudocode with operators "goto label"
		/// instead of "b.s label_xxx".
		/// </summary>
		/// <param name="ins"></param>
		public void WriteInstructionMorePascalLike(Instruction ins)
		{
			switch (ins.Command)
			{
				case CommandType.Return:
					Output.Write("exit");
					break;
				case CommandType.Label:
					Output.Write(string.Format("{0}:", ins.Operands[0]));
					break;
				case CommandType.Assign:
					WriteOp(ins.Operands[0]);
					Output.Write(" := ");
					WriteOp(ins.Operands[1]);
					break;
				// Operand 0 is the operator, and operand 1 is both the target and the left side.
				// Add with r4 and 2 prints 'r4 := r4 + 2'.
				case CommandType.Calculate:
					WriteOp(ins.Operands[1]);
					Output.Write(" := ");
					WriteOp(ins.Operands[1]);
					Output.Write(' ');
					Output.Write(CalcTypeToPascal((CalculateType)ins.Operands[0]));
					Output.Write(' ');
					WriteOp(ins.Operands[2]);
					break;
				// Operand 1 receives the result of comparing operands 2 and 3 with the operator in
				// operand 0, e.g. 'r1 := r2 >= r3'.
				case CommandType.Compare:
					WriteOp(ins.Operands[1]);
					Output.Write(" := ");
					WriteOp(ins.Operands[2]);
					Output.Write(' ');
					Output.Write(CompareTypeToPascal((CompareType)ins.Operands[0]));
					Output.Write(' ');
					WriteOp(ins.Operands[3]);
					break;
				// Operand 1 is a bool; when true, the value in operand 0 is negated.
				case CommandType.SetFlag:
					bool not = (bool)ins.Operands[1];
					Output.Write("flag := ");
					if (not)
						Output.Write("not ");
					WriteOp(ins.Operands[0]);
					break;
				case CommandType.BooleanNot:
					WriteOp(ins.Operands[0]);
					Output.Write(" := not ");
					WriteOp(ins.Operands[0]);
					break;
				// The target operand is turned into an address and printed as the label name from
				// AddrToLabel.
				case CommandType.Goto:
					Output.Write("goto ");
					Output.Write(AddrToLabel(Helpers.OpToAddr(ins.Operands[0])));
					break;
				// Pairs with SetFlag: the jump is taken when the implicit flag holds, so the two
				// print as "flag := ..." then "if flag then goto".
				case CommandType.FlagGoto:
					Output.Write(string.Format("if flag then goto {0}", AddrToLabel(Helpers.OpToAddr(ins.Operands[0]))));
					break;
				// Operand 0 is the tested value and operand 1 the target; only the ConditionalNotGoto form adds
				// "not" before the value.
				case CommandType.ConditionalGoto:
				case CommandType.ConditionalNotGoto:
					var addr = Helpers.OpToAddr(ins.Operands[1]);
					Output.Write("if ");

					if (ins.Command == CommandType.ConditionalNotGoto)
						Output.Write("not ");

					WriteOp(ins.Operands[0]);
					Output.Write(" then goto ");
					Output.Write(AddrToLabel(addr));
					break;
				// The operand is printed by WriteOp, so a PSInvoke becomes a call with its
				// arguments.
				case CommandType.Call:
					WriteOp(ins.Operands[0]);
					break;
				case CommandType.Inc:
					Output.Write("inc(");
					WriteOp(ins.Operands[0]);
					Output.Write(')');
					break;
				case CommandType.Dec:
					Output.Write("dec(");
					WriteOp(ins.Operands[0]);
					Output.Write(')');
					break;
				// Printed as an address-of assignment: operand 0 takes a pointer to operand 1.
				case CommandType.SetPointer:
					WriteOp(ins.Operands[0]);
					Output.Write(" := &");
					WriteOp(ins.Operands[1]);
					break;
				// Commands without a Pascal form fall back to the raw mnemonic text.
				default:
					WriteInstructionRaw(ins);
					break;
			}

		}


		/// <summary>
		/// Renders one operand by its runtime type. Index accesses and invokes recurse back into
		/// this method for their parts.
		/// </summary>
		public void WriteOp(object op)
		{
			switch (op)
			{
				case PSStringLiteral literal:
					Output.Write(literal.PrintableValue);
					break;
				case PSInvoke invoke:
					WriteInvoke(invoke.Proc, invoke);
					break;
				case IndexAccess index:
					// write a=b[c] where c b is LocalVariable with Type=Array,
					// write a=b.c otherwise
					switch (index.Source)
					{
						case LocalVariable lcv when lcv.Type?.Code == TypeCode.Array:
							WriteOp(index.Source);
							Output.Write('[');
							WriteOp(index.Index);
							Output.Write(']');
							break;
						default:
							WriteOp(index.Source);
							Output.Write('.');
							WriteOp(index.Index);
							break;
					}
					break;
				case PSField field:
					Output.Write(field.Name);
					break;
				// A method used as an operand prints its full header, not just its name.
				case PSMethod method:
					WriteMethodHeaderWithoutExternal(method);
					break;
				// Anything unrecognised relies on its own ToString; an absent operand, such as a
				// missing exception-handler block, prints as nil.
				default:
					Output.Write(op?.ToString() ?? "nil");
					break;
			}
		}

		/// <summary>
		/// Label names come from the address alone; 120 gives 'label_120'.
		/// </summary>
		public string AddrToLabel(int addr)
		{
			return string.Format("label_{0}", addr);
		}

		/// <summary>
		/// Maps an arithmetic operator to Pascal syntax. Any value not listed throws, which ends
		/// the whole print.
		/// </summary>
		public string CalcTypeToPascal(CalculateType type)
		{
			switch (type)
			{
				case CalculateType.Add: return "+";
				case CalculateType.Subtract: return "-";
				case CalculateType.Multiple: return "*";
				case CalculateType.Divide: return "/";
				case CalculateType.Modulo: return "mod";
				case CalculateType.ShiftLeft: return "shl";
				case CalculateType.ShiftRight: return "shr";
				case CalculateType.And: return "and";
				case CalculateType.Or: return "or";
				case CalculateType.Xor: return "xor";
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Maps a comparison to Pascal syntax, using '&lt;&gt;' for not-equal and a single '=' for
		/// equality. Any value not listed throws.
		/// </summary>
		public string CompareTypeToPascal(CompareType type)
		{
			switch (type)
			{
				case CompareType.GreaterEqual: return ">=";
				case CompareType.LessEqual: return "<=";
				case CompareType.Greater: return ">";
				case CompareType.Less: return "<";
				case CompareType.NotEqual: return "<>";
				case CompareType.Equal: return "=";
				default:
					throw new NotImplementedException();
			}

		}

		/// <summary>
		/// Write comment block {str}
		/// </summary>
		/// <param name="str"></param>
		public void WriteComment(string str)
		{
			// The doubled braces in the format string are escapes, so 'x' becomes '{x}', a Pascal
			// brace comment.
			Output.Write(string.Format("{{{0}}}", str));
		}

		/// <summary>
		/// Write { to Output.
		/// </summary>
		public void WriteCommentBegin()
		{
			Output.Write('{');
		}

		/// <summary>
		/// Write } to Output.
		/// </summary>
		public void WriteCommentEnd()
		{
			Output.Write('}');
		}

		/// <summary>
		/// Prints a call site. A class member is written as self.name, using the name from
		/// GetClassNames. A class property setter becomes an assignment of its first argument, e.g.
		/// 'obj.Caption := s', and skips the argument list.
		/// </summary>
		public void WriteInvoke(PSMethod method, PSInvoke invoke)
		{
			switch (method.Decl)
			{
				case ClassPropertyDecl prop:
					if (prop.IsClass)
					{
						WriteOp(invoke.ClassSelf);
						Output.Write('.');
						method.Decl.GetClassNames(out string _, out string name);
						Output.Write(name);
						if (prop.Setter)
						{
							Output.Write(" := ");
							WriteOp(invoke.ParamValues[0]);
							return;
						}
						// A getter with no params gets no brackets, because WriteParams drops them
						// for parameterless properties.
						WriteParams(method, true, invoke);
					}
					else
					{
						Output.Write(method.Name);
						WriteParams(method, true, invoke);
					}
					break;
				default:
					if (method.Decl.IsClass) // Methods in class
					{
						WriteOp(invoke.ClassSelf);
						Output.Write('.');
						method.Decl.GetClassNames(out string _, out string name);
						Output.Write(name);
						WriteParams(method, true, invoke);
					}
					else // Simple method
					{
						Output.Write(method.Name);
						WriteParams(method, true, invoke);
					}
					break;
			}
		}

		///////////////////////////////////////

		public void WriteProgram(MethodPrePrint prePrint = null)
		{

			// Blank separators are written only after sections that produced output, so an empty
			// type or var section leaves no gap.
			int count = WriteTypes(Script, true);
			if (count != 0)
				Output.WriteLine();

			count = WriteVariables(Script.Vars);
			if (count != 0)
			{
				Output.WriteLine();
				Output.WriteLine();
			}

			// DLL imports are printed apart from script methods. Other external declarations are
			// not printed at all.
			List<PSMethod> imports = new List<PSMethod>();
			List<PSMethod> methods = new List<PSMethod>();

			// split external and non-external methods
			foreach (var m in Script.Methods)
			{
				if (m.Decl is DllMethodDecl)
					imports.Add(m);
				else
				{
					if (!m.Decl.IsExternal)
						methods.Add(m);
				}
			}

			// write external methods
			WriteMethods(imports, "Imports");
			// delim
			Output.WriteLine();
			// write methods
			WriteMethods(methods, "Methods", prePrint);

		}

		/// <summary>
		/// Prints a list inside an optional fold. The sequence is enumerated several times (Count,
		/// the loop and Last), so it should be a stable collection. The blank line between methods
		/// is tested against the last element of the list.
		/// </summary>
		public void WriteMethods(IEnumerable<PSMethod> methods, string collapsedText = null, MethodPrePrint prePrint = null)
		{
			if (methods.Count() == 0)
				return;

			if (collapsedText != null)
				Output.MarkFoldStart(collapsedText);

			foreach (var method in methods)
			{

				// prePrint receives Output, so it can write its own text for a method. Returning
				// false skips the method and its trailing newlines.
				if (prePrint != null && !prePrint(method, Output))
				{
					continue;
				}

				WriteMethod(method);
				Output.WriteLine();
				if (method != methods.Last())
				{
					Output.WriteLine();
				}

			}

			if (collapsedText != null)
				Output.MarkFoldEnd();

		}

		/// <summary>
		/// Grouped mode merges variables of the same type onto one line through VariableGroups. The
		/// return value is the number of entries printed (groups or variables), which callers use
		/// to decide on separators.
		/// </summary>
		public int WriteVariables(IList<PascalVariable> variables, bool caption = true, bool group = true)
		{
			if (group)
			{
				var groups = new VariableGroups(variables);
				return WriteVariableGroups(groups, caption);
			}
			else
			{
				return WriteVariablesFlat(variables, caption);
			}
		}

		/// <summary>
		/// Writes one 'name: type;' entry per variable, with no newline after the last, so the
		/// caller controls the spacing.
		/// </summary>
		public int WriteVariablesFlat(IList<PascalVariable> variables, bool caption = true)
		{
			if (variables.Count != 0)
			{
				Output.MarkFoldStart("var", variables.Count > CollapseVariableFoldAfter);
				if (caption)
				{
					Output.WriteLine("var");
					Output.Indent();
				}
				foreach (var variable in variables)
				{
					Output.Write(string.Format("{0}: {1};", variable.Name, variable.Type));
					if (variable != variables.Last())
					{
						Output.WriteLine();
					}
				}
				if (caption)
				{
					Output.Unindent();
				}
				Output.MarkFoldEnd();
			}
			return variables.Count;
		}


		/// <summary>
		/// Prints one group as 'a, b, c: TypeName', without the trailing semicolon.
		/// </summary>
		void WriteVariableGroupByType(KeyValuePair<PSType, List<PascalVariable>> pair)
		{
			foreach (var item in pair.Value)
			{
				Output.Write(item.Name);
				if (item != pair.Value.Last())
					Output.Write(", ");
			}
			Output.Write(": ");
			Output.Write(pair.Key.Name);
		}

		public int WriteVariableGroups(VariableGroups groups, bool caption = true)
		{
			if (groups.Count == 0)
				return 0;

			Output.MarkFoldStart("var", groups.Count > CollapseVariableFoldAfter);
			if (caption)
			{
				Output.WriteLine("var");
				Output.Indent();
			}
			// Copied to a list so that the last-entry check can use the index.
			var pairs = groups.Map.ToList();
			for (int i = 0; i < pairs.Count; i++)
			{
				WriteVariableGroupByType(pairs[i]);
				Output.Write(";");
				if (i + 1 != pairs.Count)
				{
					Output.WriteLine();
				}
			}
			if (caption)
				Output.Unindent();
			Output.MarkFoldEnd();
			return groups.Count;
		}

		/// <summary>
		/// Write method, with prePrint.
		/// </summary>
		/// <param name="method"></param>
		/// <param name="body"></param>
		/// <param name="prePrint"></param>
		/// <returns>Return true if method was printed.</returns>
		public bool WriteMethod(PSMethod method, bool body = true, MethodPrePrint prePrint = null)
		{
			if (prePrint != null && !prePrint(method, Output))
			{
				return false;
			}


			// Header, locals and body are each separated by a newline. External declarations never
			// get a body, even when body is true.
			WriteMethodHeader(method);
			if (method.DeclaredVariables != null && method.DeclaredVariables.Count != 0)
			{
				Output.WriteLine();
				WriteVariables(method.DeclaredVariables);
			}
			if (body && !method.Decl.IsExternal)
			{
				Output.WriteLine();
				WriteBody(method);
			}

			return true;
		}

		/// <summary>
		/// Chooses the header form by declaration kind. Class-nil and class-cast helpers print only
		/// as a brace comment, DLL imports add an indented external clause, and all others use the
		/// plain header.
		/// </summary>
		public void WriteMethodHeader(PSMethod method)
		{

			switch (method.Decl)
			{
				case ClassNilDecl c:
					Output.Write(string.Format("{{ {0}: class-nil }}", method.Name));
					break;
				case ClassCastDecl c:
					Output.Write(string.Format("{{ {0}: class-cast }}", method.Name));
					break;
				case ClassFunctionDecl c:
					WriteMethodHeaderWithoutExternal(method);
					break;
				case ClassPropertyDecl c:
					WriteMethodHeaderWithoutExternal(method);
					break;
				case DllMethodDecl dllm:
					WriteMethodHeaderWithoutExternal(method);

					Output.WriteLine();
					Output.Indent();
					Output.Write(string.Format("external '{0}@{1}", dllm.FunctionName, dllm.LibraryName));
					WriteCallingConvention(method.Decl.CallingConvention, " ");
					if (dllm.DelayLoad)
						Output.Write(" DelayLoad");
					if (dllm.AlternativeSearchPath)
						Output.Write(" LoadWithAlteredSearchPath");
					Output.Write("'");
					Output.Write(';');
					Output.Unindent();
					break;
				default:
					WriteMethodHeaderWithoutExternal(method);
					break;
			}
		}

		/// <summary>
		/// Writes 'kind name(params): result convention;'. No external clause is added here.
		/// </summary>
		public void WriteMethodHeaderWithoutExternal(PSMethod method)
		{
			WriteMethodType(method);
			Output.Write(' ');
			Output.Write(method.Name);


			WriteParams(method, true);
			WriteResult(method);

			WriteCallingConvention(method.Decl.CallingConvention, " ");
			Output.Write(';');
		}

		/// <summary>
		/// Properties print as 'property getter' or 'property setter'. Other methods print as
		/// function when they have a result and as procedure otherwise.
		/// </summary>
		protected void WriteMethodType(PSMethod method)
		{
			switch (method.Decl)
			{
				case ClassPropertyDecl prop:
					Output.Write("property ");
					if (prop.Setter)
					{
						Output.Write("setter");
					}
					else
					{
						Output.Write("getter");
					}
					break;
				default:
					Output.Write(method.Decl.HasResult ? "function" : "procedure");
					break;
			}
		}

		/// <summary>
		/// Serves both declarations and call sites. With invoke null it writes typed params
		/// separated by '; '; otherwise it writes argument values separated by ', '. Properties use
		/// square brackets and drop them entirely when they have no params.
		/// </summary>
		protected void WriteParams(PSMethod method, bool parenthesis, PSInvoke invoke = null)
		{
			bool property = method.Decl is ClassPropertyDecl;

			if (parenthesis && property && !method.Decl.HasParams)
				parenthesis = false;

			if (parenthesis)
				Output.Write(property ? '[' : '(');

			if (invoke == null)
			{
				// Just printing methods
				foreach (ParamDecl param in method.Decl.Params)
				{
					WriteParam(param);
					if (param != method.Decl.Params.Last())
					{
						Output.Write("; ");
					}
				}
			}
			else
			{
				// Printing invoke
				for (int i = 0; i < invoke.ParamValues.Count; i++)
				{
					object op = invoke.ParamValues[i];

					// Write param access type
					if (i < method.Decl.Params.Count)
					{
						var paramDecl = method.Decl.Params[i];
						if (paramDecl.AccessType != ParamAccessType.In)
						{
							WriteCommentBegin();
							WriteAccessType(paramDecl.AccessType);
							WriteCommentEnd();
						}
					}
					WriteOp(op);
					if (i != invoke.ParamValues.Count - 1)
					{
						Output.Write(", ");
					}
				}

			}
			if (parenthesis)
				Output.Write(property ? ']' : ')');
		}

		/// <summary>
		/// WriteResult reuses this with name and access type turned off, printing ': TypeName'. A
		/// missing type prints '?'.
		/// </summary>
		protected void WriteParam(ParamDecl param, bool writeAccessType = true, bool writeName = true, bool writeColon = true)
		{
			if (writeAccessType && WriteAccessType(param.AccessType))
				Output.Write(' ');

			if (writeName)
				Output.Write(param.Name);

			if (writeColon)
				Output.Write(": ");

			if (param.Type != null)
				Output.Write(param.Type.Name);
			else
				Output.Write('?');
		}

		/// <summary>
		/// Returns whether anything was written, so WriteParam knows to add a space. In prints
		/// nothing, and unknown values throw.
		/// </summary>
		protected bool WriteAccessType(ParamAccessType type)
		{
			switch (type)
			{
				case ParamAccessType.In:
					return false;
				case ParamAccessType.Out:
					Output.Write("out");
					return true;
				case ParamAccessType.InOut:
					Output.Write("var");
					return true;
				default:
					throw new NotImplementedException();
			}

		}

		protected void WriteResult(PSMethod method)
		{
			if (method.Decl.Result != null)
				WriteParam(method.Decl.Result, false, false);
		}

		/// <summary>
		/// None prints nothing. Other values print their enum name in lower case after the optional
		/// prefix.
		/// </summary>
		protected void WriteCallingConvention(CallingConvention cc, string before = null)
		{
			if (cc != CallingConvention.None)
			{
				if (before != null)
					Output.Write(before);
				Output.Write(cc.ToString().ToLower());
			}
		}

		/// <summary>
		/// Types with a null or empty name print '?' followed by a brace comment holding their
		/// ToString text.
		/// </summary>
		public void WriteTypeName(PSType type)
		{
			if (!String.IsNullOrEmpty(type.Name))
			{
				Output.Write(type.Name);
			}
			else
			{
				Output.Write("?");
				WriteComment(type.ToString());
			}
		}

		/// <summary>
		/// Write class definitions.
		/// </summary>
		/// <param name="script"></param>
		/// <returns></returns>
		public int WriteTypes(Script script, bool caption)
		{
			// Only class types are printed; other type codes are left out of the type section.
			var types = script.Types.Where(type => type.Code == TypeCode.Class).ToList();
			if (types.Count == 0)
				return types.Count;
			Output.MarkFoldStart("type", false);
			if (caption)
			{
				Output.WriteLine("type");
				Output.Indent();
			}

			foreach (var type in types)
			{
				WriteType(type);
				Output.WriteLine();
				if (type != types.Last())
				{
					Output.WriteLine();
				}
			}
			if (caption)
				Output.Unindent();
			Output.MarkFoldEnd();
			return types.Count;
		}



		/// <summary>
		/// Wraps the instructions in begin/end. CalcRefs fills InRefs, which maps an address to its
		/// incoming edges. A blank line goes before any instruction reached by something other than
		/// a single straight edge, which marks where a block starts.
		/// </summary>
		protected void WriteBody(PSMethod method)
		{
			Output.WriteLine("begin");
			Output.Indent();

			if (method.DisassembledCode == null)
			{
				Output.WriteLine("// Code not disassembled.");
				Output.WriteLine("// You must disassemble code first to print it.");
			}
			else
			{
				method.CalcRefs(false);

				Instruction prevInstr = null; // Get prev to print labels
				foreach (var ins in method.DisassembledCode)
				{
					// The first instruction, and any instruction sharing the previous one's
					// address, never gets a break.
					if (prevInstr != null && prevInstr.Address != ins.Address && method.InRefs.TryGetValue((int)ins.Address, out List<Decompiler.Edge> refs))
					{
						if (refs.Count != 1 || refs[0].Type != Decompiler.EdgeType.Straight)
						{
							Output.WriteLine();
							if (PrintReferences)
							{
								Output.WriteLine("// Refs:");
								foreach (var item in refs)
								{
									Output.WriteLine(string.Format("// {0} -> {1} {2}", item.FromAddr, ins.Address, item.Type));
								}
							}
						}
					}

					if (PrintAssembler)
					{
						if (ins.Command != CommandType.Label)
						{
							Output.WriteLine();
							Output.Write("// ");
							WriteInstructionRaw(ins);
							Output.WriteLine();
						}
					}

					WriteInstruction(ins);
					// Labels end with ':', so they get no semicolon.
					if (ins.Command != CommandType.Label)
					{
						Output.Write(";");
					}
					Output.WriteLine();

					prevInstr = ins;
				}
			}

			Output.Unindent();
			Output.Write("end;");
		}

	}
}
