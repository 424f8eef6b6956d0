using DrateLix.Game;
using DrateLix.Utilities;
using Xunit;
using static TestGame;

/// <summary>The flight-turn scenario's airport: a flight whose arriving passengers are not let off still ends its turn.</summary>
public class ScenarioTurnTests
{
    [Fact]
    public void AFlightWhoseInboundPassengersAreCancelledIsDoneOnceItHasTakenOff()
    {
        using var game = new TestGame();
        game.StartGame();
        // With no baggage claim the flight's inbound terminal service is cancelled before the airliner lands.
        ScheduleAtALinkedGate();
        var dispatchers = DependencyResolver.Get<FlightDispatcherManager>(false);
        var flight = dispatchers.Get("AP101");
        Assert.True(StandInPlayer.RunUntil(() => flight.m_terminalInboundService.cancelled, 20000));
        Assert.True(StandInPlayer.RunUntil(() => flight.entity.state == FlightDispatcher.State.WaitingPassengersToLeave || dispatchers.Get("AP101") == null, 60000));
        Assert.Null(dispatchers.Get("AP101"));
        Assert.Empty(game.errors);
    }
}
