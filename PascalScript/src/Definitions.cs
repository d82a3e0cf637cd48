using PascalScript.Decompiler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PascalScript
{
    public struct PSHeader
    {
        public int Signature;
        public int PSBuildNo;
        public int TypeCount;
        public int ProcCount;
        public int VarCount;
        public int MainProcNo;
        public int ImportTableSize;
        /// <summary>
        /// Scripts with a build number of 23 or higher report true here, so static arrays from
        /// those builds carry a start offset; build 22 and below report false.
        /// </summary>
        public bool StaticArraysHasStartOffset => PSBuildNo >= 23;
    }

    public class PSType
    {
        public TypeCode Code;
        public string Name;
        public List<PSAttribute> Attributes;

        /// <summary>
        /// Falls back to the enum name of Code when Name is null or empty, so unnamed types still
        /// print something readable.
        /// </summary>
        public string GetText()
        {
            if (!string.IsNullOrEmpty(this.Name))
            {
                return this.Name;
            }

            return Code.ToString();
        }

        public override string ToString()
        {
            return this.GetText();
        }

        /// <summary>
        /// MemberwiseClone copies references, so the copy and the original share the same
        /// Attributes list.
        /// </summary>
        public PSType ShallowCopy()
        {
            return (PSType) this.MemberwiseClone();
        }

        /// <summary>
        /// The listed codes map to Pascal type names. Any other code yields its enum name with the
        /// index appended, so an unlisted code with index 5 ends in "5".
        /// </summary>
        public static string CodeToTypeName(TypeCode code, int index)
        {
            switch (code)
            {
                case TypeCode.U8: return "Byte";
                case TypeCode.S8: return "ShortInt";
                case TypeCode.U16: return "Word";
                case TypeCode.S16: return "SmallInt";
                case TypeCode.U32: return "Cardinal";
                case TypeCode.S32: return "Integer";
                case TypeCode.S64: return "Int64";
                case TypeCode.Single: return "Single";
                case TypeCode.Double: return "Double";
                case TypeCode.Extended: return "Extended";
                case TypeCode.Currency: return "Currency";
                case TypeCode.Pointer: return "Pointer";
                case TypeCode.PChar: return "PChar";
                case TypeCode.Char: return "Char";
                case TypeCode.WideChar: return "WideChar";
                case TypeCode.String: return "String";
                case TypeCode.WideString: return "WideString";
                case TypeCode.UnicodeString: return "UnicodeString";
                case TypeCode.Variant: return "Variant";
            }

            return $"{code}{index}";
        }
    }

    [DebuggerDisplay("Class {Name}")]
    public class PSClass : PSType
    {
    }

    public class PSParamInfo : PSType
    {
        public byte[] Info { get; set; }
    }

    public class PSGuid : PSType
    {
        public Guid GUID;
    }

    public class PSSet : PSType
    {
        public int BitSize;

        /// <summary>
        /// Rounds bits up to whole bytes: BitSize 9 gives 9 / 8 + 1 = 2, while BitSize 16 gives
        /// exactly 2.
        /// </summary>
        public int ByteSize => BitSize % 8 != 0 ? BitSize / 8 + 1 : BitSize / 8;
    }

    public class PSSetValue
    {
        byte[] Data;

        public PSSetValue(byte[] data)
        {
            this.Data = data;
        }

        /// <summary>
        /// Prints each byte in decimal between brackets, so bytes 1 and 2 give "[1, 2]" and an
        /// empty array gives "[]".
        /// </summary>
        public override string ToString()
        {
            var ss = new StringBuilder();
            ss.Append('[');
            for (var i = 0; i < Data.Length; i++)
            {
                ss.Append(Data[i].ToString());
                if ((i + 1) != Data.Length)
                {
                    ss.Append(", ");
                }
            }

            ss.Append(']');
            return ss.ToString();
        }
    }

    public class PSStaticArray : PSType
    {
        public PSType Type;
        public int Size;
        public int StartOffset;

        public int LowerIndex => StartOffset;

        /// <summary>
        /// The array spans Size elements starting at StartOffset: StartOffset 1 and Size 10 give
        /// 1..10, while Size 0 gives an upper index below the lower one.
        /// </summary>
        public int UpperIndex => (StartOffset + Size) - 1;

        public override string ToString()
        {
            return $"array [{this.LowerIndex}..{this.UpperIndex}] of {this.Type}";
        }
    }

    public class PSArray : PSType
    {
        public PSType Type;
    }

    public class PSField
    {
        public readonly string Name;
        public readonly PSType Type;

        public PSField(PSType type, string name)
        {
            this.Type = type;
            this.Name = name;
        }
    }

    public class PSRecord : PSType
    {
        public readonly List<PSField> Fields = new List<PSField>();

        /// <summary>
        /// An unnamed field is called field_N, where N is the field count before adding, so the
        /// third unnamed field becomes field_2. Explicit names are not checked against these
        /// generated names.
        /// </summary>
        public PSField AddField(PSType type, string name = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = $"field_{Fields.Count}";
            }

            var field = new PSField(type, name);
            this.Fields.Add(field);
            return field;
        }
    }

    public class PSAttribute
    {
        public string Name;
    }

    public class PSMethod
    {
        public List<PSAttribute> Attributes;
        public string Name;
        public MethodDecl Decl;
        public Decompiler.DecompileStatus DecompiledStatus;

        public bool MatchName(string toName)
        {
            // The comparison ignores case by upper-casing both sides. A null Name or a null toName
            // throws.
            return Name.ToUpper() == toName.ToUpper();
        }

        public bool IsMain => MatchName(Consts.PSMainProcName);
        public List<PascalVariable> DeclaredVariables { get; set; }
        public List<Instruction> DisassembledCode { get; set; }
        public Dictionary<int, List<Edge>> InRefs { get; set; }

        /// <summary>
        /// The walk runs only when InRefs is still null, unless force is set. Pass force after
        /// DisassembledCode changes, because otherwise the cached edges stay stale.
        /// </summary>
        public void CalcRefs(bool force = false)
        {
            if (InRefs == null || force)
            {
                var cw = new CodeWalker(this, null);
                cw.WalkFromStart();
                InRefs = cw.InRefs;
            }
        }

        /// <summary>
        /// The copy shares Attributes, DeclaredVariables, DisassembledCode and InRefs with the
        /// original, so changing those lists affects both.
        /// </summary>
        public PSMethod ShallowCopy()
        {
            return (PSMethod) this.MemberwiseClone();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class PSInvoke
    {
        public List<object> ParamValues = new List<object>();
        public PSMethod Proc;
        public object ClassSelf;

        public override string ToString()
        {
            var ss = new StringBuilder();
            ss.Append("invoke ");
            // A property declaration adds "property" plus "setter" or "getter", and a class
            // function adds "class method". Any other declaration goes straight to the name.
            if (Proc.Decl is ClassPropertyDecl prop)
            {
                ss.Append("property ");
                ss.Append(prop.Setter ? "setter " : "getter ");
            }
            else if (Proc.Decl is ClassFunctionDecl)
            {
                ss.Append("class method ");
            }

            ss.Append(Proc.Name);
            ss.Append("(");
            for (var i = 0; i < ParamValues.Count; i++)
            {
                // A null value throws when it is rendered.
                ss.Append(ParamValues[i].ToString());
                if ((i + 1) != ParamValues.Count)
                {
                    ss.Append(", ");
                }
            }

            ss.Append(")");
            return ss.ToString();
        }
    }
}
