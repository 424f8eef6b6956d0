/*
 * Base for staff working inside the terminal. It routes them over terminal-staff path nodes and
 * moves them with a HumanMover, whose speed comes from a fixed coefficient for both new and loaded
 * staff. It also adds a human-sized capsule collider and answers the clickable-object queries used
 * for highlighting, info panels and tooltips.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DrateLix.Utilities;
using DrateLix.Game.Actions;
using Pathfinding;
using DrateLix.Time;
using DrateLix.Structures;
using DrateLix.Game.Buildings;
using UnityEngine;

namespace DrateLix.Game.Staff
{

	
	public abstract class TerminalStaff : Staff, IClickableObject
	{
	    public override PathNode.Mask mask => PathNode.Mask.TerminalStaff;


	    [Serializable]
		public class TerminalStaffEntity : StaffEntity
		{
			public TerminalStaffEntity(string prefabName, string settingsId) : base(prefabName, settingsId) { }
		}


		/// <summary>
		/// Created in Awake and destroyed in OnDestroy, so it lives as long as the component.
		/// </summary>
		protected HumanMover 	m_humanMover;
    	
		const float m_walkAnimCoeff = 20f;

	    public TerminalStaffEntity 	entity 
        { 
            get => GetEntity      <TerminalStaffEntity>(); 
            set => m_entity = value;     
        }		
		

		protected override void Awake()
		{
			base.Awake();
			m_humanMover = new HumanMover(this);
		}


		protected override void Start()
		{
			base.Start();

			// With centre 1.0 and height 1.897, the capsule spans from about 0.05 to 1.95 above
			// the object's origin, with radius 0.5.
			var capsuleCollider					= gameObject.AddComponent<CapsuleCollider>();
			capsuleCollider.center			= new Vector3(0.0f, 1.0f, 0f);
			capsuleCollider.radius			= 0.50f;
			capsuleCollider.height				= 1.897f;
		}


		protected override void OnDestroy()
		{
			base.OnDestroy();
			m_humanMover.Destroy();
		}


		protected override void SetupAsNew()
		{
			base.SetupAsNew();
			m_humanMover.SetupSpeed(m_walkAnimCoeff);
		}


		protected override void SetupFromSave()
		{
			base.SetupFromSave();
			m_humanMover.SetupSpeed(m_walkAnimCoeff);
		}


        #region clickable
        public List<HighlightData> highlightDatas
        {
            get
            {
                // One highlight entry per child mesh, with its current world matrix, built anew on
                // every read.
                var meshes = gameObject.GetComponentsInChildren<MeshFilter>();
                var datas = new List<HighlightData>();
                foreach( var mesh in meshes )
                    datas.Add(new HighlightData(mesh.mesh, mesh.transform.localToWorldMatrix));
                return datas;
            }
        }


        public void Highlight(bool highlight)
        { 

        }


        public ObjectInfoPanelData GetObjectInfoData()
        {
            return ObjectInfoPanelDataCreator.CreateForStaff(this);
        }


        public void DidEndEditing() { }


        public string GetWindowName()
        { 
            return "StaffWindow";
        }
        

        public string GetToolTipMessage(out bool isSettingsId)
        {
            // Returns the settings id as the tooltip and flags it, so the caller can treat it as
            // one.
            isSettingsId = true;
            return entity.settingsId;
        }


        public ObjectPickingTool.SelectionPriority selectionPriority
        {
            get;
        } = ObjectPickingTool.SelectionPriority.TerminalStaff;
        #endregion
    }


}
