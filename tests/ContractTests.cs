/*
 * Exercises ContractsManager in a fresh game that the Start helper starts before returning the
 * manager. The first test sends refused sign commands: one for a contract of a locked tier, and
 * one for a contract that lacks a stand and a runway. Neither may change the contract's state, the
 * unscheduled flights or the balance. The second test follows an on-demand flight that is offered,
 * dismissed and offered again, then withdrawn when its contract is cancelled, which costs exactly
 * the cancel penalty.
 */
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;
using static TestGame;
using Sign = ContractsManager.SignableState;

/// <summary>Airline contracts and on-demand flights in a new Normal game, through the commands the windows send.</summary>
public class ContractTests
{
    private static ContractsManager Start(TestGame game)
    {
        game.StartGame();
        return DependencyResolver.Get<ContractsManager>(false);
    }

    [Fact]
    public void ContractOfALockedTierOrWithoutStandAndRunwayIsRefused()
    {
        using var game = new TestGame();
        var contracts = Start(game);
        var finance = DependencyResolver.Get<FinanceManager>(false);
        float balance = finance.playerBalance;

        // CheckCommand reports why the command is blocked without running it; the blocker's
        // description names the refused contract.
        Assert.False(DependencyResolver.Get<CommandManager>(false).CheckCommand(new SignContractCommand("AP_Tier1", null), out var blocker));
        Assert.Contains("AP_Tier1", blocker.description);
        // Run, from TestGame, executes the command and returns false when it is refused, so the
        // contract stays tierBlocked.
        Assert.False(Run(new SignContractCommand("AP_Tier1", null)));
        Assert.Equal(Contract.State.tierBlocked, contracts.FindContractById("AP_Tier1").state);

        var info = contracts.GetAdditionalInfo("AP_Daily");
        // Masking keeps only the three flags under test, so other reasons that may also be set do
        // not break the check.
        Assert.Equal(Sign.proposed | Sign.NoRamp | Sign.NoRunway, info.signableState & (Sign.proposed | Sign.NoRamp | Sign.NoRunway));
        Assert.False(Run(new SignContractCommand("AP_Daily", null)));
        Assert.Equal(Contract.State.proposed, contracts.FindContractById("AP_Daily").state);
        Assert.Empty(contracts.unscheduledFlights);
        Assert.Equal(balance, finance.playerBalance);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void OnDemandFlightIsOfferedDailyDismissedAndWithdrawnWhenItsContractIsCancelled()
    {
        using var game = new TestGame();
        var contracts = Start(game);
        var finance = DependencyResolver.Get<FinanceManager>(false);
        var mail = contracts.FindContractById("AP_Mail");
        // AP_Mail is already signed in a new game, so its flight AP201 can be offered without the
        // player signing anything.
        Assert.Equal(Contract.State.signed, mail.state);

        StandInPlayer.Type("wait 2.00:00 2000");
        Assert.True(StandInPlayer.RunUntil(() => contracts.IsPending("AP201"), 3000));
        Assert.True(Run(new DismissFlightCommand("AP201")));
        Assert.False(contracts.IsPending("AP201"));

        // Dismissing drops only the current offer; the flight is offered again on a later day.
        Assert.True(StandInPlayer.RunUntil(() => contracts.IsPending("AP201"), 3000));
        float balance = finance.playerBalance;
        Assert.True(Run(new CancelContractCommand("AP_Mail")));
        Assert.False(contracts.IsPending("AP201"));
        // The airline signs its on-demand contracts again at once (AirlinesManager), so only the offer and the penalty tell.
        Assert.Equal(balance - mail.contractCancelPenalty, finance.playerBalance, 2);
        Assert.Empty(game.errors);
    }
}
