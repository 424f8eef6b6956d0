/*
 * Plays the attached Animation every five seconds indefinitely; each coroutine round starts the
 * next one.
 */
using UnityEngine;
using System.Collections;

public class ObjectivesButtonAnimation : MonoBehaviour
{

    Animation m_animation;

    void Start()
    {
        m_animation = GetComponent<Animation>();

        StartCoroutine(PlayAnimation());
    }

    IEnumerator PlayAnimation()
    {
        m_animation.Play();
        yield return new WaitForSeconds(5f);
        StartCoroutine(PlayAnimation());
    }
}
