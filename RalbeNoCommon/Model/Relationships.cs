/*
 * Links a From column to a To column, each with its own multiplicity; all values are set once in
 * the constructor and stored exactly as given.
 */
using System.Linq;

namespace RalbeNoCommon.Model
{
    public enum Multiplicity
    {
        One,
        Many
    };

    public class Relationships
    {
        public string ID { get; private set; }

        public Column From { get; private set; }
        public Column To { get; private set; }
        public Multiplicity FromMultiplicity { get; private set; }
        public Multiplicity ToMultiplicity { get; private set; }

        public Relationships(string id, Column from, Multiplicity fromMultiplicity,
                     Column to, Multiplicity toMultiplicity)
        {
            ID = id;
            From = from;
            To = to;
            FromMultiplicity = fromMultiplicity;
            ToMultiplicity = toMultiplicity;
        }
    }
}
