/*
 * Task that completes when the research named in info is finished. Activate fills progress to
 * settings.count if that research is already done. After that, a change of current research from
 * this one to none also fills it.
 */
using DrateLix.Utilities;

public class FinishResearchTask : Task
{
    protected override float GetUpdatedProgress() 
    {
        return 0;
    }

    public override void Activate()
    {
        base.Activate();

        Research.Manager manager = DependencyResolver.Get<Research.Manager>(true);
        progress = manager.GetResearch(settings.info).state == Research.State.Done ? settings.count : 0;
    }

    protected override void Subscribe()
    {
        DependencyResolver.Get<Research.Manager>(true).currentResearchChanged += OnUpdateCurrentResearch;
    }

    private void OnUpdateCurrentResearch(Research oldResearch, Research newResearch)
    {
        // Only a change from this research to no research counts. Switching from it to another
        // research leaves progress unchanged.
        if (oldResearch != null && newResearch == null && oldResearch.settings.id == settings.info)
        {
            progress = settings.count;
        }
    }

    protected override void Unsubscribe()
    {
        DependencyResolver.Get<Research.Manager>(true).currentResearchChanged -= OnUpdateCurrentResearch;
    }
}
