/*
 * Builds a chain of named conditions and evaluates it against a set of names that are present.
 * Create starts the chain with an Or link. Or and And append a link at the tail and return the
 * head, so calls can be chained. Eval walks the links from left to right and folds each membership
 * test into a running boolean, with no precedence between And and Or.
 */
using System.Collections.Generic;

namespace DrateLix.Requests
{
    public class Rule
    {
        public enum Type
        {
            Or,
            And
        }
        
        string m_name;

        Type m_type;

        Rule m_next;

        public static Rule Create(string name)
        {
            return new Rule(name, Type.Or);
        }

        Rule(string name, Type type)
        {
            m_type = type;
            m_name = name;
            m_next = null;
        }

        /// <summary>
        /// Each append walks the whole chain to reach its tail, so its cost grows with the chain's
        /// length.
        /// </summary>
        public Rule Or(string name)
        {
            var newRuleResult = new Rule(name, Type.Or);
            var rule = this;
            while (rule.m_next != null)
            {
                rule = rule.m_next;
            }
            
            rule.m_next = newRuleResult;
            return this;
        }
    
        public Rule And(string name)
        {
            var newRuleResult = new Rule(name, Type.And);
            var rule = this;
            while (rule.m_next != null)
            {
                rule = rule.m_next;
            }

            rule.m_next = newRuleResult;
            return this;
        }

        public bool Eval(HashSet<string> data)
        {
            // The walk starts from false, so the head's Or link yields just whether its own name
            // is in the set.
            return Eval(data, false);
        }

        /// <summary>
        /// Example: for Rule.Create("a").Or("b").And("c") and the set {"b"}, the value goes from
        /// false, to false after a, to true after b, to false after c, so the result is false.
        /// </summary>
        bool Eval(HashSet<string> data, bool accumulate = true)
        {
            var containsData = data.Contains(m_name);
            if (m_type == Type.Or)
            {
                accumulate = accumulate | containsData;
            }
            else
            {
                accumulate = accumulate & containsData;
            }

            if (m_next == null)
            {
                return accumulate;
            }

            return m_next.Eval(data, accumulate);
        }
    }
}
