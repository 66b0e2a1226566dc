/*
 * Loads named text settings from an XML file into a static name-to-value dictionary, then serves
 * them by name or copies them into a type's public properties by reflection. LoadParameters must
 * run first: until it succeeds, IsLoaded stays false and GetValue returns null for every name, so
 * FillParameters sets nothing. FillParameters looks up each property by its own name, converts the
 * text with ObjectFromString, and assigns the result. Errors are logged and swallowed rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Fenvilia.Convergence.Logging;
using System.Xml;

namespace BRARITIA.Utils
{
    public class ParameterManager
    {
        const string XML_PARAMETERS = "Parameters";

        /// <summary>
        /// Keys are the values of each param element's name attribute and values are that element's
        /// inner text; the dictionary is static, so one file serves the whole process.
        /// </summary>
        static Dictionary<string, string> ParametersList = new Dictionary<string, string>();

        const string XML_PARAM = "param";
        const string XML_NAME = "name";

        /// <summary>
        /// Set only after a load completes, so a failed load can be retried and a successful one is
        /// never repeated.
        /// </summary>
        static bool IsLoaded = false;

        public static void LoadParameters(string fileName)
        {
            try
            {
                // A second call after a successful load returns without reading anything, even
                // when a different file name is passed.
                if (!IsLoaded)
                {
                    // Clearing matters after a failed attempt, which may have left some entries
                    // behind.
                    ParametersList.Clear();

                    XmlDocument doc;
                    doc = new XmlDocument();
                    // With no resolver, external entities and DTDs referenced by the file are not
                    // fetched.
                    doc.XmlResolver = null;
                    doc.Load(fileName);

                    // Matches param elements at any depth, not only direct children of the root.
                    XmlNodeList elemList = doc.GetElementsByTagName(XML_PARAM);

                    foreach (XmlNode elem in elemList)
                    {
                        // A repeated name makes Add throw and a param without a name attribute
                        // throws on the null lookup; both end the load in the catch block with
                        // IsLoaded still false.
                        ParametersList.Add(elem.Attributes[XML_NAME].InnerText, elem.InnerText);
                    }

                    LogManager.WriteLine("[ParametersManager::LoadParameters] Parameter List Loaded Successfully");
                    IsLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so callers cannot tell a failed load from a good
                // one except through later null results from GetValue.
                LogManager.WriteLine("[ParametersManager::LoadParameters] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null in three cases: not loaded, name absent, or an exception such as a null
        /// name; a stored empty string is returned as an empty string.
        /// </summary>
        public static string GetValue(string ParameterName)
        {
            try
            {
                string ReturnVal;
                if (IsLoaded)
                {
                    if (ParametersList.TryGetValue(ParameterName, out ReturnVal))
                    {
                        LogManager.WriteLine("[ParametersManager::GetValue] Parameter Retreived: " + ParameterName + "=" + ReturnVal);
                        return ReturnVal;
                    }
                    else
                    {
                        LogManager.WriteLine("[ParametersManager::GetValue] error on TryGetValue() Parameter Name:" + ParameterName);
                        return null;

                    }
                }
                else
                {
                    LogManager.WriteLine("[ParametersManager::GetValue] Parameters File not loaded ");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[ParametersManager::GetValue] Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each public property whose name matches a loaded parameter is converted and assigned;
        /// properties with no matching parameter are skipped silently.
        /// </summary>
        public static void FillParameters(Type parameterClassType)
        {
            LogManager.WriteLine("[ParametersManager::FillParameters]Filling Parameters for: " + parameterClassType.Name);
            int numPropety = 0;
            int numPropetyInitialized = 0;

            string strPropertyValue;
            object tempProperty = null;
            // GetProperties with no flags returns public instance and static properties.
            PropertyInfo[] theProperties = parameterClassType.GetProperties();
            foreach (PropertyInfo aProp in theProperties)
            {
                numPropety++;
                // Get Parameter from XML
                strPropertyValue = GetValue(aProp.Name);

                if (strPropertyValue != null)
                {
                    // The target object is a new instance from Activator.CreateInstance, which
                    // needs a public parameterless constructor; for a static property reflection
                    // ignores the target. A failed conversion or assignment is logged and the loop
                    // moves on to the next property.
                    try
                    {
                        //Cast to property type
                        tempProperty = ObjectFromString(aProp.PropertyType, strPropertyValue);
                        //Set Value
                        aProp.SetValue(Activator.CreateInstance(parameterClassType), tempProperty, null);
                        numPropetyInitialized++;
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLine("[ParametersManager::FillParameters]" + parameterClassType.Name + " Exception during setting of:" + aProp.Name + " Exception: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Converts by exact type match; nullable and enum types match no branch and yield null.
        /// </summary>
        private static object ObjectFromString(Type typeOfObject, string str)
        {
            object retval = null;

            if (typeOfObject == typeof(byte))
            {
                retval = byte.Parse(str);
            }
            else if (typeOfObject == typeof(sbyte))
            {
                retval = sbyte.Parse(str);
            }
            else if (typeOfObject == typeof(int))
            {
                retval = int.Parse(str);
            }
            else if (typeOfObject == typeof(short))
            {
                retval = short.Parse(str);
            }
            else if (typeOfObject == typeof(long))
            {
                retval = long.Parse(str);
            }
            else if (typeOfObject == typeof(uint))
            {
                retval = uint.Parse(str);
            }
            else if (typeOfObject == typeof(ushort))
            {
                retval = ushort.Parse(str);
            }
            else if (typeOfObject == typeof(ulong))
            {
                retval = ulong.Parse(str);
            }
            else if (typeOfObject == typeof(decimal))
            {
                retval = decimal.Parse(str);
            }
            else if (typeOfObject == typeof(float))
            {
                // The numeric Parse calls use the current culture, so "3.5" gives 3.5 only where
                // '.' is the decimal separator.
                retval = float.Parse(str);
            }
            else if (typeOfObject == typeof(double))
            {
                retval = double.Parse(str);
            }
            else if (typeOfObject == typeof(bool))
            {
                // bool.Parse accepts "true" or "false" in any letter case and throws on anything
                // else, such as "1".
                retval = bool.Parse(str);
            }
            else if (typeOfObject == typeof(char))
            {
                // Only the first character is kept; an empty string throws
                // IndexOutOfRangeException.
                retval = str[0];
            }
            else if (typeOfObject == typeof(string))
            {
                retval = str;
            }
            // Stays null for any type not listed above.
            return retval;
        }
    }
}
