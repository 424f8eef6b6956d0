/*
 * Gives access to a list of rooms, a Terminal and a Data object.
 */
using System.Collections.Generic;

namespace DrateLix.Builders.Terminals
{
    public interface IRoomPart
    {
        List<Room> rooms { get; }

        Terminal terminal { get; }

        Data data { get; }
    }
}
