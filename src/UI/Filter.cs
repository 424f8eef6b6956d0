/*
 * Keeps a set of selected integer values for one field and narrows a sequence to the items a
 * caller-supplied predicate accepts for that set. The selection starts as a copy of the defaults
 * and can be toggled one value at a time, cleared, or restored. Apply returns the sequence
 * untouched whenever the selection holds as many values as the defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace UI
{
    public class Filter<T,U> : ISequenceChanger<T>
    {
        public U field { get; private set; }
        public delegate bool FilterFunction(T o, List<int> v);
        FilterFunction m_filter;

        List<int> m_values = new List<int>();
        List<int> m_defaultValues = new List<int>();

        public Filter(U field, FilterFunction function, List<int> defaultValues)
        {
            this.field = field;
            m_filter = function;
            m_defaultValues = defaultValues;
            m_values = new List<int>( m_defaultValues );
        }

        public void Set( bool isOn )
        {
            if( isOn )
            {
                Debug.Log( "set is on" );
                m_values = new List<int>( m_defaultValues );
            }
            else
            {
                Debug.Log( "set is off" );
                m_values = new List<int>();
            }
        }

        public void ChangeValue( int v )
        {
            // Toggles v: it is removed when present and added otherwise, so pressing the same
            // value twice returns the selection to where it was.
            if( !m_values.Remove( v ) )
            {
                m_values.Add( v );
            }
        }

        public bool IsActive( int v )
        {
            return m_values.Contains( v );
        }

        public IEnumerable<T> Apply( IEnumerable<T> source )
        {
            if( m_values.Count == m_defaultValues.Count )
            {
                return source;
            }
            return source.Where( c => m_filter( c, m_values ) );
        }
    }
}
