namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineWcfContracts.Models
{
    /// <summary>
    /// State of the project opened in a SoMachineBasic application
    /// </summary>
    public enum ProjectState
    {
        Saved,
        Dirty
    }
}
