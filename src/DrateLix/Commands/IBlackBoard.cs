using System.Collections.Generic;

namespace DrateLix.Commands
{
    /// <summary>
    /// Keeps results of a scenario execution and allows accessing the results.
    /// </summary>
    public interface IBlackBoard
    {
        /// <summary>
        /// Receives the result of an executed command. 
        /// Callback called by the executed command.
        /// </summary>
        /// <param name="freshEntity">The id of the entity created by the executed command.</param>
        void EntityCreated(ulong freshEntity);

        /// <summary>
        /// Receives the result of an executed command.
        /// Callback called by the executed command.
        /// </summary>
        /// <param name="freshEntities">The ids of the entities created by the executed command.</param>
        void EntitiesCreated(List<ulong> freshEntities);
        
        /// <summary>
        /// Returns the id of an entity that has been created by an executed command.
        /// The id is the id of another entity, if the player has modified the entity 
        /// after it has been created. In this case, this call returns the id of the 
        /// entity that is the most recent version of the original entity.
        /// For instance, if the first entity caused undo and redo in a previous executed command, 
        /// this call returns the most recent id of the entity even if the id has changed 
        /// after the player called undo and redo.
        /// </summary>
        /// <param name="entityId">The id of an entity that is a subject of a scenario.</param>
        /// <returns></returns>
        ulong GetUpdatedEntityId(ulong entityId);
    }
}
