/// <summary>
/// A view that displays a given Contract.
/// </summary>
public interface IContractView
{
    void ShowContract(Contract contract);
}
