/*
 * Collects the names a block calls by scanning its exported XML line by line for CallInfo elements
 * with a Name attribute. Each name is kept once, in first-seen order. A read error is reported,
 * and whatever was gathered so far is returned.
 */
using GenericUnits;
using GenericUnits.CodeImporters;
using GenericUnits.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace V13SP1Importer
{
    class Resolver : GenericResolver
    {
        public override List<string> ResolveImplementation(string filePath, string sclFilePath, UnitType type)
        {
            // read file and get the api calls
            StreamReader file = null;
            List<string> toReturn = new List<string>();

            try
            {
                file = new StreamReader(File.OpenRead(filePath));
                string line = "";

                while ((line = file.ReadLine()) != null)
                {
                    // Both markers must be on the same line; an element split across lines is not
                    // detected.
                    if (line.Contains("<CallInfo") && line.Contains("Name=\""))
                    {
                        // 6 is the length of Name=" so, for example, <CallInfo Name="FC_Motor"
                        // BlockType="FC"> yields FC_Motor.
                        int startPosition = line.IndexOf("Name=\"") + 6;
                        string fcName = line.Substring(startPosition, line.IndexOf("\"", startPosition) - startPosition);
                        if (!toReturn.Contains(fcName))
                        {
                            toReturn.Add(fcName);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                OutputFormatter.OutputException(e);
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }
            return toReturn;
        }

    }
}
