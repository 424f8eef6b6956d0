/*
 * Job kinds marked with the JobType and EnumValues attributes; Invalid has value 0, so
 * default(RegularJobs) is Invalid.
 */
using EnumsAndArrays;
using DrateLix.Game.Staff;

[JobType]
[EnumValues]
public enum RegularJobs
{
    Invalid,
    TransferPassengers,
    TransferLuggage,
    TransferULD,
    TransferFuel,
    TransferCatering,
    HostingPassengers,
    HostingLuggage,
    HostingULD,
    RampService,
    Maintenance,
    TransferCargo,
    TransferMail,
    TransferWater,
    TransferWaste,
    CleaningService,
    Office
}
