namespace GenericUnits
{
    /// <summary>
    /// The kinds of unit, in the order they are imported. Each name is a subfolder of a units folder.
    /// </summary>
    public enum UnitType
    {
        UDT,
        TagTable,
        Code
    }
}
