/*
 * Lists the five resource transfer job types and maps each one to and from its
 * CombinedServiceType. The two dictionaries are inverses of each other, so a new resource must be
 * added to the list and to both maps. All three are public mutable static fields.
 */
using System.Collections.Generic;
using DrateLix.Attributes;

namespace SuppliesManagement
{
    public static class ResourceHelper
	{
		public static List<JobType> types = new List<JobType>
		{
			RegularJobs.TransferFuel, 
			RegularJobs.TransferMail, 
			RegularJobs.TransferCargo,
			RegularJobs.TransferWater,
			RegularJobs.TransferWaste
		};

		/// <summary>
		/// Job type to service type, e.g. TransferFuel to Fuel.
		/// </summary>
		public static Dictionary<JobType, CombinedServiceType> combineServiceTypesByJobType = new Dictionary<JobType, CombinedServiceType>
		{
			{
				RegularJobs.TransferFuel,
				CombinedServiceType.Fuel
			},
			{
				RegularJobs.TransferMail,
				CombinedServiceType.Mail
			},
			{
				RegularJobs.TransferCargo,
				CombinedServiceType.Cargo
			},
			{
				RegularJobs.TransferWater,
				CombinedServiceType.Water
			},
			{
				RegularJobs.TransferWaste,
				CombinedServiceType.Waste
			}
		};

		/// <summary>
		/// The reverse lookup of combineServiceTypesByJobType; every pair appears in both
		/// directions.
		/// </summary>
		public static Dictionary<CombinedServiceType, JobType> jobTypeByCombinedServiceType = new Dictionary<CombinedServiceType, JobType>
		{
			{ CombinedServiceType.Fuel, RegularJobs.TransferFuel },
			{ CombinedServiceType.Mail, RegularJobs.TransferMail },
			{ CombinedServiceType.Cargo, RegularJobs.TransferCargo},
			{ CombinedServiceType.Water, RegularJobs.TransferWater},
			{ CombinedServiceType.Waste, RegularJobs.TransferWaste}
		};
	}
}
