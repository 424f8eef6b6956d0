/*
 * Checks where hired terminal officers go: to a check point's post while it asks for staff, and to
 * the staff room when idle. Each test places an office and check points, hires officers with
 * HireTerminalStaffCommand, and polls their positions and action types with RunUntil. A post
 * counts as taken only when the officer is BusyOnWorkPoint, is that post's sole staff entity, and
 * stands within 1 unit of its work node. Resting means being within 3 units of the staff room. The
 * last test shows that, with no staff room, an idle officer stays Free where he was hired.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;

/// <summary>Terminal staff (L9): officers take the posts their check points ask for and rest in the staff room.</summary>
public class TerminalStaffTests
{
    [Fact]
    public void AnOfficerRestsThenStaffsTheDeskWhileCheckInIsOpenThenTheGate()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 10000000");
        Assert.NotEqual(0ul, Place("Office", new Vector3(-1150, 0, 1350)));
        // Each tuple names a building with its position and rotation. The flight's check-in and
        // gate sessions decide which post asks for the officer.
        ScheduleAtALinkedGate(("Entrance", new Vector3(-1285, 0, 1335), 0), ("CheckInDesk", new Vector3(-1270, 0, 1345), 0), ("SecurityCheck", new Vector3(-1250, 0, 1355), 90), ("StaffRoom", new Vector3(-1240, 0, 1362), 0));
        Assert.True(Run(new HireTerminalStaffCommand("CheckInOfficer")));
        var desk = Object.FindObjectOfType<CheckPointCheckIn>();
        var gate = Object.FindObjectOfType<CheckPointGate>();
        var room = Object.FindObjectOfType<StaffRoom>().transform.position;
        StandInLoop.Run(2);
        var officer = Object.FindObjectOfType<CheckInControlOfficer>();
        System.Func<CheckPointStaff, bool> atPost = post => officer.entity.actionType == CheckPointControlOfficer.ActionType.BusyOnWorkPoint && post.entity.staffEntities.SequenceEqual(new[] { officer.entity })
            && Vector3.Distance(officer.transform.position, post.staffWorkNode.transform.position) < 1;
        // Idle, the officer rests in the staff room; while the flight's check-in is open he staffs the desk, and while
        // its gate is open, the gate.
        Assert.True(StandInPlayer.RunUntil(() => Vector3.Distance(officer.transform.position, room) < 3, 6000));
        // A non-null desk session marks check-in as open.
        Assert.True(StandInPlayer.RunUntil(() => desk.entity.session != null, 20000));
        Assert.True(StandInPlayer.RunUntil(() => atPost(desk), 6000));
        // When check-in closes, the desk lets him go.
        Assert.True(StandInPlayer.RunUntil(() => desk.entity.session == null, 20000));
        // The desk's staff list is emptied as soon as its session closes, before the officer
        // reaches the gate.
        Assert.Empty(desk.entity.staffEntities);
        Assert.True(StandInPlayer.RunUntil(() => atPost(gate), 20000));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void ABorderOfficerTakesTheBoothsPostUntilTheBoothIsStopped()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        Terminal(-640, -160, -580, -60);
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        ulong booth = Place("BorderControl", new Vector3(-610, 0, -120));
        Assert.NotEqual(0ul, Place("StaffRoom", new Vector3(-620, 0, -80)));
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("BorderOfficer")));
        Assert.True(Run(new HireTerminalStaffCommand("BorderOfficer")));
        // Half an hour of game time passes before the check point and officers are read.
        StandInPlayer.Type("wait 0.00:30 20");
        var check = Object.FindObjectOfType<CheckPointBorderControl>();
        var room = Object.FindObjectOfType<StaffRoom>().transform.position;
        var officers = Object.FindObjectsOfType<BorderControlOfficer>();
        // The booth's one post is taken; the other officer rests.
        Assert.True(StandInPlayer.RunUntil(() => check.entity.staffEntities.Count == 1 && officers.Any(o => Vector3.Distance(o.transform.position, room) < 3), 3000));
        // Exactly one officer is BusyOnWorkPoint, matching the booth's single staff entity.
        Assert.Single(officers, o => o.entity.actionType == CheckPointControlOfficer.ActionType.BusyOnWorkPoint);
        // Stopped, the booth lets its officer go, and he rests too.
        Assert.True(Run(new ChangeBuildingStateCommand(booth, ChangeBuildingStateCommand.State.Stop)));
        Assert.True(StandInPlayer.RunUntil(() => officers.All(o => Vector3.Distance(o.transform.position, room) < 3), 3000));
        // Stopping the booth also empties its staff list.
        Assert.Empty(check.entity.staffEntities);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void WithoutAStaffRoomAnIdleOfficerStaysWhereHeIs()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1000000");
        // An office is placed but no staff room, so the officer has nowhere to rest.
        Assert.NotEqual(0ul, Place("Office", new Vector3(-300, 0, 300)));
        StandInLoop.Run(2);
        Assert.True(Run(new HireTerminalStaffCommand("CheckInOfficer")));
        StandInLoop.Run(2);
        var officer = Object.FindObjectOfType<CheckInControlOfficer>();
        var position = officer.transform.position;
        StandInLoop.Run(300);
        Assert.Equal(CheckPointControlOfficer.ActionType.Free, officer.entity.actionType);
        // After 300 loop runs he is still Free and at exactly the position where he was hired.
        Assert.Equal(position, officer.transform.position);
        Assert.Empty(game.errors);
    }
}
