/*
 * Two tests, each starting a funded game with a terminal room, an office and a staff room, then
 * hiring terminal staff by command and moving game time on with console waits. The first puts a
 * check-in officer in the staff room, saves and loads, checks that his room link and position come
 * back, then fires him and checks that the room's crowd has dropped his place. The second fires a
 * border officer at his post and checks that the next one hired becomes the check point's only
 * staff.
 */
using System.Linq;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using UnityEngine;
using Xunit;
using static TestGame;

/// <summary>Faults found in the terminal staff's and the passenger console's commands.</summary>
public class StaffFaultTests
{
    [Fact]
    public void AnOfficerRestingInTheStaffRoomLoadsBack()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Terminal(-640, -160, -580, -60);
        // Hiring is refused until an office exists (PassengerTests' first case checks that
        // refusal), so the office must be placed before the hire.
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        Assert.NotEqual(0ul, Place("StaffRoom", new Vector3(-620, 0, -80)));
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("CheckInOfficer")));
        StandInPlayer.Type("wait 0.00:30 20");
        var room = Object.FindObjectOfType<StaffRoom>().transform.position;
        // No check-in desk is placed, so the officer has no post here; within 3 m of the staff
        // room means he has gone there to rest.
        Assert.True(StandInPlayer.RunUntil(() => Vector3.Distance(Object.FindObjectOfType<CheckInControlOfficer>().transform.position, room) < 3, 6000));
        // Saving only once the console is ready lets the typed wait finish first, so the save
        // holds him already resting.
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 6000));
        // The staff room's crowd holds his place in the save; loading reads it back once the room has its places again.
        StandInPlayer.Type("save rest");
        StandInPlayer.Type("load rest");
        StandInLoop.Run(30);
        // The officer is looked up again because loading builds the scene's objects anew; the
        // room's old position is still compared, since the room is placed at the same spot.
        var officer = Object.FindObjectOfType<CheckInControlOfficer>();
        Assert.Equal(Object.FindObjectOfType<StaffRoom>().entity.id, officer.entity.staffRoomId);
        Assert.True(Vector3.Distance(officer.transform.position, room) < 3);
        // Fired there, he gives up his place in the room.
        StandInPlayer.Type("tfire CheckInOfficer");
        StandInLoop.Run(2);
        Assert.Null(Object.FindObjectOfType<CheckInControlOfficer>());
        // The id is read from the reloaded officer before firing; false means the crowd no longer
        // holds any place for him.
        Assert.False(Object.FindObjectOfType<BaggageClaimCrowd>().GetPersonPosition(officer.entity.id, out _));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void AFiredOfficersPostIsTakenByTheNextHired()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Terminal(-640, -160, -580, -60);
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        Place("BorderControl", new Vector3(-610, 0, -120));
        Assert.NotEqual(0ul, Place("StaffRoom", new Vector3(-620, 0, -80)));
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("BorderOfficer")));
        StandInPlayer.Type("wait 0.00:30 20");
        var check = Object.FindObjectOfType<CheckPointBorderControl>();
        // Exactly one staff entity means the first officer has reached and taken his post before
        // he is fired.
        Assert.True(StandInPlayer.RunUntil(() => check.entity.staffEntities.Count == 1, 3000));
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 6000));
        // Fired at his post, he leaves it and his request, which the next hired officer takes.
        StandInPlayer.Type("tfire BorderOfficer");
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("BorderOfficer")));
        StandInPlayer.Type("wait 0.00:30 20");
        var hired = Object.FindObjectOfType<BorderControlOfficer>();
        // SequenceEqual demands that the list holds the new officer alone, so a stale entry left
        // by the fired one would also fail.
        Assert.True(StandInPlayer.RunUntil(() => check.entity.staffEntities.SequenceEqual(new[] { hired.entity }), 3000));
        Assert.Empty(game.errors);
    }
}
