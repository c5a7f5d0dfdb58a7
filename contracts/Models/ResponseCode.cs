namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    /// <summary>
    /// Code of an operation response. A result is built before its code is set, so the default
    /// value is Error, never Success.
    /// </summary>
    public enum ResponseCode
    {
        Error,
        Success,
        OperationPending,
        OperationAccepted,
        OperationFailed,
        SoMachineOneNotFound,
        MachineExpertBasicNotFound,
        SoMachineBasicNotFound,
        ProjectAlreadyOpened,
        NotCompatibleSoMachineBasic,
        MaximumNumberOfSoMachineBasicLaunchReached,
        MachineExpertBasicFailToStart,
        SavingNotExecutedForAll,
        ClosingNotExecutedForAll
    }
}
