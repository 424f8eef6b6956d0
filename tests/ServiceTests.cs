using System;
using System.Collections.Generic;
using System.IO;
using DrateLix.Game;
using DrateLix.Requests;
using DrateLix.Time;
using Xunit;
using State = BaseAirlinerService.State;

/// <summary>Airliner services wired as FlightDispatcher.SetupServices wires them, on the game's time.</summary>
public class ServiceTests
{
    private static readonly DateTime Noon = new DateTime(2030, 1, 1, 12, 0, 0);

    private static TimeManager NewTime()
    {
        var time = new TimeManager(TimeManager.GetDefaultSpeed());
        time.Setup(Noon, 60, 0);
        time.SetTime(Noon, true);
        return time;
    }

    [Fact]
    public void ServiceHoldsWhileATimeOrStateBlockerWaitsAndRunsToDoneOnceTheyResolve()
    {
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager();
        var arrived = bm.CreateBlocker();
        var parking = new SimpleService("Parking", bm);
        var fueling = new SimpleService("Fueling", bm);
        parking.AddBlockerForState(State.Starting, arrived);
        fueling.AddBlockerForState(State.ExecutorsReady, parking.GetStateBlocker(State.Starting));
        fueling.AddTimeBlocker(State.FindExecutors, Noon.AddMinutes(30));
        var fuelingDone = fueling.GetStateBlocker(State.Done);
        parking.Start();
        fueling.Start();
        time.UpdateSeconds(29 * 60);
        Assert.Equal(State.ExecutorsReady, parking.GetState());
        Assert.Equal(State.NotReady, fueling.GetState());

        time.UpdateSeconds(60);
        Assert.Equal(State.ExecutorsAssigned, fueling.GetState());
        Assert.Single(fueling.unresolvedBlockers);

        bm.Complete(arrived);
        Assert.Equal(State.Done, parking.GetState());
        Assert.Equal(State.Done, fueling.GetState());
        Assert.True(fuelingDone.completed);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void CancelCancelsConstrainedServicesAndReleasesThoseWaitingForItsStates()
    {
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager();
        var terminal = new SimpleService("Terminal", bm);
        var boarding = new SimpleService("PaxBoarding", bm);
        var parking = new SimpleService("Parking", bm);
        // As SetupServices: boarding and the terminal cancel each other; Parking finishes after both.
        terminal.AddTimeBlocker(State.Working, Noon.AddMinutes(30));
        boarding.AddBlockerForState(State.FindExecutors, terminal.GetStateBlocker(State.Working));
        boarding.AddCancellingConstraint(terminal.GetCancelledContraint());
        terminal.AddCancellingConstraint(boarding.GetCancelledContraint());
        parking.AddBlockerForState(State.Finishing, terminal.GetStateBlocker(State.Done));
        parking.AddBlockerForState(State.Finishing, boarding.GetStateBlocker(State.Done));
        var boardingDone = boarding.GetStateBlocker(State.Done);
        terminal.Start();
        boarding.Start();
        parking.Start();
        Assert.Equal(State.Working, parking.GetState());

        terminal.Cancel();
        Assert.True(terminal.cancelled);
        Assert.True(boarding.cancelled);
        Assert.Equal(State.NotReady, boarding.GetState());
        Assert.True(boardingDone.cancelled);
        Assert.Equal(State.Done, parking.GetState());
        time.UpdateSeconds(3600);
        Assert.Equal(State.Starting, terminal.GetState());
    }

    [Fact]
    public void SavedAndLoadedServicesKeepTheirStatesAndBlockers()
    {
        using var game = new TestGame();
        var time = NewTime();
        var bm = new BlockersManager("blockersManager");
        var arrived = bm.CreateBlocker();
        var parking = new SimpleService("Parking", bm);
        var hosting = new SimpleService("Hosting", bm);
        parking.AddBlockerForState(State.Starting, arrived);
        hosting.AddBlockerForState(State.ExecutorsReady, parking.GetStateBlocker(State.Starting));
        hosting.AddTimeBlocker(State.Working, Noon.AddMinutes(30));
        parking.Start();
        hosting.Start();

        var save = new SaveData("services", DateTime.Now);
        time.SaveGame(save);
        new SaveDataContainer(bm).SaveGame(save);
        save.pileOfSingles["services"] = new List<FlightDispatcher.ServiceSerializeInfo>
        {
            new FlightDispatcher.ServiceSerializeInfo { serializableName = parking.savableName, entity = parking.Save() },
            new FlightDispatcher.ServiceSerializeInfo { serializableName = hosting.savableName, entity = hosting.Save() },
        };
        string path = Path.Combine(game.folder, "services.save");
        Assert.Equal(SaveDataSystem.SaveResult.Success, SaveDataSystem.SaveAtPath(save, path));

        SceneBuilders.Activate(SceneBuilders.Root("SoundManager", typeof(SoundManager)));
        time = new TimeManager(TimeManager.GetDefaultSpeed());
        var loaded = SaveDataSystem.LoadFromPath(path);
        SoundManager.mainAudio = null;
        time.LoadGame(loaded);
        bm = new BlockersManager("blockersManager");
        new SaveDataContainer(bm).LoadGame(loaded);
        var entities = (List<FlightDispatcher.ServiceSerializeInfo>)loaded.pileOfSingles["services"];
        parking = new SimpleService(entities[0].entity, bm);
        hosting = new SimpleService(entities[1].entity, bm);
        Assert.Equal(State.ExecutorsReady, parking.GetState());
        Assert.Equal(State.ExecutorsAssigned, hosting.GetState());

        bm.CompleteById(arrived.id);
        Assert.Equal(State.Done, parking.GetState());
        Assert.Equal(State.Starting, hosting.GetState());
        time.UpdateSeconds(30 * 60);
        Assert.Equal(State.Done, hosting.GetState());
        Assert.Empty(game.errors);
    }
}
