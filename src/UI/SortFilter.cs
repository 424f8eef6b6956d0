/*
 * Ties sort buttons and filter views to data by keeping sorters and filters keyed by members of
 * the enum F. The integer keys the views send back are translated into F, the matching sorter or
 * filter is updated, and the update callback is invoked. Apply runs every filter, then each sorter
 * in the order they were last pressed, and returns the result as a new list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace UI
{
    public class SortFilter<T,F> : SortButton.IDelegate, FilterView.IDelegate where F : IComparable
    {
        Action m_needUpdate;

        Dictionary<F, Sort<T, F>> m_allSorters = new Dictionary<F, Sort<T, F>>();
        Dictionary<F, Filter<T, F>> m_allFilters = new Dictionary<F, Filter<T, F>>();


        List<ISequenceChanger<T>> m_appliedSorters = new List<ISequenceChanger<T>>();

        /// <summary>
        /// Maps each enum member's underlying integer to the member; it is built in the
        /// constructor, so F must be an enum type for Enum.GetValues to succeed.
        /// </summary>
        Dictionary<int, F> m_toF = new Dictionary<int, F>();

        public SortFilter( Action needUpdate )
        {
            m_needUpdate = needUpdate;

            foreach( var val in Enum.GetValues( typeof( F ) ) )
            {
                int t = Convert.ToInt32( val );
                m_toF.Add( t, (F)val );
            }
        }

        public void AddSorter<X>( F field, Func<T,X>selector )
        {
            var sorter = CreateSorter( field, selector );
            m_allSorters.Add( field, sorter );
        }

        public void AddSorter( Sort<T,F> sorter )
        {
            m_allSorters.Add( sorter.field, sorter );
        }

        /// <summary>
        /// The default selection is 0 to x-1, so x = 3 starts with values 0, 1 and 2 active; x of
        /// zero or less gives an empty default list.
        /// </summary>
        public void AddFilter( F field, Filter<T,F>.FilterFunction filter, int x )
        {
            List<int> list = new List<int>();
            for( int i = 0; i < x; ++i )
            {
                list.Add( i );
            }
            var f = new Filter<T, F>( field, filter, list );
            m_allFilters.Add( field, f );
        }

        public void AddFilter( Filter<T, F> filter )
        {
            m_allFilters.Add( filter.field, filter );
        }

        public List<T> Apply( List<T> list )
        {
            IEnumerable<T> src = list;
            foreach( var f in m_allFilters.Values )
            {
                src = f.Apply( src );
            }
            // The most recently pressed sorter comes last, so its ordering is applied last and
            // becomes the primary key; because OrderBy is stable, earlier sorters only decide
            // ties.
            foreach( var s in m_appliedSorters )
            {
                src = s.Apply( src );
            }
            return src.ToList();
        }

        Sort<T, F> CreateSorter<X>( F type, Func<T, X> keySelector )
        {
            return new Sort<T, F>(
                type,
                s => { return s.OrderBy( keySelector ); },
                s => { return s.OrderByDescending( keySelector ); }
            );
        }

        void SortChanged(F type)
        {
            if( !m_allSorters.TryGetValue( type, out var sorter ) || sorter == null )
            {
                return;
            }

            sorter.NextState();
            // A sorter for the same field is moved to the end instead of being listed twice; a
            // sorter that has returned to NoSort stays listed but leaves the sequence unchanged.
            int t = m_appliedSorters.FindIndex( s => ( s is Sort<T, F> ) && ( ( s as Sort<T, F> ).field.CompareTo( sorter.field ) == 0 ) );
            if( t >= 0 )
            {
                m_appliedSorters.RemoveAt( t );
            }
            m_appliedSorters.Add( sorter );
            m_needUpdate?.Invoke();
        }

        void FilterChanged(F type, int val)
        {
            if( !m_allFilters.TryGetValue( type, out var filter ) )
            {
                Debug.LogError( "failed to find filter for type " + type?.ToString() );
                return;
            }

            filter.ChangeValue( val );
            m_needUpdate?.Invoke();
        }

        void FilterReset(F type, bool isOn )
        {
            if( !m_allFilters.TryGetValue( type, out var filter ) )
            {
                Debug.LogError( "failed to find filter for type " + type?.ToString() );
                return;
            }

            filter.Set( isOn );
            m_needUpdate?.Invoke();
        }


        public Type enumType
        {
            get
            {
                return typeof( F );
            }
        }

        public void SortingPressed( int val )
        {
            // The dictionary indexer throws if val is not the integer value of a member of F.
            SortChanged( m_toF[val] );
        }

        public SortButton.State GetState( int val )
        {
            // Throws if no sorter was registered for that field.
            return m_allSorters[m_toF[val]].state;
        }

        public void FilterPressed( int cat, int val )
        {
            FilterChanged( m_toF[cat], val );
        }

        public void FilterReset( int val )
        {
            // Switching a filter off empties its selection, and switching it on restores the
            // defaults.
            FilterReset( m_toF[val], false );
        }

        public void FilterSet( int val )
        {
            FilterReset( m_toF[val], true );
        }

        public bool GetState( int cat, int val )
        {
            if( !m_allFilters.TryGetValue( m_toF[cat], out var filter ) )
            {
                return false;
            }
            return filter.IsActive( val );
        }
    }
}
