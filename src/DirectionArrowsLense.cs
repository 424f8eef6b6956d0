/*
 * Shows the animated direction arrows found on the provided game objects and hides them on
 * deactivation. Each arrow whose TryShow returns true is recorded in a list, and deactivation
 * hides every recorded arrow and empties the list.
 */
using DrateLix;
using DrateLix.Builders;
using DrateLix.Lenses;
using System.Collections.Generic;
using UnityEngine;

public class DirectionArrowsLense : BaseLense<IGameObjectInfo>
{
    List<AnimatedDirectionArrow> m_directionArrows = new List<AnimatedDirectionArrow>();

    public DirectionArrowsLense(IDataProvider<IGameObjectInfo> dataProvider, Transform lenseObjectsContainer = null) : base(dataProvider, lenseObjectsContainer)
    {
    }

    public override void Deactivate()
    {
        if (!activated)
            return;
        base.Deactivate();
        HideDirectionArrows();
    }

    protected override void Activate(IList<IGameObjectInfo> objects)
    {
        DisplayDirectionArrows(objects);
    }
    protected override void Update(IList<IGameObjectInfo> objects)
    {
        DisplayDirectionArrows(objects);
    }

    void HideDirectionArrows()
    {

        for (int i = 0; i < m_directionArrows.Count; i++)
        {
            var arrow = m_directionArrows[i];

            // Destroyed arrows compare equal to null in Unity, so they are skipped rather than
            // hidden.
            if (arrow == null)
                continue;

            arrow.Hide();
        }
        m_directionArrows.Clear();
    }

    void DisplayDirectionArrows(IList<IGameObjectInfo> gameObjectInfos)
    {
        for (int i = 0; i < gameObjectInfos.Count; i++)
        {
            var gameObjectInfo = gameObjectInfos[i];
            // A null gameObject yields a null array through the null-conditional, so that info is
            // skipped.
            var directionArrows = gameObjectInfo.gameObject?.GetComponents<AnimatedDirectionArrow>();


            if (directionArrows != null)
            {
                foreach (var arrow in directionArrows)
                {
                    if (arrow.TryShow())
                    {
                        m_directionArrows.Add(arrow);
                    }
                }
            }
        }

    }

}
