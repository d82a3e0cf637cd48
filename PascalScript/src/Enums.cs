namespace PascalScript
{
    /// <summary>
    /// Base type codes of the type table; Named is the bit that marks a type with an export name.
    /// </summary>
    public enum TypeCode : byte
    {
        U8 = 1,
        S8 = 2,
        U16 = 3,
        S16 = 4,
        U32 = 5,
        S32 = 6,
        Single = 7,
        Double = 8,
        Extended = 9,
        String = 10,
        Record = 11,
        Array = 12,
        Pointer = 13,
        PChar = 14,
        Variant = 16,
        S64 = 17,
        Char = 18,
        WideString = 19,
        WideChar = 20,
        ProcPtr = 21,
        StaticArray = 22,
        Set = 23,
        Currency = 24,
        Class = 25,
        Interface = 26,
        UnicodeString = 28,
        Named = 0x80,
    }

    /// <summary>
    /// Opcodes of the byte code; Label is no opcode but marks a jump target in decompiled code.
    /// </summary>
    public enum CommandType
    {
        Assign = 0,
        Calculate = 1,
        Push = 2,
        PushVar = 3,
        Pop = 4,
        Call = 5,
        Goto = 6,
        ConditionalGoto = 7,
        ConditionalNotGoto = 8,
        Return = 9,
        PushType = 11,
        Compare = 12,
        CallVar = 13,
        SetPointer = 14,
        BooleanNot = 15,
        VarMinus = 16,
        SetFlag = 17,
        FlagGoto = 18,
        PushExceptionHandler = 19,
        PopExceptionHandler = 20,
        IntegerNot = 21,
        SetStackPointerToCopy = 22,
        Inc = 23,
        Dec = 24,
        PopAndGoto = 25,
        PopTwiceAndGoto = 26,
        Nop = 255,
        Label = 256,
    }

    public enum CalculateType : byte
    {
        Add = 0,
        Subtract = 1,
        Multiple = 2,
        Divide = 3,
        Modulo = 4,
        ShiftLeft = 5,
        ShiftRight = 6,
        And = 7,
        Or = 8,
        Xor = 9,
    }

    public enum CompareType : byte
    {
        GreaterEqual = 0,
        LessEqual = 1,
        Greater = 2,
        Less = 3,
        NotEqual = 4,
        Equal = 5,
    }

    public enum PopExceptionHandlerType : byte
    {
    }

    public enum ParamAccessType
    {
        In,
        Out,
        InOut,
    }

    /// <summary>
    /// Calling conventions at their byte values; None is every declaration that is not a DLL import.
    /// </summary>
    public enum CallingConvention
    {
        None = -1,
        Register = 0,
        Pascal = 1,
        Cdecl = 2,
        Stdcall = 3,
        Safecall = 4,
    }
}
