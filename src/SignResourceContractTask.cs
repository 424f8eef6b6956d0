/*
 * Task that tracks resource contracts for the service types listed in info. Subscribe maps each
 * service type to its job type and hooks that job type's contract-change event. It also seeds
 * progress with the total contract count across those job types. Afterwards each signing adds one
 * and each cancellation subtracts one.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using SuppliesManagement;
using UI;

public class SignResourceContractTask : Task
{
    private List<JobType> m_jobTypes;

    protected override float GetUpdatedProgress() 
    {
        return 0;
    }

    protected override void Subscribe()
    {
        List<CombinedServiceType> serviceTypes = settings.info.ParseEnumListFromString<CombinedServiceType>();
        // Two service types that map to the same job type make that job type appear twice, so it
        // is subscribed and counted twice.
        m_jobTypes = serviceTypes.ConvertAll(x => ResourceHelper.jobTypeByCombinedServiceType[x]);
        int contractCount = 0;

        foreach (JobType jobType in m_jobTypes)
        {
            ResourceContractManager.Data data = DependencyResolver.Get<ResourceContractManager>(true).GetData(jobType);
            data.contractHasBeenChanged += OnContractChanged;
            // For example, two job types holding three and one contracts start progress at 4.
            contractCount += data.contracts.Count;
        }

        progress = contractCount;
    }

    private void OnContractChanged(ResourceContract contract, ContractChangeType changeType)
    {
        // Any contract signed or cancelled on a hooked job type counts, whatever its contract
        // type, and progress has no floor at zero.
        switch (changeType)
        {
            case ContractChangeType.Signed:
                progress++;
                break;
            case ContractChangeType.Cancelled:
                progress--;
                break;
        }
    }

    protected override void Unsubscribe()
    {
        foreach (JobType jobType in m_jobTypes)
        {
            ResourceContractManager.Data data = DependencyResolver.Get<ResourceContractManager>(true).GetData(jobType);
            if (data != null)
            {
                data.contractHasBeenChanged -= OnContractChanged;
            }
        }
    }
}
