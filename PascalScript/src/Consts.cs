/*
 * Holds constants and shared settings used across the program, such as the main procedure name,
 * build numbers, a header signature, stack address bases, the string encoding and prefixes for
 * generated names.
 */
using System;
using System.Text;

namespace PascalScript
{
    public static class Consts
    {
        /// <summary>
        /// PSMethod.IsMain compares method names against this without regard to case.
        /// </summary>
        public const string PSMainProcName = "!MAIN";
        public const string PSMainProcNameOrg = "Main Proc";
        public const int PSLowBuildSupport = 12;
        /// <summary>
        /// Static arrays carry a start offset only from this build on.
        /// </summary>
        public const int PSCurrentBuildNo = 23;
        public const string PSCurrentversion = "1.31";
        public const int PSValidHeader = 0x53504649;
        /// <summary>
        /// Addresses at or above this base refer to stack slots rather than global variables.
        /// </summary>
        public const int PSAddrStackStart = 0x60000000;
        public const int PSAddrNegativeStackStart = 0x40000000;
        /// <summary>
        /// These are mutable static fields rather than constants, so assigning one changes the
        /// value for all code that reads it afterwards.
        /// </summary>
        public static Encoding StringEncoding = Encoding.UTF8;
        public static string AutoProcNamePrefix = "Proc";
        public static string AutoFuncNamePrefix = "Func";
        public static string AutoArgNamePrefix = "Arg";
        public static string AutoVarNamePrefix = "Var";
        public static string ResultName = "Result";
    }
}
