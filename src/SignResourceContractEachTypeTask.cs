/*
 * Task that tracks signed resource contracts of the contract types listed in info. Subscribe
 * parses that list, takes the job types from ResourceHelper and hooks each job type's
 * contract-change event. A signing of a listed type adds one to progress, and a cancellation of a
 * listed type subtracts one but never goes below zero. Activate sets the goal to settings.count.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Utilities;
using SuppliesManagement;

public class SignResourceContractEachTypeTask : Task {
    private List<JobType> m_jobTypes;
    private List<ContractType> m_contractTypes;

    protected override float GetUpdatedProgress() {
        return 0;
    }

    public override void Activate() {
        base.Activate();
        ChangeGoal(settings.count);
    }

    protected override void Subscribe() {
        m_contractTypes = settings.info.ParseEnumListFromString<ContractType>();
        m_jobTypes = ResourceHelper.types;

        // The handler is hooked on all job types, so a listed contract type is seen whichever job
        // type it belongs to.
        foreach (JobType jobType in m_jobTypes) {
            DependencyResolver.Get<ResourceContractManager>(true).GetData(jobType).contractHasBeenChanged += OnContractChanged;
        }
    }

    private void OnContractChanged(ResourceContract contract, ContractChangeType changeType) {
        switch (changeType) {
            case ContractChangeType.Signed:
                // Each signing counts, so two contracts of one listed type add two.
                if (m_contractTypes.Contains(contract.settings.type)) {
                    progress++;
                }
                break;
            case ContractChangeType.Cancelled:
                // The progress > 0 guard keeps progress at zero or above, for example when more
                // listed contracts are cancelled than signed since subscribing.
                if (m_contractTypes.Contains(contract.settings.type) && progress > 0) {
                    progress--;
                }
                break;
        }
    }

    private int CountContractsWithCertainTypes() {
        int count = 0;
        ResourceContractManager manager = DependencyResolver.Get<ResourceContractManager>(true);

        foreach (ContractType contractType in m_contractTypes) {
            foreach (JobType jobType in m_jobTypes) {
                if (manager.GetData(jobType).signedContracts.Where(x => x.settings.type == contractType).Any()) {
                    ++count;
                    break;
                }
            }
        }

        return count;
    }

    protected override void Unsubscribe() {
        foreach (JobType jobType in m_jobTypes) {
            ResourceContractManager.Data data = DependencyResolver.Get<ResourceContractManager>(true).GetData(jobType);
            // Job types whose data is null are skipped.
            if (data != null) {
                data.contractHasBeenChanged -= OnContractChanged;
            }
        }
    }
}
