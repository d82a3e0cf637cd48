/*
 * Represents one decoded instruction with its stream address, byte size, command and operands, and
 * supports copy-on-change operand rewriting and an in-place turn into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PascalScript {
    public sealed class Instruction {
        public long Address;
        public long Size;
        public CommandType Command;
        public List<Object> Operands = new List<object>();

        public long EndAddress {
            get {
                return Address + Size;
            }
        }

        public override string ToString() {
            var val = new StringBuilder();
            val.Append(string.Format("{0,4} {1}", Address, Command));
            foreach (var op in Operands) {
                val.Append(' ').Append(op);
            }
            return val.ToString();
        }

        public delegate object RewriteOperand(object obj);
        /// <summary>
        /// Returns this instance when no operand changes and a clone otherwise; the change test is
        /// reference inequality, so a callback that returns a newly boxed value counts as a change.
        /// </summary>
        public Instruction Rewrite(RewriteOperand cb) {
            if (Operands.Count != 0) {
                var newOperands = new List<object>(Operands.Count);
                var changed = false;
                foreach (var op in Operands) {
                    var o = cb(op);
                    newOperands.Add(o);
                    if (o != op) {
                        changed = true;
                    }
                }
                if (changed) {
                    // The clone keeps Address, Size and Command; only its operand list is new, so
                    // the original instruction is left as it was.
                    var newInstr = (Instruction)MemberwiseClone();
                    newInstr.Operands = newOperands;
                    return newInstr;
                }
            }
            return this;
        }

        /// <summary>
        /// Works in place and keeps Address and Size; the text is captured before the operands are
        /// cleared, so it holds the old command and operands.
        /// </summary>
        public void Nop() {
            var original = this.ToString();
            this.Command = CommandType.Nop;
            this.Operands.Clear();
            this.Operands.Add(original);
        }
    }
}
