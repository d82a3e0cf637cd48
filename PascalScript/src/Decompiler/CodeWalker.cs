using System.Collections.Generic;

namespace PascalScript.Decompiler
{
    public enum DecompileStatus
    {
        NotDecompiled,
        Decompiled,
        Failed,
        External,
    }

    public enum EdgeType
    {
        Straight,
        Goto,
        ConditionalGoto,
        FlagGoto,
        ExceptionHandler,
    }

    /// <summary>
    /// A way into an instruction: from the instruction at FromAddr.
    /// </summary>
    public class Edge
    {
        public readonly long FromAddr;
        public readonly EdgeType Type;

        public Edge(long fromAddr, EdgeType type)
        {
            this.FromAddr = fromAddr;
            this.Type = type;
        }
    }

    /// <summary>
    /// Walks a routine's code along its control flow and records, for each instruction reached,
    /// the edges that lead to it.
    /// </summary>
    public class CodeWalker
    {
        readonly IList<Instruction> Code;
        readonly Dictionary<long, int> IndexByAddress = new Dictionary<long, int>();

        /// <summary>
        /// Address of an instruction -> edges that reach it.
        /// </summary>
        public readonly Dictionary<int, List<Edge>> InRefs = new Dictionary<int, List<Edge>>();

        /// <summary>
        /// Walks the given code, or the method's own when code is null.
        /// </summary>
        public CodeWalker(PSMethod method, IList<Instruction> code)
        {
            this.Code = code ?? method.DisassembledCode;
            // Walking backwards makes the lowest index win for a shared address. With a label at
            // index 4 and its instruction at 5, both at address 32, the map keeps 4, so jumps land
            // on the label.
            for (var i = Code.Count - 1; i >= 0; i--)
            {
                // A label shares the address of the instruction it marks and comes first.
                IndexByAddress[Code[i].Address] = i;
            }
        }

        public void WalkFromStart()
        {
            var visited = new HashSet<int>();
            var pending = new Stack<int>();
            pending.Push(0);
            while (pending.Count != 0)
            {
                var index = pending.Pop();
                // Each index is expanded once, which ends loops and records each outgoing edge
                // only once. An empty routine ends here at once, since index 0 is already past its
                // end.
                if (index >= Code.Count || !visited.Add(index))
                {
                    continue;
                }
                var ins = Code[index];
                switch (ins.Command)
                {
                    case CommandType.Return:
                        break;
                    case CommandType.Goto:
                    case CommandType.PopAndGoto:
                    case CommandType.PopTwiceAndGoto:
                        Jump(pending, ins, ins.Operands[0], EdgeType.Goto);
                        break;
                    case CommandType.ConditionalGoto:
                    case CommandType.ConditionalNotGoto:
                        // Operand 1 is the target of a conditional jump; the walk also follows the
                        // next instruction for the untaken branch.
                        Jump(pending, ins, ins.Operands[1], EdgeType.ConditionalGoto);
                        FallThrough(pending, index);
                        break;
                    case CommandType.FlagGoto:
                        Jump(pending, ins, ins.Operands[0], EdgeType.FlagGoto);
                        FallThrough(pending, index);
                        break;
                    case CommandType.PushExceptionHandler:
                        // Each non-null operand is a handler entry point and is walked like a jump
                        // target.
                        foreach (var target in ins.Operands)
                        {
                            if (target != null)
                            {
                                Jump(pending, ins, target, EdgeType.ExceptionHandler);
                            }
                        }
                        FallThrough(pending, index);
                        break;
                    default:
                        FallThrough(pending, index);
                        break;
                }
            }
        }

        void FallThrough(Stack<int> pending, int index)
        {
            if (index + 1 >= Code.Count)
            {
                return;
            }
            var from = Code[index];
            var to = Code[index + 1];
            // A label and the instruction it marks are one place.
            if (from.Address != to.Address)
            {
                AddRef(to.Address, new Edge(from.Address, EdgeType.Straight));
            }
            pending.Push(index + 1);
        }

        void Jump(Stack<int> pending, Instruction from, object target, EdgeType type)
        {
            // The edge is recorded even when no instruction has this address; such a target is
            // just not walked.
            var addr = Helpers.OpToAddr(target);
            AddRef(addr, new Edge(from.Address, type));
            if (IndexByAddress.TryGetValue(addr, out var index))
            {
                pending.Push(index);
            }
        }

        void AddRef(long addr, Edge edge)
        {
            if (!InRefs.TryGetValue((int)addr, out var refs))
            {
                refs = new List<Edge>();
                InRefs.Add((int)addr, refs);
            }
            refs.Add(edge);
        }
    }
}
