/*
 * Unboxes an int or long operand, such as a decoded jump destination, into an int; a long is
 * narrowed by a plain cast.
 */
using System;

namespace PascalScript {
    public static class Helpers {
        public static int OpToAddr(object op) {
            if (op is int) {
                return (int)op;
            }
            if (op is long) {
                return (int)(long)op;
            }
            throw new NotImplementedException();
        }
    }
}
