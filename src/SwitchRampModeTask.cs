/*
 * Task whose progress is the number of ramps currently set to the schedule mode named in info.
 * Subscribe parses the mode and registers a ramp listener. Each ramp update recounts the ramps
 * from scratch, so progress can fall as well as rise.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using static StatisticsManager;
using System.Collections.Generic;
using UnityEngine;
using XNode;

public class SwitchRampModeTask : Task 
{
    AirlinerParking.ScheduleMode m_targetMode;

    protected override float GetUpdatedProgress() 
    {
        return 0;
    }

    protected override void Subscribe() {
        EnumUtils.TryParse(settings.info, true, out m_targetMode);
        DependencyResolver.Get<StatisticsManager>(true).AddRampListener(OnRampUpdated);
    }

    private void OnRampUpdated(int connected, int total) {
        // Progress is replaced by a fresh count rather than adjusted step by step.
        progress = CountRampsWithMode(m_targetMode);
    }

    private int CountRampsWithMode(AirlinerParking.ScheduleMode mode) {
        int count = 0;
        List<ulong> ids = DependencyResolver.Get<StatisticsManager>(true).allRampsIds;

        System.Exception e = null;
        ulong wrongId = 0;

        foreach (var id in ids) {
            try {

                // Ids with no AirlinerParking actor are skipped and not counted.
                if (!ActorsManager.TryGet<AirlinerParking>(id, out var parking)) {
                    continue;
                }

                if (parking.mode == mode) {
                    count++;
                }
            } catch (System.Exception exc) {
                wrongId = id;
                e = exc;
            }
        }

        if (e != null) {
            Debug.LogError($"exception in CountRampsWithMode, wrongId = {wrongId}, exception {e}");
        }

        return count;
    }

    protected override void Unsubscribe() {
        DependencyResolver.Get<StatisticsManager>(true).RemoveRampListener(OnRampUpdated);
    }
}
