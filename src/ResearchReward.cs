/*
 * Reward that forces the research named in info to finish and always reports success.
 */
using DrateLix.Utilities;

public class ResearchReward : Reward 
{
    public override bool Apply()
    {
        string researchName = m_settings.info;

        DependencyResolver.Get<Research.Manager>(true).ForceResearchFinish(researchName);
        return true;
    }
}
