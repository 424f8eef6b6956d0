/*
 * Holds the two image layers of a group's bar icon: background and foreground.
 */
using UnityEngine;
using UnityEngine.UI;

public class NotificationBarIcon : MonoBehaviour
{
	public Image background;
	public Image foreground;
}
