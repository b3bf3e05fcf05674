using System;
using System.IO;

//This function parses an inf file looking for the "device" section, then
//creates an arraylist of devices from the file. 
public class INFutil
{
	//States.  "Start" - initial.  "Manufacturer" - head of manufacturer found.  "Models" - models section.
	private enum InfStates { Start, Manufacturer, Models }

    /// <summary> Obtain the Manufacturer from the INF file, and the various devices it can be applied to.  </summary>
    public static bool ModelsFromInf(string filename, ref string sManufacturer, System.Collections.ArrayList saModels)
    {
        // The reader is closed in finally on every exit path, including the early return when a
        // new section starts after the models.
        System.IO.StreamReader sr = null;
        string s = null;

        try
        {
            System.IO.Stream inffile = null;
            inffile = System.IO.File.OpenRead(filename);
            sr = new System.IO.StreamReader(inffile, System.Text.Encoding.ASCII);

            InfStates state = InfStates.Start;

            sManufacturer = "";

            // Three-state scan: find [Manufacturer], take its first entry as the manufacturer
            // name, find the section headed by that name, then collect quoted model names until
            // the next section.
            while (true)
            {
                s = sr.ReadLine();
                if (s == null)
                    break;
                else
                {
                    // Lines of one character or fewer and lines starting with ';' are skipped, so
                    // an INF comment never changes state.
                    if (s.Length > 1 && s.Substring(0, 1) != ";")
                    {
                        if (state == InfStates.Manufacturer)
                        {
                            // Only the first entry after [Manufacturer] is used. "Acme=Acme" gives
                            // "ACME"; with no '=', the whole line is upper-cased.
                            if (sManufacturer == "") //then check to see if chars follow '='
                            {
                                int i = s.IndexOf("=");
                                // If the value after '=' has leading spaces or extra
                                // comma-separated fields, they stay in the name and the later
                                // section match will fail.
                                if (i > 0)
                                    sManufacturer = s.Substring(i + 1).ToUpper();
                                else
                                    sManufacturer = s.ToUpper();
                            }
                            else if (s.ToUpper().IndexOf("[" + sManufacturer + "]") >= 0)
                            {
                                state = InfStates.Models;
                            }
                        }
                        else if (state == InfStates.Start && s.ToUpper().IndexOf("[MANUFACTURER]") >= 0)
                        {
                            state = InfStates.Manufacturer;
                        }
                        else if (state == InfStates.Models)
                        {
                            // Safe because lines shorter than two characters were already skipped.
                            string tag = s.Substring(0, 1);
                            if (tag == "[")
                            {
                                //stop processing if we hit a new section
                                return true; 
                            }
                            else if (tag == "\"")
                            {
                                //we only care about the first quote section, the model display name
                                int iE = s.IndexOf("\"", 2);
                                // The search for the closing quote starts at index 2, so a quote
                                // at index 1 (an empty name) is not taken as the end. With
                                // "\"LaserX 500\",..." iE is 11, and the result is LaserX 500.
                                if (iE > 0)
                                {
                                    saModels.Add(s.Substring(1, iE - 1));
                                }
                            }
                        }
                    }
                }
            }

            // Reaching end of file without finding the sections still returns true, with an empty
            // manufacturer or no models added.
            return true;
        }
        catch
        {
            // Any failure (missing file, read error, null argument) is reported only as false.
            // Models added before the error stay in the list.
            return false;
        }
        finally
        {
            if (sr != null)
                sr.Close();
        }
    }

}
