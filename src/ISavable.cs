/*
 * Save contract with Create, Save to a GlobalEntity, Load from one, a separate Loaded callback,
 * and a behaviour policy.
 */
using System;
using Classes.Core;

public interface ISavable
{
	string savableName { get; }

	void Create();

    GlobalEntity Save();
    void         Load(GlobalEntity savedEntity);

    void Loaded( GlobalEntity savedEntity );

    ISavableBehaviorPolicy behaviorPolicy { get; }
}

/// <summary>
/// Bit flags: Default means no flag is set, and Recreatable is bit 0.
/// </summary>
[Flags]
public enum ISavableBehaviorPolicy
{
    Default = 0,
    Recreatable = 1
}
