/*
 * Power-of-two schedule kinds with no zero member, so default(ScheduleType) matches no named
 * value.
 */
using UnityEngine;

namespace Settings
{
	public enum ScheduleType
	{
		Signable = 1,
		OnDemand = 2,
		FixedRamp = 4
	}
}
