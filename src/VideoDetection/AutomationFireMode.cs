namespace VideoDetection
{
    public enum AutomationFireMode
    {
        /// <summary>
        /// Undefined is first, so it is value 0 and the default of an unassigned field.
        /// </summary>
        Undefined,
        RunOn,
        End
    }
}
