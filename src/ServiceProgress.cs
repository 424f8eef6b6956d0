/*
 * Tracks a requested amount split into a pending part, which callers claim, and a delivered part,
 * which raises AmountChanged whenever it grows.
 */
using System;

[Serializable]
public class ServiceProgress
{
    public float requestedValue;
    public float pendingValueAmount;
    public float deliveredValueAmount;

    [NonSerialized]
    public Action AmountChanged;

    public ServiceProgress(float requestedValue)
    {
        this.requestedValue = requestedValue;
        pendingValueAmount = requestedValue;
    }

    public virtual float ObtainPartOfPendingAmount(float amount)
    {
        float currentPending = pendingValueAmount;
        // Claims are clamped: with 5 pending, a request of 8 returns 5; a leftover below 0.01 is
        // snapped to 0 so IsAvailable turns false.
        if (currentPending - amount < 0)
        {
            amount = currentPending;
        }
        pendingValueAmount -= amount;
        if (Math.Abs(pendingValueAmount) < 0.01f)
        {
            pendingValueAmount = 0;
        }
        return amount;
    }

    public void AddDeliveredValue(float value)
    {
        deliveredValueAmount += value;
        AmountChanged?.Invoke();
    }

    public bool IsAvailable()
    {
        return pendingValueAmount > 0;
    }
}
