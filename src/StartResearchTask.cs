/*
 * Task that completes once the research named in info has been started. Activate fills progress if
 * that research is no longer in the Available state. Afterwards, changes of current research fill
 * progress when this research becomes current. They clear it back to zero when it stops being
 * current.
 */
using DrateLix.Utilities;

public class StartResearchTask : Task
{
    protected override float GetUpdatedProgress() 
    {
        return 0;
    }

    public override void Activate()
    {
        base.Activate();

        Research.Manager manager = DependencyResolver.Get<Research.Manager>(true);
        // Any state other than Available counts as started, so research already running or done at
        // activation completes the task at once.
        progress = manager.GetResearch(settings.info).state != Research.State.Available ? settings.count : 0;
    }

    protected override void Subscribe()
    {
        DependencyResolver.Get<Research.Manager>(true).currentResearchChanged += OnUpdateCurrentResearch;
    }

    private void OnUpdateCurrentResearch(Research oldResearch, Research newResearch)
    {
        // The new-research check runs first. Any switch away from this research, including to
        // none, resets progress to zero.
        if (newResearch != null && newResearch.settings.id == settings.info)
        {
            progress = settings.count;
        }
        else if (oldResearch != null && oldResearch.settings.id == settings.info)
        {
            progress = 0;
        }
    }

    protected override void Unsubscribe()
    {
        DependencyResolver.Get<Research.Manager>(true).currentResearchChanged -= OnUpdateCurrentResearch;
    }
}
