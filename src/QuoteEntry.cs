/*
 * A timestamped price pair; Clone's shallow copy is independent because every field is a value
 * type or an immutable string.
 */
using System;

namespace fenteTo
{
    public class QuoteEntry
    {
        public DateTime timestamp;
        public string symbol;
        public decimal price;
        public decimal price2;

        internal QuoteEntry Clone()
        {
            return this.MemberwiseClone() as QuoteEntry;
        }
    }
}
