/*
 * Manages the terminal staff. It keeps their entities in the save data's staff list, loads
 * settings and prefabs from fixed paths, hires new officers from settings and fires them. Firing
 * updates statistics, removes the officer from his habitat and applies the settings' destroy
 * rewards; once no staff of that kind remain, it also changes the settings' lockers. LostHabitat
 * rehouses staff whose habitat is gone and fires anyone for whom no habitat with space is left.
 */
using System.Collections.Generic;
using DrateLix.Structures;
using System.Collections;
using System;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using UnityEngine;



namespace DrateLix.Game.Staff
{

	public class TerminalStaffManager : StaffManager<TerminalStaff, TerminalStaff.TerminalStaffEntity>
	{
		static string 	ServiceProviderName = "StaffManager";
 

		public TerminalStaffManager() : base(0) { }


	    protected override void SaveEntities(SaveData saveData, List<TerminalStaff.TerminalStaffEntity> entities)
		{
			saveData.staffEntities = entities;
		}


		protected override List<TerminalStaff.TerminalStaffEntity> GetSavedEntities(SaveData saveData)
		{
			return saveData.staffEntities;
		}


		protected override string GetServiceProviderName()
		{
			return ServiceProviderName;
		}


	    protected override string GetSettingsPath()
	    {
	        return "AirfieldStaff";
	    }


	    protected override string GetPrefabPath()
	    {
	        return "Prefabs/Humans/Staff/";
	    }


        public void FireRandomStaff(string settingsId)
	    {
	        // Fires the first staff in m_objects with this settings id.
	        var staff = m_objects.Find(x => x.settingsId == settingsId);

	        if (staff != null)
	        {
	            FireStaffInternal(staff);
	        }
	        else
	        {
	            Debug.LogError("there is no staff to remove with settings id " + settingsId);
	        }
	    }


        void FireStaffInternal(Staff someStaff)
	    {
	        TerminalStaff staff = someStaff as TerminalStaff;
	        Settings.StaffSettings settings;
	        
	        if (staff != null)
	        {
	            var settingsId = staff.entity.settingsId;

                // A missing or null settings entry stops the firing before anything changes.
                if (!staffSettings.TryGetValue(settingsId, out settings) || settings == null)
	            {
	                Debug.LogError("couldn't find settings for staff " + staff.name);
	                return;
	            }
	            
	            // Statistics are updated first, so StaffCount below gives the count after this
	            // firing.
	            DependencyResolver.Get<StatisticsManager>().FireStaff(settingsId);
            
                if (staff.habitat != null)
                {
                    staff.habitat.Remove(staff);
                }
                else
                {
                    Debug.LogError("staff doesn't have habitat" + staff.name);
                }

                DependencyResolver.Get<Reward.Manager>().ApplyRewardList(settings.rewardsDestroy);
                
                // Lockers change only when the last staff under this settings name has been fired.
                if (DependencyResolver.Get<StatisticsManager>().StaffCount(settings.name) == 0)
                {
                    DependencyResolver.Get<LockManager>().ChangeLockersState(settings.lockers, true);
                }

                DestroyAndRemove(staff);
	            
	        }
	        else
	        {
	            Debug.LogError("not a termninal staff " + someStaff.entity.settingsId);
	        }
	    }

        
	    public void LostHabitat(List<ulong> staffIds)
	    {
	        // The habitat list and scan position are cached across consecutive ids with the same
	        // settings id and reset whenever it changes.
	        string lastSettingsId = string.Empty;
	        List<IHabitat> habitats = null;
	        int firstAvailableIndex = 0;

	        foreach (var id in staffIds)
	        {
	            TerminalStaff staff;
	            if (TryGet(id, out staff))
	            {
	                var settingsId = staff.settingsId;

	                if (settingsId != lastSettingsId)
	                {
	                    habitats = DependencyResolver.Get<ParkingsManager>().GetHabitatsFor(settingsId);
	                    lastSettingsId = settingsId;
	                    firstAvailableIndex = 0;
	                }
                    
	                // firstAvailableIndex moves past each full habitat and, after a successful
	                // add, stays on that habitat so the next staff checks it first. With two
	                // habitats, the first full and the second with one free place, the first staff
	                // lands in the second and the next one finds no space.
	                for (int i = firstAvailableIndex; i < habitats.Count; i++)
	                {
	                    var habitat = habitats[i];

	                    if (habitat.capacity - habitat.spaceOccupied > 0)
	                    {
	                        habitat.Add(staff);
	                        staff.habitat = habitat;
	                        break;
	                    }

	                    firstAvailableIndex++;
	               }

	                // No habitat with space is left, so the staff is fired.
	                if (firstAvailableIndex >= habitats.Count)
	                {
						 FireStaffInternal(staff);
					}

	            }
	            else
	            {
	                Debug.LogError("staff with id " + id +"hasn't been found");
	            }
	        }
	    }

        protected override Transform GetStaffContainer()
        {
            return ObjectsContainer.GetTerminalStaffContainer();
        }


        protected override IEnumerable<FinanceManager.ExpenceCategory> GetExpenceCategories()
        {
            // Staff count only as an expense; GetIncomeCategories returns null, meaning no income.
            yield return FinanceManager.ExpenceCategory.Staff;
        }


        protected override IEnumerable<FinanceManager.IncomeCategory> GetIncomeCategories()
        {
            return null;
        }


	    public override void Loaded(SaveData saveData)
	    {
	        base.Loaded(saveData);
	    }


	    public override bool withdrawAtNightTime
	    {
	        get { return false;  }
	    }


	    public TerminalStaff BuyOfficer(Settings.StaffSettings staffSettings)
	    {
	        // A random entity is created from the chosen settings, then created and registered.
	        var entity = CreateRandomEntity(staffSettings);
	     
	        return CreateAndRegister(entity);
	    }
	}
}
