/*
 * Ties an actor's movement events to its animator. The constructor subscribes; starting sets the
 * "Walk" bool, stopping or finishing clears it, and OnDestroy unsubscribes. Each handler does
 * nothing when the actor has no animator.
 */
using UnityEngine;

public class HumanMover : DrateLix.Object
{
	private MovableActor m_actor;

	public HumanMover(MovableActor actor)
	{
		m_actor = actor;
		Subscribe();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		Unsubscribe();
	}

	private void Subscribe()
	{
		m_actor.MovementHasStartedEvent += MovementHasStartedEvent;
		m_actor.MovementHasStoppedEvent += MovementHasStoppedEvent;
		m_actor.MovementHasFinishedEvent += MovementHasFinishedEvent;
		m_actor.HasBeenMovedEvent += HasBeenMovedEvent;
	}

	private void Unsubscribe()
	{
		m_actor.MovementHasStartedEvent -= MovementHasStartedEvent;
		m_actor.MovementHasStoppedEvent -= MovementHasStoppedEvent;
		m_actor.MovementHasFinishedEvent -= MovementHasFinishedEvent;
		m_actor.HasBeenMovedEvent -= HasBeenMovedEvent;
	}

	private void MovementHasStartedEvent()
	{
		if (m_actor.animator == null)
			return;
		m_actor.animator.SetBool("Walk", true);
	}

	private void MovementHasStoppedEvent()
	{
		if (m_actor.animator == null)
			return;
		m_actor.animator.SetBool("Walk", false);
	}

	private void MovementHasFinishedEvent()
	{
		if (m_actor.animator == null)
			return;
		m_actor.animator.SetBool("Walk", false);
	}

	private void HasBeenMovedEvent(float distance)
	{
	}

	public void SetupSpeed(float speedCoeff)
	{
		if (m_actor.animator == null)
			return;
		// Scales the walk animation with the actor's speed; for example, speed 2 and coefficient
		// 1.5 set WalkSpeed to 3.
		m_actor.animator.SetFloat("WalkSpeed", m_actor.speed * speedCoeff);
	}
}
