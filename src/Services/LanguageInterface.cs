namespace Services
{
    /// <summary>
    /// Members take implicit values 0 to 3 in declaration order, so reordering changes any stored
    /// numeric value.
    /// </summary>
    public enum LanguageInterface
    {
        Ukranian,
        English,
        Russian,
        Azerbaijani,
    }
}
