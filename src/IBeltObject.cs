/*
 * An object that can place itself on a belt under a given parent and toggle its visibility.
 */
using UnityEngine;

public interface IBeltObject
{
    void PlaceSelfOnBelt(Transform parent);
    void Show(bool show);
}
