using System;
using System.Collections.Generic;

public interface ITransferableObjectsProvider<T>
{
    /// <summary>
    /// type defaults to All.
    /// </summary>
    List<T> GetTransferableObjects(ulong flightDataId, TransferableObjectType type = TransferableObjectType.All);
    T GetTransferableObject(ulong transferableObjectId);
}

/// <summary>
/// NotManagable is 0, so an unassigned value of this type reads as NotManagable.
/// </summary>
public enum TransferableObjectType
{
    /// <summary>
    /// Object is not managable
    /// </summary>
    NotManagable,
    /// <summary>
    /// Object is managable
    /// </summary>
    Luggage,
    Cargo,
    Mail,
    All
}
