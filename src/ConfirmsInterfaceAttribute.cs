/*
 * Field-only Unity property attribute that carries one interface type in its public Interface
 * field.
 */
using System;
using UnityEngine;

#region Value Fields

[AttributeUsage(AttributeTargets.Field)]
public sealed class ConfirmsInterfaceAttribute : PropertyAttribute
{
	public Type Interface;

	public ConfirmsInterfaceAttribute(Type anInterface)
	{
		Interface = anInterface;
	}
}

#endregion
