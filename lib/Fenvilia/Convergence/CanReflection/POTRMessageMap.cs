/*
 * Picks a CAN signal map from the bus type, a registry flag and the CCAN connection status,
 * records the device as LIGHT or HEAVY, and creates a readable SignalServiceHandler bound to that
 * map. It then reads the light and heavy signal lists from map assemblies and registers one
 * filtered handler for each available signal whose name was requested. Requested names sit in a
 * static list that the constructor clears, so AddSegnale calls belong after construction and
 * before POTRMessageMapStart. STARTCAN and STOPCAN drive the handler, and AssegnaSegnale looks a
 * signal up by name in the list matching Device.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Automotive.Proxi;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using static Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT.CCAN;
using static Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.CCAN;
using static Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.FMS;
using Microsoft.Win32;
using log = Fenvilia.Convergence.Logging.LogManager;
using Fenvilia.Convergence.RegistryManager;

namespace Fenvilia.Convergence.CanReflection
{
    /// <summary>
    /// Classe di gestione della CAN
    /// </summary>
    public class POTRMessageMap
    {
        #region Vars

        /// <summary>
        /// Static and shared by all instances: an empty string means not yet determined.
        /// Load_MessageMap sets it to "LIGHT" or "HEAVY", and GetDeviceType and AssegnaSegnale
        /// branch on that exact text.
        /// </summary>
        public static string Device = "";
        /// <summary>
        /// Lista segnali che serviranno nell'applicazione
        /// </summary>
        public static System.Collections.ArrayList RequestedSignals = new ArrayList();
        /// <summary>
        /// Holds only the most recently created handler, because each name match in LoadAllSignal_H
        /// or LoadAllSignal_L overwrites it.
        /// </summary>
        public SignalHandler signalHandler;
        /// <summary>
        /// Created in Load_MessageMap only after a map GUID was chosen without error; if that
        /// method returns early, it keeps its previous value.
        /// </summary>
        public SignalServiceHandler ssh;
        private DinamicMap dinamicMap;
        
        /// <summary>
        /// Lista segnali disponibili nella DLL di Modellista (Heavy)
        /// </summary>
        public Collection<MySignal> AvailableSignals_H;

        /// <summary>
        /// Lista segnali disponibili nella DLL di Modellista (LIGHT)
        /// </summary>
        public Collection<MySignal> AvailableSignals_L;

        /// <summary>
        /// Names are not deduplicated: a name added twice matches twice in the load loops and gets
        /// two handlers.
        /// </summary>
        public void AddSegnale(string Segnale)
        {
            // Inserts the Signal Name
            RequestedSignals.Add(Segnale);
        }

        /// <summary>
        /// One of the Load*Guid methods replaces this; in the heavy path without a compatible CCAN
        /// connection, it keeps whatever value it already had.
        /// </summary>
        private Guid MapGuid = new Guid();
        #endregion


        public POTRMessageMap()
        {
            // The list is static, so building a second instance discards names added through any
            // earlier one.
            RequestedSignals.Clear();
        }


        /// <summary>
        /// The map must be loaded first, because the signal loading step adds its handlers to the
        /// ssh created there.
        /// </summary>
        public void POTRMessageMapStart()
        {
            log.WriteLine("[CanReflection] + Load_MessageMAP");
            Load_MessageMap();
            log.WriteLine("[CanReflection] - Load_MessageMAP");
            log.WriteLine("[CanReflection] + LoadAllSignalFromDLL");
            LoadAllSignalFromDLL();
            log.WriteLine("[CanReflection] - LoadAllSignalFromDLL");
        }

        /// <summary>
        /// Reads "isDaily" under HKLM "Ident" and returns true only for the exact text "1". For
        /// example, a stored integer 1 gives "1" and true, while "true" or a missing value (mapped
        /// to "0") gives false. If the read throws, ret stays empty and the result is false.
        /// </summary>
        public bool IsDaily2011()
        {
            string ret = string.Empty;
            try
            {
                object valore = new object();
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Ident", "isDaily", out valore);
                if (valore != null && !string.IsNullOrEmpty(valore.ToString()))
                {
                    ret = valore.ToString();
                }
                else
                    ret = "0";

                log.WriteLine("[POTRMessageMap::IsDaily2011] retval = " + ret);
            }
            catch (Exception ex)
            {
                log.WriteLine("[POTRMessageMap::IsDaily2011] Exception " + ex.Message);
            }

            if (ret == "1")
                return true;
            return false;
        }

        /// <summary>
        /// caricamento della message map
        /// </summary>
        private void Load_MessageMap()
        {
            try
            {
                // An 11-bit bus gives LIGHT with an 11-bit map. A 29-bit bus uses the registry
                // flag to choose LIGHT with the 29-bit CCAN map or HEAVY with the FMS map. Any
                // other bus returns before ssh is created.
                switch (SignalService.CANBusType)
                {
                    case CanBusType.CanBus11Bit:
                        Load11BitGuid();
                        Device = "LIGHT";
                        log.WriteLine("[POTRMessageMap::Load_MessageMap] Daily2009 detected!");
                        break;
                    case CanBusType.CanBus29Bit:
                        if (IsDaily2011())
                        {
                            Device = "LIGHT";
                            log.WriteLine("[POTRMessageMap::Load_MessageMap] Daily2011 detected!");
                            Load29BitGuidDaily2011();
                        }
                        else
                        {
                            Device = "HEAVY";
                            log.WriteLine("[POTRMessageMap::Load_MessageMap] Heavy detected!");
                            Load29BitGuid();
                        }
                        break;

                    default:
                        log.WriteLine("Does not support bus type " + SignalService.CANBusType + ".  Shutting down...");
                        return;
                }
            }
            catch (Exception ex)
            {
                // On an exception ssh is not created, and Device keeps whatever was assigned
                // before the throw.
                log.WriteLine("[POTRMessageMap::Load_MessageMap] An exception occured while opening CAN: " + ex.Message);
                return;
            }
            log.WriteLine("[POTRMessageMap::Load_MessageMap] Ready to start CAN...");
            // Create the SignalServiceHandler
            ssh = new SignalServiceHandler(SignalAccess.Readable, MapGuid, 512);
            log.WriteLine("[POTRMessageMap::Load_MessageMap] CAN Started !!!");
        }

        private void Load11BitGuid()
        {
            // A compatible CCAN connection selects the 11-bit CCAN map; any other status selects
            // the BCAN map.
            if (ProxiService.CCanConnection == CCanConnectionStatus.Compatible)
            {
                MapGuid = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT.CCAN.MapId;
            }
            else
            {
                MapGuid = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT.BCAN.MapId;
            }
        }

        protected void Load29BitGuid()
        {
            // Only a compatible connection assigns the FMS map; otherwise MapGuid is left
            // unchanged and the case is only logged.
            if (ProxiService.CCanConnection == CCanConnectionStatus.Compatible)
            {
                MapGuid = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.FMS.MapId;
            }
            else
            {
                log.WriteLine("NON QUI !!!!");
            }
        }

        /// <summary>
        /// Both branches assign the same 29-bit CCAN map; the connection status only changes the
        /// log text.
        /// </summary>
        protected void Load29BitGuidDaily2011()
        {
            if (ProxiService.CCanConnection == CCanConnectionStatus.Compatible)
            {
                MapGuid = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.CCAN.MapId;
                log.WriteLine("29BIT CCAN GUID 1--->" + MapGuid.ToString());
            }
            else
            {
                MapGuid = Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.CCAN.MapId;
                log.WriteLine("29BIT CCAN GUID 2--->" + MapGuid.ToString());
            }
        }

        /// <summary>
        /// Restituisce il tipo di Device (HEAVY / LIGHT)
        /// Serve a capire da quale CAN prendere i dati
        /// </summary>
        public string GetDeviceType
        {
            get
            {
                // Lazily runs the map selection when Device is still empty, which also creates a
                // new ssh. If selection fails before Device is set, the property returns "".
                if (Device == "")
                {
                    Load_MessageMap();
                }
                return Device;
            }
        }

        /// <summary>
        /// Carica e Inserisce TUTTI i segnali nella DLL di Modellista
        /// </summary>
        private void LoadAllSignalFromDLL()
        {
            log.WriteLine("*********************************************");
            log.WriteLine("");
            log.WriteLine("[CanReflection]  DATE 25/09/2007 TIME: 14:30");
            log.WriteLine("");
            log.WriteLine("*********************************************");

            dinamicMap = new DinamicMap();
            /*read the l-CAN assembly*/
            if (IsDaily2011()) {
                AvailableSignals_L = dinamicMap.ReadAssembly("\\windows\\GAC_29BIT_CAN_v2_0_0_0_cneutral_1.dll",
                                                             "29BIT_CAN",
                                                             "Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.CCAN",
                                                             "",
                                                             "Signal29BIT");
            }
            else {
                AvailableSignals_L = dinamicMap.ReadAssembly("\\windows\\GAC_11BIT_CAN_v2_0_0_0_cneutral_1.dll",
                                                             "11BIT_CAN",
                                                             "Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT.CCAN",
                                                             "",
                                                             "Signal11BIT");
            }
            LoadAllSignal_L();

            /*read the h-CAN assembly*/
            AvailableSignals_H = dinamicMap.ReadAssembly("\\windows\\GAC_29BIT_CAN_v2_0_0_0_cneutral_1.dll",
                                                         "29BIT_CAN",
                                                         "Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT.FMS",
                                                         "",
                                                         "Signal29BIT");
            LoadAllSignal_H();
        }

        public bool STARTCAN()
        {
            // Passes through the result of starting the handler created in Load_MessageMap.
            bool retVal = ssh.Start();
            return retVal;
        }

        public void STOPCAN()
        {
            ssh.Stop();
        }

        public void LoadAllSignal_H()
        {
            log.WriteLine("####start## LOAD ALL SIGNALs HEAVY ####");
            SignalFilter[] filtri;
            int s = 0;
            string lSignalName = null;
            // Each available signal is compared with every requested name. Handler ids count from
            // 0 in order of matches, separately for each list, so the heavy ids restart at 0. For
            // example, with requested {"A","B"} and available [B, C, A], B gets id 0 and A gets id
            // 1.
            foreach (MySignal S in AvailableSignals_H)
            {
                for (int I = 0; I < RequestedSignals.Count; I++)
                {
                    if (S.nomeSegnale == (string)RequestedSignals[I])
                    {
                        SignalFilter[] f = new SignalFilter[1];
                        // The filter is built from the signal alone, with no other arguments.
                        f[0] = new SignalFilterEveryNth(S.signal);
                        filtri = f;
                        // Uses the filter-array constructor, so the handler's own signal stays
                        // null and its id is s.
                        signalHandler = new SignalHandler(s, filtri);
                        ssh.AddSignalHandlers(signalHandler);
                        lSignalName = S.name;
                        log.WriteLine(">> " + S.name);
                        s++;
                    }
                }
            }
            log.WriteLine("####finish## LOAD ALL SIGNALs HEAVY ####");
        }

        public void LoadAllSignal_L()
        {
            log.WriteLine("####start## LOAD ALL SIGNALs LIGHT ####");
            SignalFilter[] filtri;
            int s = 0;
            string lSignalName = null;
            // Same matching and numbering as the heavy loop, applied to the light list with its
            // own counter starting at 0.
            foreach (MySignal S in AvailableSignals_L)
            {
                for (int I = 0; I < RequestedSignals.Count; I++)
                {
                    if (S.nomeSegnale == (string)RequestedSignals[I])
                    {
                        SignalFilter[] f = new SignalFilter[1];
                        f[0] = new SignalFilterEveryNth(S.signal);
                        filtri = f;
                        signalHandler = new SignalHandler(s, filtri);
                        ssh.AddSignalHandlers(signalHandler);
                        lSignalName = S.name;
                        log.WriteLine(">> " + S.name);
                        s++;
                    }
                }
            }
            log.WriteLine("####finish## LOAD ALL SIGNALs LIGHT ####");
        }

        /// <summary>
        /// Trova il segnale nella DLL di Modellista
        /// </summary>
        public Signal AssegnaSegnale(string NomeSegnale)
        {
            // Returns the first signal whose nomeSegnale equals the argument, or null when nothing
            // matches.
            Signal S = null;
            int count = 0;

            // The search covers only the list for the current Device; an empty or unknown Device
            // leaves count at 0, so the result is null.
            if (Device == "HEAVY")
                count = AvailableSignals_H.Count;
            else if (Device == "LIGHT")
                count = AvailableSignals_L.Count;

            for (int i = 0; i < count; i++)
            {
                if (Device == "HEAVY")
                {
                    // An exception on one element is logged and the loop moves on to the next
                    // index.
                    try
                    {
                        if (AvailableSignals_H[i].nomeSegnale == NomeSegnale)
                        {
                            S = AvailableSignals_H[i].signal;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WriteLine("[CanReflection-AssegnaSegnale] " + ex.Message);
                    }
                }
                else if (Device == "LIGHT")
                {
                    try
                    {
                        if (AvailableSignals_L[i].nomeSegnale == NomeSegnale)
                        {
                            S = AvailableSignals_L[i].signal;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WriteLine("[CanReflection-AssegnaSegnale] " + ex.Message);
                    }
                }
            }

            return S;
        }

        #region gestione dei segnali
        //---------------------------------------------------------------------------------
        private void handler_EveryNthSignalValue(object sender, SignalEventArgs e)
        {
            // e.Id is used directly as an index into the light list. The output has the form "*R>"
            // followed by tick count, signal name and value separated by semicolons.
            string canValue = Environment.TickCount + ";" + AvailableSignals_L[e.Id].name + ";" + e.Value;
            Console.WriteLine("*R>" + canValue);
        }

        private void handler_EveryNthSignalValue_H(object sender, SignalEventArgs e)
        {
            // Same as the light version, but e.Id indexes the heavy list.
            string canValue = Environment.TickCount + ";" + AvailableSignals_H[e.Id].name + ";" + e.Value;
            Console.WriteLine("*R>" + canValue);
        }
        //---------------------------------------------------------------------------------
        #endregion
    }
}
