using System.Collections.Generic;

namespace GenericUnits.CodeImporters
{
    public abstract class GenericResolver
    {
        /// <summary>
        /// Names the units that the unit in filePath needs imported before it.
        /// </summary>
        public abstract List<string> ResolveImplementation(string filePath, string sclFilePath, UnitType type);
    }
}
