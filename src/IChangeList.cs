/*
 * Undo and redo list with total and active counts, apply and decline calls, and a
 * ListChangedEvent.
 */
using System;

public interface IChangeList
{
    int total { get; }
    int active { get; }
    void Undo();
    void Do();
    void Apply();
    void Decline();
    event EventHandler ListChangedEvent;
}
