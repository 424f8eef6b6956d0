/*
 * A target that construction objects are placed onto. It checks input for an object, optionally in
 * strict mode, accepts the object, decides which collisions to ignore, and applies or discards its
 * last changes. It also receives objects and sets up an object editor.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IConstructionTarget
{
    List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict = false);
    void AcceptInput(IConstructionObject constructionObject);
    bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget);
    void DiscardLastChanges();
    void ApplyLastChanges();
    void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor);
    void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager);
    ShapeLayer GetShapeLayer();
}
