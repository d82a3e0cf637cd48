/*
 * Holds a string or character constant with its type code and renders it as Pascal source,
 * switching between quoted runs and #N codes as the characters require.
 */
using System.Text;

namespace PascalScript
{
    /// <summary>
    /// A string or character constant of the byte code.
    /// </summary>
    public class PSStringLiteral
    {
        public readonly string Value;
        public readonly TypeCode Code;

        public PSStringLiteral(string value, TypeCode code)
        {
            this.Value = value;
            this.Code = code;
        }

        /// <summary>
        /// The value as a Pascal literal: quoted, with inner quotes doubled and control characters
        /// written as #N, e.g. 'a'#13#10'b'.
        /// </summary>
        public string PrintableValue
        {
            get
            {
                var ss = new StringBuilder();
                var quoted = false;
                foreach (var ch in Value)
                {
                    // Any character below space closes an open quote and becomes its decimal code,
                    // so "a\r" gives 'a'#13.
                    if (ch < ' ')
                    {
                        if (quoted)
                        {
                            ss.Append('\'');
                            quoted = false;
                        }
                        ss.Append('#').Append((int)ch);
                        continue;
                    }
                    if (!quoted)
                    {
                        ss.Append('\'');
                        quoted = true;
                    }
                    // A quote inside a run is doubled, so it's becomes 'it''s'.
                    if (ch == '\'')
                    {
                        ss.Append('\'');
                    }
                    ss.Append(ch);
                }
                // Closes a run still open at the end of the value.
                if (quoted)
                {
                    ss.Append('\'');
                }
                // An empty value appends nothing, so it prints as '' rather than as an empty
                // string.
                return ss.Length == 0 ? "''" : ss.ToString();
            }
        }

        public override string ToString()
        {
            return PrintableValue;
        }
    }
}
