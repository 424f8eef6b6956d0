/*
 * Point that lists the passenger need types it satisfies, with a quality per type, plus profit and
 * rating.
 */
using System.Collections.Generic;

public interface ISatisfyingPoint
{
    string presetType { get; }

    List<PassengerNeed.Type> satisfactionTypes { get; }

    float GetSatisfactionQuality(PassengerNeed.Type type);

    float profit { get; }

    float rating { get; }
}
