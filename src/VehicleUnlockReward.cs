/*
 * Unlock reward that reuses FeatureUnlockReward's behavior unchanged and adds no logic of its own.
 */
using DrateLix.Utilities;

public class VehicleUnlockReward : FeatureUnlockReward {}
