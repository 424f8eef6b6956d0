/*
 * Placeholder task type that never progresses. Subscribing or unsubscribing only logs an error
 * naming the concrete type.
 */
using SuppliesManagement;
using DrateLix.Utilities;
using UnityEngine;

public class ObsoleteTask : Task 
{
    protected override float GetUpdatedProgress() 
    {
        return 0;
    }

    protected override void Subscribe() 
    {
        Debug.LogError($"this type of task is not supported {GetType()}");
    }

    protected override void Unsubscribe() 
    {
        Debug.LogError($"this type of task is not supported {GetType()}");
    }
}
