/*
 * Uses reflection to collect CAN signal objects from a loaded assembly. ReadAssembly picks a
 * module by name and walks its types, reading static properties whose type name matches name2. It
 * keeps only the signals listed in POTRMessageMap.RequestedSignals, wrapping each in a MySignal
 * with a display name and a Type.Property key. MySignal is the plain record returned to callers.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Collections.ObjectModel;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.CanReflection
{
    public class MySignal
    {
        public string name;
        public string nomeSegnale;
        public Signal signal;
        public double val;
        public MySignal()
        {
            // val starts at double.MaxValue; nothing in this file changes it.
            val = double.MaxValue;
        }
    };

    class DinamicMap
    {
        public Collection<MySignal> ReadAssembly(string nameDll, string nameModule, string startWith, string name1, string name2)
        {
            Collection<MySignal> arrayMySignal = new Collection<MySignal>();
            Assembly DLL = Assembly.LoadFrom(nameDll);
            Debug.WriteLine(DLL.FullName);

            Module[] modules = DLL.GetModules();
            Module topModule = null;

            // If several modules contain nameModule, the last one in GetModules order wins, since
            // each match overwrites topModule.
            foreach (Module module in modules)
            {
                if (module.Name.Contains(nameModule))
                {
                    topModule = module;
                }
            }

            if (topModule == null)
            {
                throw new InvalidOperationException("Top CAN module not found in assembly");
            }

            int count = 0;

            Type[] tpx = topModule.GetTypes();
            Debug.WriteLine("[CAN REFLECTION] Wait......");
            foreach (Type tp in tpx)
            {                
                // CompareTo returns 0 on equal names, so types named exactly name1 or name2 are
                // excluded from the scan.
                if (tp.FullName.StartsWith(startWith) && tp.Name.CompareTo(name1) != 0 && tp.Name.CompareTo(name2) != 0)
                {
                    #region masticot_code_reflection
                    string type = tp.Name;
                    PropertyInfo[] propInfo = tp.GetProperties();
                    object val = null;

                    string nome = "";

                    foreach (PropertyInfo p in propInfo)
                    {
                        if (p.PropertyType.Name == "Guid")
                        {
                            object guid = p.GetValue(null, null);
                            nome = p.Name;
                        }
                        if (p.PropertyType.Name.CompareTo(name2) == 0)
                        {
                            // GetValue with a null target reads a static property; an instance
                            // property here would throw.
                            val = p.GetValue(null, null);
                            if (val != null && val is Signal)
                            {
                                // Drops the last six characters of the property name. For example,
                                // a property EngineSpeedSignal on type Motor gives nome
                                // EngineSpeed and the key Motor.EngineSpeed.
                                nome = p.Name.Substring(0, p.Name.Length - 6);
                                string fullSignalName = ">>> " + count + " signal add:>" + type + "." + nome + " - " + p.Name;

                                MySignal mySignal = new MySignal();
                                // count is the number of signals added so far, so for a signal
                                // matched once the bracketed number equals its index in the
                                // returned collection.
                                mySignal.name = "[" + count + "] " + type + "." + nome;
                                mySignal.nomeSegnale = type + "." + nome;

                                // Each RequestedSignals entry equal to the key adds the same
                                // MySignal again, so a name requested twice appears twice.
                                for (int i = 0; i < POTRMessageMap.RequestedSignals.Count; i++)
                                {
                                    if (mySignal.nomeSegnale == (string)POTRMessageMap.RequestedSignals[i])
                                    {
                                        mySignal.signal = (Signal)val;
                                        arrayMySignal.Add(mySignal);
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            return arrayMySignal;
        }
    }
}
