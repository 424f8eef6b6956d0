/*
 * Spawns and coordinates a team of ramp agents around a loading vehicle. Create places the team at
 * the parking's first ramp-agent spot or at its saved transform. Setup then creates one agent per
 * spot route, divides the working time among them and spreads them over the vehicle's doors.
 * StartWorking activates the agents, and AgentHasDone counts their completions and calls the
 * completion callback once the whole team has finished. Save stores the state, the finished-agent
 * count and each agent's entity, which Setup reads back by route index; Destroy stops the agents
 * and destroys their game objects.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Structures;
using DrateLix.Utilities;
using Newtonsoft.Json;
using DrateLix.Game.Buildings;


namespace DrateLix.Game.Staff
{

    public class RampWorker : GameComponent 
    {
        /// <summary>
        /// Filled by Setup in route order; not serialized, so it is rebuilt on load from the saved
        /// agent entities.
        /// </summary>
        [System.NonSerialized]
      public List<RampAgent>     rampAgents = new List<RampAgent>();
      /// <summary>
      /// Prefabs picked by each route's rampAgentIndexInTeam.
      /// </summary>
      public List<RampAgent>     agentPrefabs;

      IAgentSpotsProvider       m_rampAgentSpots;

      /// <summary>
      /// Total working time given to Setup; ContinueWorking reuses it.
      /// </summary>
      float                     m_duration;
      System.Action<RampWorker>     m_completeCallback;
      State                     m_state;
      /// <summary>
      /// Agents finished in the current run; saved so that a loaded team resumes the count.
      /// </summary>
      int                       m_doneAgents;
      [HideInInspector]
      public AirfieldUniversalCarrier car;
      /// <summary>
      /// Set by the first StopWorking call; every later call returns at once.
      /// </summary>
      bool isStopped = false;

      
      [System.Serializable]      
      public class RampWorkerEntity : TransformEntity
      {
            public State state;
            public int doneAgents;
            public List<RampAgent.RampAgentEntity>	agents = new List<RampAgent.RampAgentEntity>();
      }
      
      public enum State
      {
          Waiting,
          Working,
          Done,
      }
      
      public static RampWorker Create(Actor car, RampAgentSpots rampAgentSpots, RampWorker prefab, TimeSlotParking timeSlot, int duration, RampWorkerEntity teamEntity = null)
      {
          
          var rampTeam = Instantiate(prefab);
          var rampIndex = 0;
         
          if (teamEntity == null)
          {
              // A new team stands at spot index 0 of the parking's RampAgents spots.
              var rot = timeSlot.airlinerParking.spots.GetRotation(AirlinerParkingSpot.Type.RampAgents, rampIndex);
              rampTeam.transform.position = timeSlot.airlinerParking.spots.GetPosition(AirlinerParkingSpot.Type.RampAgents, rampIndex);
              rampTeam.transform.rotation = rot;
          }
          else
          {

              teamEntity.ApplyToTransform(rampTeam.transform);
          }

          // The car is passed as ILoadingVehicle and Setup keeps it as AirfieldUniversalCarrier,
          // whose route and doors the agents use.
          rampTeam.Setup(car as ILoadingVehicle, rampAgentSpots, duration, teamEntity);
          // Sent after Setup, so it also reaches the agents just parented under the team.
          rampTeam.gameObject.BroadcastMessage("InitBroadCast", SendMessageOptions.DontRequireReceiver);
          
          return rampTeam;
      }
      
      public void StartWorking(float duration, System.Action<RampWorker> completeCallback)
      {
          // A team with no agents is done at once, and the callback in the else branch fires
          // immediately.
          if (rampAgents.Count == 0)
          {
              m_state = State.Done;
          }

          if (!isDone())
          {
              var lastState = m_state;
              m_state = State.Working;
           
              m_completeCallback = completeCallback;
              car.route.Scan();
           
              for (int i = 0; i < rampAgents.Count; i++)
              {
                  var agent = rampAgents[i];
                  agent.gameObject.SetActive(true);
               
                  // Agents are started only when the team was Waiting; a team loaded in Working
                  // just has its agents reactivated.
                  if ((lastState == State.Waiting))
                  {
                      agent.StartWorking();
                  }
              }
          }
          else
          {
              if (completeCallback != null)
              {
                  completeCallback(this);
              }
          }
      }
      
      public void ContinueWorking(System.Action<RampWorker> completeCallback)
      {
          StartWorking(m_duration, completeCallback);
      }
      
      
      public void StopWorking()
      {
          if (isStopped) return;
          isStopped = true;
          
          for (int i = 0; i < rampAgents.Count; i++)
          {
              rampAgents[i].StopWorking();
          }
      }

      
      public bool isDone()
      {
          return m_state == State.Done;
      }
      
      
      /// <summary>
      /// Each agent saves itself first. The list follows rampAgents order, which Setup reads back
      /// by route index.
      /// </summary>
      public RampWorkerEntity Save() 
      {
          
          RampWorkerEntity retVal = new RampWorkerEntity();
          retVal.PrepareToSave(transform);
         
          for (int i = 0; i < rampAgents.Count; i++)
          {
              var agent = rampAgents[i];
              agent.PrepareToSave();
              retVal.agents.Add(agent.entity);
          }

          retVal.state = m_state;
          retVal.doneAgents = m_doneAgents;

          return retVal;
      }
      
      
      public void Setup(ILoadingVehicle vehicle, IAgentSpotsProvider rampAgentSpots, float duration, RampWorkerEntity teamEntity)
      {   
          m_state = State.Waiting;         
          car = vehicle as AirfieldUniversalCarrier;
          m_rampAgentSpots = rampAgentSpots;
          m_duration = duration;

          if (teamEntity != null)
          {
              m_state = teamEntity.state;
              m_doneAgents = teamEntity.doneAgents;
          }
          
          // Without spot routes no agents are created, so StartWorking finishes the team at once.
          if (m_rampAgentSpots == null || m_rampAgentSpots.routes == null || rampAgentSpots.routes.Count == 0)
          {
              return;
          }
          
          for (int spotIndex = 0; spotIndex < m_rampAgentSpots.routes.Count; spotIndex++)
          {
              int rampAgentIndex = m_rampAgentSpots.routes[spotIndex].rampAgentIndexInTeam;

              // An index past the prefab count logs a message and skips this route. An index equal
              // to the count logs a warning and ends Setup, so later routes get no agent.
              if (m_rampAgentSpots.routes[spotIndex].rampAgentIndexInTeam > agentPrefabs.Count)
              {
                  Debug.Log("Ramp Agent Team doesn't contain ramp agent with index -> " + rampAgentIndex);
                  continue;
              }

              if (rampAgentIndex >= agentPrefabs.Count)
              {
                  Debug.LogWarning("rampAgentIndex >= agentPrefabs.Count");
                  return;
              }
                  
              var rampAgent = Instantiate(agentPrefabs[rampAgentIndex]);
              rampAgent.transform.SetParent(transform);
              rampAgent.spotsRoute = m_rampAgentSpots.routes[spotIndex].route;
              // Each agent gets 80% of its share of the time: with duration 100 and 4 working
              // spots on its route, 100 / 4 * 0.8 = 20.
              rampAgent.duration = m_duration / m_rampAgentSpots.routes[spotIndex].workingSpotsCount * (0.8f);
              rampAgent.DoneCallback = AgentHasDone;
              rampAgent.route = car.route;
              // Agents are staggered by 0.2 for each full round of doors. With 3 doors, spot 4
              // gets Floor(4 / 3) * 0.2 = 0.2, and for a new team it starts at door 4 % 3 = 1.
              rampAgent.spawnDelay = Mathf.Floor(spotIndex / (float)car.doors.Count) * 0.2f;

              if (teamEntity != null)
              {
                  // The saved team must hold an agent entity for every route index.
                  rampAgent.entity = teamEntity.agents[spotIndex];
                  rampAgent.entity.ApplyToTransform(rampAgent.transform);
              }
              else
              {
                  rampAgent.entity = new RampAgent.RampAgentEntity();
                  rampAgent.transform.position = car.doors[spotIndex % car.doors.Count].position;
              }

              rampAgent.gameObject.BroadcastMessage("InitBroadCast", SendMessageOptions.DontRequireReceiver);
              if (teamEntity != null)
              {
                  // Loaded agents get a second broadcast after their saved entity has been
                  // applied.
                  rampAgent.gameObject.BroadcastMessage("InitAfterLoadingBroadCast", SendMessageOptions.DontRequireReceiver);
              }

              if(teamEntity == null)
              {
                  // Set after the init broadcast and records the door position for a new agent.
                  rampAgent.entity.startPosition = rampAgent.transform.position;
              }
              
              rampAgents.Add(rampAgent);                
          }
      }

      
      void AgentHasDone(RampAgent rampAgent)
      {
          // Finished agents are hidden; Destroy reactivates them before tearing them down.
          rampAgent.gameObject.SetActive(false);
          m_doneAgents++;
          
          // When the count reaches the team size it is reset, and the callback stored by
          // StartWorking runs.
          if (m_doneAgents == rampAgents.Count)
          {
              m_doneAgents = 0;
              m_state = State.Done;
              m_completeCallback(this);
          }               
      }

      protected override void PrepareToDestroy()
      {
          base.PrepareToDestroy();
          Destroy();
      }

      public void Destroy()
      {
          StopWorking();

          for (int i = 0; i < rampAgents.Count; i++)
          {
              var component = rampAgents[i];
              // Reactivated first because Unity does not deliver BroadcastMessage to inactive
              // objects, so agents hidden by AgentHasDone would otherwise miss it.
              component.gameObject.SetActive(true);
              component.BroadcastMessage("PrepareToDestroyBroadCast", SendMessageOptions.DontRequireReceiver);
              Destroy(component.gameObject);
          }

          rampAgents.Clear();
      }
        
    }
}
