using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PascalScript.Decompiler
{
    /// <summary>
    /// Turns a routine's stack code into code on named variables: calls become invokes with their
    /// arguments, jump targets get labels. The stream stays open: it belongs to the caller.
    /// </summary>
    public class Decompiler : IDisposable
    {
        /// <summary>
        /// Stack entry: PushType fills Variable, PushVar fills PushVar, and a SetPointer aimed at
        /// the slot may later fill Pointer.
        /// </summary>
        class Slot
        {
            public LocalVariable Variable;
            /// <summary>The SetPointer that made this slot a var argument.</summary>
            public Instruction Pointer;
            /// <summary>The PushVar that made this slot a call's result location.</summary>
            public Instruction PushVar;
        }

        readonly Script Script;
        readonly Stream Stream;

        /// <summary>
        /// Simulated stack; a StackVariable at position p &gt; 0 refers to Stack[p - 1].
        /// </summary>
        List<Slot> Stack;
        /// <summary>
        /// Negative stack positions: -1 is Result when there is one, then the parameters in order.
        /// For a function F(A, B) that gives Result -1, A -2 and B -3.
        /// </summary>
        Dictionary<int, LocalVariable> Params;
        List<PascalVariable> Declared;
        /// <summary>
        /// Variables whose slots were popped; only these may be inlined.
        /// </summary>
        HashSet<PascalVariable> Temporaries;
        /// <summary>
        /// Variables passed to a call by value rather than through a pointer.
        /// </summary>
        HashSet<PascalVariable> ValueArguments;

        public Decompiler(Script script, Stream stream)
        {
            this.Script = script;
            this.Stream = stream;
        }

        /// <summary>
        /// Sets the method's DecompiledStatus; on success its DisassembledCode holds the decompiled
        /// code and DeclaredVariables the variables it uses.
        /// </summary>
        public void Decompile(PSMethod method)
        {
            // External declarations are not disassembled; only their status is set.
            if (method.Decl.IsExternal)
            {
                method.DecompiledStatus = DecompileStatus.External;
                return;
            }

            try
            {
                // If Rewrite throws, the method's code and variables keep their earlier values and
                // only the status changes to Failed.
                var code = Rewrite(method, Script.DisassembleProc(method, Stream, true));
                method.DisassembledCode = code;
                method.DeclaredVariables = Declared;
                method.CalcRefs(true);
                method.DecompiledStatus = DecompileStatus.Decompiled;
            }
            catch (Exception)
            {
                method.DecompiledStatus = DecompileStatus.Failed;
            }
        }

        List<Instruction> Rewrite(PSMethod method, List<Instruction> code)
        {
            Stack = new List<Slot>();
            Declared = new List<PascalVariable>();
            Temporaries = new HashSet<PascalVariable>();
            ValueArguments = new HashSet<PascalVariable>();
            Params = new Dictionary<int, LocalVariable>();
            var decl = method.Decl;
            var first = -1;
            if (decl.HasResult)
            {
                Params[first--] = new LocalVariable { Name = Consts.ResultName, Type = decl.Result.Type };
            }
            foreach (var param in decl.Params)
            {
                Params[first--] = new LocalVariable { Name = param.Name, Type = param.Type };
            }

            // Jump and handler targets, as the control flow of the disassembled code gives them.
            var walker = new CodeWalker(method, code);
            walker.WalkFromStart();
            // Only addresses entered by a non-straight edge need a label; an address reached only
            // by fall-through needs none.
            var targets = walker.InRefs.Where(r => r.Value.Any(e => e.Type != EdgeType.Straight)).Select(r => (long)r.Key).ToHashSet();
            var result = new List<Instruction>();
            foreach (var ins in code)
            {
                if (targets.Contains(ins.Address))
                {
                    // The label shares the instruction's address and comes right before it, e.g.
                    // label_120 above the instruction at 120.
                    var label = new Instruction { Address = ins.Address, Command = CommandType.Label };
                    label.Operands.Add($"label_{ins.Address}");
                    result.Add(label);
                }
                result.Add(RewriteInstruction(ins));
            }

            // Inlining runs only after every instruction is rewritten, since it counts uses across
            // the whole routine. It turns inlined writers into Nop, so Nops are dropped only
            // afterwards.
            InlineValueArguments(result);
            return result.Where(i => i.Command != CommandType.Nop).ToList();
        }

        Instruction RewriteInstruction(Instruction ins)
        {
            switch (ins.Command)
            {
                case CommandType.PushType:
                    // Each pushed type declares a new auto variable numbered by its declaration
                    // order, e.g. the third one gets the prefix plus 3.
                    var variable = new LocalVariable { Name = Consts.AutoVarNamePrefix + (Declared.Count + 1), Type = (PSType)ins.Operands[0] };
                    Declared.Add(variable);
                    Stack.Add(new Slot { Variable = variable });
                    ins.Nop();
                    return ins;

                case CommandType.Pop:
                    Temporaries.Add(Stack[Stack.Count - 1].Variable);
                    Stack.RemoveAt(Stack.Count - 1);
                    ins.Nop();
                    return ins;

                case CommandType.PushVar:
                    var pushVar = ins.Rewrite(RenameOperand);
                    // The instruction is kept for now; RewriteCall turns it into Nop if it becomes
                    // a call's result location.
                    Stack.Add(new Slot { PushVar = pushVar });
                    return pushVar;

                case CommandType.SetPointer:
                    var pointer = ins.Rewrite(RenameOperand);
                    // Only a slot at a positive position can carry the pointer; operand 1 is what
                    // Argument later passes for it.
                    if (ins.Operands[0] is StackVariable slot && slot.Position > 0)
                    {
                        Stack[slot.Position - 1].Pointer = pointer;
                    }
                    return pointer;

                case CommandType.Call:
                    return RewriteCall(ins);

                default:
                    return ins.Rewrite(RenameOperand);
            }
        }

        /// <summary>
        /// The stack holds, from the top: the result location, Self, the parameters in declaration
        /// order, and last a property setter's value.
        /// </summary>
        Instruction RewriteCall(Instruction ins)
        {
            var proc = (PSMethod)ins.Operands[0];
            var decl = proc.Decl;
            var invoke = new PSInvoke { Proc = proc };
            // Slots are only read here; the stack shrinks only on Pop.
            var top = Stack.Count - 1;
            object location = null;
            if (decl.HasResult)
            {
                // A function's result needs a PushVar slot on top. Its operand becomes the
                // assignment target, and the PushVar itself is dropped.
                var pushVar = Stack[top--].PushVar ?? throw new InvalidOperationException($"No result location for '{proc.Name}'.");
                location = pushVar.Operands[0];
                pushVar.Nop();
            }
            if (decl.IsClass)
            {
                invoke.ClassSelf = Argument(Stack[top--]);
            }
            foreach (var _ in decl.Params)
            {
                invoke.ParamValues.Add(Argument(Stack[top--]));
            }
            if (decl is ClassPropertyDecl { Setter: true })
            {
                // A setter's value lies below the parameters but goes first in ParamValues.
                invoke.ParamValues.Insert(0, Argument(Stack[top--]));
            }

            var call = ins.Rewrite(_ => invoke);
            if (location != null)
            {
                // With a result the call becomes an assignment, e.g. x := F(a, b), with the
                // location as its first operand.
                call.Command = CommandType.Assign;
                call.Operands.Insert(0, location);
            }
            return call;
        }

        /// <summary>
        /// A var argument is the variable its slot points to; a value argument is its slot.
        /// </summary>
        object Argument(Slot slot)
        {
            // The SetPointer is dropped because the argument now names its target directly.
            if (slot.Pointer != null)
            {
                var target = slot.Pointer.Operands[1];
                slot.Pointer.Nop();
                return target;
            }
            var variable = slot.Variable ?? throw new InvalidOperationException("A call argument is no value slot.");
            ValueArguments.Add(variable);
            return variable;
        }

        object RenameOperand(object op)
        {
            switch (op)
            {
                case StackVariable stack when stack.Position < 0:
                    // A position with no entry in Params throws, which fails the routine.
                    return Params[stack.Position];
                case StackVariable stack:
                    return Stack[stack.Position - 1].Variable ?? throw new InvalidOperationException($"{stack} is no variable.");
                case IndexAccess access:
                    var source = RenameOperand(access.Source);
                    var index = RenameOperand(access.Index);
                    // An int index into a record variable becomes that record's field, e.g. index
                    // 2 selects record.Fields[2]. The access is rebuilt, not changed in place.
                    if (index is int field && (source as PascalVariable)?.Type is PSRecord record)
                    {
                        index = record.Fields[field];
                    }
                    return new IndexAccess(source, index);
                default:
                    return op;
            }
        }

        /// <summary>
        /// A value argument whose temporary is written by a single Assign and read only by the call
        /// takes the assigned value in its place, so nested calls print nested.
        /// </summary>
        void InlineValueArguments(List<Instruction> code)
        {
            // Uses count every occurrence, including the written operand of an Assign, so a
            // temporary written once and read once by a call has exactly two.
            var uses = new Dictionary<PascalVariable, int>();
            var writers = new Dictionary<PascalVariable, Instruction>();
            foreach (var ins in code)
            {
                foreach (var op in ins.Operands)
                {
                    CountUses(op, uses);
                }
                if (ins.Command == CommandType.Assign && ins.Operands[0] is PascalVariable written)
                {
                    // A later Assign to the same variable replaces an earlier one as its writer.
                    writers[written] = ins;
                }
            }

            object Inline(object value)
            {
                // For example, t1 := G(x) followed by F(t1) gives F(G(x)), and the Assign to t1
                // becomes Nop. The assigned value is itself tried again, so chains nest.
                if (value is PascalVariable variable && Temporaries.Contains(variable)
                    && uses.GetValueOrDefault(variable) == 2 && writers.TryGetValue(variable, out var writer))
                {
                    var assigned = writer.Operands[1];
                    writer.Nop();
                    return Inline(assigned);
                }
                return value;
            }

            // Only value arguments are candidates; arguments passed through a pointer stay as they
            // are, Self included.
            object InlineArgument(object value) => value is PascalVariable argument && ValueArguments.Contains(argument) ? Inline(argument) : value;

            foreach (var ins in code)
            {
                foreach (var invoke in ins.Operands.OfType<PSInvoke>())
                {
                    invoke.ClassSelf = InlineArgument(invoke.ClassSelf);
                    for (var i = 0; i < invoke.ParamValues.Count; i++)
                    {
                        invoke.ParamValues[i] = InlineArgument(invoke.ParamValues[i]);
                    }
                }
            }
        }

        static void CountUses(object op, Dictionary<PascalVariable, int> uses)
        {
            switch (op)
            {
                case PascalVariable variable:
                    uses[variable] = uses.GetValueOrDefault(variable) + 1;
                    break;
                case IndexAccess access:
                    CountUses(access.Source, uses);
                    CountUses(access.Index, uses);
                    break;
                case PSInvoke invoke:
                    CountUses(invoke.ClassSelf, uses);
                    invoke.ParamValues.ForEach(v => CountUses(v, uses));
                    break;
            }
        }

        /// <summary>
        /// Nothing to free: the stream is the caller's and stays open for its other routines.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
