/*
 * Calendar observer told of day changes, and of year changes with the old and new year.
 */
using UnityEngine;

public interface ITimeObserver
{
    void DayChanged();
    void YearChanged(int oldYear, int newYear);
}
