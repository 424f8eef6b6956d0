/*
 * Passes each configured trailer and its two offsets to a TrailersAgentPart during Awake, so the
 * trailers are attached before other setup runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrailersAgentPartSetup : MonoBehaviour
{
    [SerializeField]
    private TrailersAgentPart m_trailersAgentPart;

    [System.Serializable]
    private struct TrailerAgentPartSetup
    {
        public GameObject trailerPart;
        public float connectPointOffset;
        public float rotationPointOffset;
    }

    [SerializeField]
    private List<TrailerAgentPartSetup> m_trailers;

    private void Awake()
    {
        // Each call appends, so list order sets the order of trailers behind the truck.
        foreach(TrailerAgentPartSetup trailerSetup in m_trailers)
        {
            m_trailersAgentPart.AddTrailer(trailerSetup.trailerPart, trailerSetup.connectPointOffset, trailerSetup.rotationPointOffset);
        }
    }
}
