/*
 * Holds per-vehicle tuning for attaching to an airliner, including ladder and platform height
 * ranges, distance limits and attach directions per loading mode, and drives the vehicle's
 * Animator from them. SetupPlatformHeight turns the ladder animation position into a normalized
 * platform height, and Reset snaps the bridge and siege animations to their off states at once.
 */
using UnityEngine;

public class AttachableUnit : MonoBehaviour
{
	/// <summary>
	/// Bit flags, so directions can be combined; AnySide is LeftSide | RightSide (12).
	/// </summary>
	public enum AttachDirection
	{
		Unknown = 0,
		Front = 1 << 0,
		Rear = 1 << 1,
		LeftSide = 1 << 2,
		RightSide = 1 << 3,
		Top = 1 << 4,
		AnySide = LeftSide | RightSide
	}

	public float minLadderHeight;
	public float maxLadderHeight;
	public float ladderAnimationDurationMultiplier;
	public float minDistanceToAirliner;
	public float maxDistanceToAirliner;
	public float xOffsetToAttachPoint;
	public float minPlatformHeight;
	public float maxPlatformHeight;
	[EnumFlag("Attaching setup")]
	public ActionAttaching.Setup m_attachingSetup;
	public AttachDirection m_loadingAttachDirection;
	public AttachDirection m_unloadingAttachDirection;
	public Animator animator;

	public ActionAttaching.Setup attachSetup => m_attachingSetup;
	/// <summary>
	/// Detaching uses the same setup with the Reversed flag added.
	/// </summary>
	public ActionAttaching.Setup detachSetup => attachSetup | ActionAttaching.Setup.Reversed;

	/// <summary>
	/// Example: ladder range 1 to 5 with state 0.5 gives height 3; platform range 2 to 6 then gives
	/// Height (3 - 2) / 4 = 0.25.
	/// </summary>
	public void SetupPlatformHeight()
	{
		float lpState = animator.GetFloat("LadderPositionState");
		float height = ((minLadderHeight + (lpState * (maxLadderHeight - minLadderHeight))));
		animator.SetFloat("Height", (height - minPlatformHeight) / (maxPlatformHeight - minPlatformHeight));
	}

	void Start()
	{
	}

	public void Reset()
	{
		float oldSpeed = animator.speed;
		// The huge speed makes each single Update finish the played state at once; the old speed
		// is restored afterwards.
		animator.speed = float.MaxValue;
		animator.SetFloat("LadderPositionState", 0);
		if ((m_attachingSetup & ActionAttaching.Setup.NeedBridge) != 0)
		{
			animator.Play("Bridge_Off");
			animator.Update(Time.deltaTime);
		}

		if ((m_attachingSetup & ActionAttaching.Setup.NeedSiege) != 0)
		{
			animator.Play("Siege_Off");
			animator.Update(Time.deltaTime);
		}

		animator.speed = oldSpeed;
	}

}
