/*
 * Defines the operand expressions the decoder produces and how they print. Named variables print
 * their name and fall back to the default type name when unnamed, stack slots print as
 * Base[position], and index accesses print as source.index.
 */
using System;

namespace PascalScript {
    public class PSExpression {
    }

    public class PascalVariable : PSExpression {
        public PSType Type;
        public string Name;

        public override string ToString() {
            if (!string.IsNullOrEmpty(Name)) {
                return Name;
            }
            return base.ToString();
        }
    }

    public class LocalVariable : PascalVariable {
    }
    public class GlobalVariable : PascalVariable {
    }
    [System.Diagnostics.DebuggerDisplay("Base[{Position,d}]")]
    public class StackVariable : PSExpression {
        /// <summary>
        /// Set by Script.AddressToVariable to the address minus Consts.PSAddrStackStart.
        /// </summary>
        public readonly int Position;

        public StackVariable(int pos) {
            Position = pos;
        }

        public override string ToString() {
            return string.Format("Base[{0}]", Position);
        }
    }

    public class IndexAccess : PSExpression {
        public readonly object Source;
        public readonly object Index;

        public IndexAccess(object source, object index) {
            Source = source;
            Index = index;
        }

        public override string ToString() {
            return string.Format("{0}.{1}", Source, Index);
        }
    }
}
