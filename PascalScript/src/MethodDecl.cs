using System.Collections.Generic;

namespace PascalScript
{
    /// <summary>
    /// Declaration of a routine: its result and parameters.
    /// </summary>
    public class MethodDecl
    {
        /// <summary>
        /// Null for a procedure; HasResult tests exactly this.
        /// </summary>
        public ParamDecl Result;
        public readonly List<ParamDecl> Params = new List<ParamDecl>();
        public CallingConvention CallingConvention = CallingConvention.None;

        public bool HasResult => Result != null;
        public bool HasParams => Params.Count != 0;
        public virtual bool IsExternal => false;
        public virtual bool IsExternalFromDLL => false;
        public virtual bool IsClass => false;

        /// <summary>
        /// A parameter without a name is called after its position, e.g. the second one Arg2.
        /// </summary>
        public void AddParam(ParamDecl param)
        {
            // Naming counts every parameter already added, named or not: after A, an unnamed one
            // gets the prefix plus 2. A null param is added unnamed.
            if (param != null && string.IsNullOrEmpty(param.Name))
            {
                param.Name = Consts.AutoArgNamePrefix + (Params.Count + 1);
            }
            Params.Add(param);
        }

        /// <summary>
        /// Only ClassFunctionDecl and ClassPropertyDecl override this; every other declaration gets
        /// null for both.
        /// </summary>
        public virtual void GetClassNames(out string className, out string name)
        {
            className = null;
            name = null;
        }
    }

    public class ExternMethodDecl : MethodDecl
    {
        public override bool IsExternal => true;
    }

    public class DllMethodDecl : ExternMethodDecl
    {
        public string FunctionName;
        public string LibraryName;
        public bool DelayLoad;
        public bool AlternativeSearchPath;
        public bool IsFiles;

        public override bool IsExternalFromDLL => true;
    }

    public class ClassFunctionDecl : ExternMethodDecl
    {
        public string ClassName;
        public string MethodName;

        public override bool IsClass => true;

        public override void GetClassNames(out string className, out string name)
        {
            className = ClassName;
            name = MethodName;
        }
    }

    public class ClassPropertyDecl : ExternMethodDecl
    {
        public string ClassName;
        public string PropertyName;
        /// <summary>
        /// When set, RewriteCall passes the assigned value first, before the parameters.
        /// </summary>
        public bool Setter;

        public override bool IsClass => true;

        public override void GetClassNames(out string className, out string name)
        {
            className = ClassName;
            name = PropertyName;
        }
    }

    public class ClassNilDecl : ExternMethodDecl
    {
        public override bool IsClass => true;
    }

    public class ClassCastDecl : ExternMethodDecl
    {
        public override bool IsClass => true;
    }
}
