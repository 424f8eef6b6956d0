/*
 * Checkpoint officer for security checks: it subscribes only to RequestSecurityCheckOfficer and
 * takes its work node from the CheckPointSecurityCheck by the request's taskType.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DrateLix.Utilities;
using DrateLix.Time;
using DrateLix.Game.Actions;
using DrateLix.Requests;

namespace DrateLix.Game.Staff
{
	public class SecurityCheckOfficer : CheckPointControlOfficer
	{
		[Serializable]
		public class SecurityCheckOfficerEntity : CheckPointControlOfficerEntity
		{
			public SecurityCheckOfficerEntity(string prefabName, string staffName) : base(prefabName, staffName) {}
		}


		protected new SecurityCheckOfficerEntity entity => GetEntity<SecurityCheckOfficerEntity>();


		public override List<Type> GetSubscribedRequestTypes()
		{
			return new List<Type>
			{	
				typeof(RequestSecurityCheckOfficer),
			
			};
		}


		/// <summary>
		/// Faces along the work node's forward direction rather than toward a verification node.
		/// The casts require a security-check request on a CheckPointSecurityCheck.
		/// </summary>
		protected override Vector3 GetLookVector()
		{
			var type = ((RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity)request.entity).taskType;
			var verificationNode = ((CheckPointSecurityCheck)request.checkPoint).GetWorkNode(type);
			return verificationNode.transform.forward; 
		}


		/// <summary>
		/// Uses the same node as GetLookVector, so the officer faces along the node he stands on.
		/// </summary>
		protected override Pathfinding.PathNode GetWorkNode()
		{
			var type = ((RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity)request.entity).taskType;
			var workNode = ((CheckPointSecurityCheck)request.checkPoint).GetWorkNode(type);

	       return workNode.pathNode; 
		}
	}

	
}
