/*
 * Describes one parameter or result by type, name and access kind; ShallowCopy duplicates these
 * fields, and the copy refers to the same PSType object.
 */
using System;

namespace PascalScript {
    public class ParamDecl
    {
        public PSType Type;
        public string Name;

        public ParamAccessType AccessType;

        public ParamDecl(ParamAccessType accessType)
        {
            this.AccessType = accessType;
        }

        public ParamDecl ShallowCopy()
        {
            return (ParamDecl)MemberwiseClone();
        }
    }
}
