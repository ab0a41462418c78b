/*
 * State records form an SQLite table keyed by id, and the static states list holds them in memory
 * for lookups. Get indexes the list by position, not by the id column, so Get(5) returns
 * states[5]; an out-of-range index returns the first entry. GetFromName compares short or long
 * names case-insensitively and also falls back to the first entry.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolroNia.Models
{
    public class State
    {
        public static List<State> states = new List<State>();

        [PrimaryKey]
        public int id { get; set; }

        public string name { get; set; }

        public string longName { get; set; }

        public static List<string> GetListAsString()
        {
            var list = new List<string>();
            foreach (State state in states)
            {
                list.Add(state.name);
            }
            return list;
        }

        public static State Get(int id)
        {
            if (id >= 0 && id < states.Count)
            {
                return states[id];
            }
            return states[0];
        }

        public static State GetFromName(string name)
        {
            foreach (State state in states)
            {
                if (state != null)
                {
                    if (state.name.ToLower() == name.ToLower() || state.longName.ToLower() == name.ToLower())
                    {
                        return state;
                    }
                }
            }
            return states[0];
        }
    }
}
