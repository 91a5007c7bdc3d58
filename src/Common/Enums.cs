namespace veldania.med.vbecs.Common
{
    /// <summary>
    /// Task status of an ordered test. Each value is the code stored in TaskStatusCode.
    /// </summary>
    public enum TaskStatus
    {
        Resulted = 'R'
    }

    /// <summary>
    /// The function that last updated a record, stored in LastUpdateFunctionId.
    /// </summary>
    public enum UpdateFunction
    {
        HL7Task,
        Construct_and_Send_VBECS_BPS_Message
    }

    /// <summary>
    /// Status of a pending test row, stored in PendingTestStatusId.
    /// </summary>
    public enum PendingTestStatus
    {
        Pending = 1
    }

    /// <summary>
    /// The test panel that an instrument result message carries.
    /// </summary>
    public enum BloodTestPanelName
    {
        CrossMatch,
        ABORh,
        DAT,
        AntibodyID,
        AntigenTyping,
        TAS,
        PatientABORh
    }

    /// <summary>
    /// HL7 interfaces, named as in the interface settings table.
    /// </summary>
    public enum InterfaceName
    {
        BCE_COTS
    }

    /// <summary>
    /// Status of a message on the message log, stored in MessageStatusCode.
    /// </summary>
    public enum MessageStatus
    {
        Ready_To_Send
    }

    /// <summary>
    /// Blood product dispense status sent in BPX-2.
    /// </summary>
    public enum HL7BPDispenseStatus
    {
        None,
        Completed,
        InProgress
    }
}
