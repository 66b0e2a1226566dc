using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Win32;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Serialization;

using Fenvilia.Convergence.RegistryManager;
using Fenvilia.Convergence.Logging;

namespace ShellPowerButton
{
    /// <summary>
    /// Structure for main menu item
    /// </summary>
    public struct MainMenuItem
    {
        public readonly string strName;
        public readonly string AppId;

        public MainMenuItem(string id, string name)
        {
            this.strName = name;
            id = id + "                    ";
            id = id.Substring(0, 20);
            this.AppId = id;
        }
    }

    /// <summary>
    /// Manager for building menus based on values from application manifests located in registry
    /// </summary>
    internal static class MenuManager
    {
        public const string MAIN_REGISTRY = @"Software\Fenvilia";
        public const string KEY_ACTIVE = "Active";
        public const string KEY_MAIN_MENU = "MainMenuPB";
        public const string KEY_SERVICES_MENU = "ServicesMenuPB";
        public const string MAIN_DIRECTORY = @"\UserData\";
        public const string KEY_MAIN_ACTIVE = "mainMenuPBActive";
        public const string KEY_SERVICES_ACTIVE = "ServicesMenuPBActive";

        private static List<MainMenuItem> _MainMenuItems = new List<MainMenuItem>();
        private static List<string> _ServicesMenuItems = new List<string>();

        public static List<MainMenuItem> MainMenuItems
        {
            get { return _MainMenuItems; }
        }

        public static List<string> ServicesMenuItems
        {
           get { return _ServicesMenuItems; }
        }
        
        private static string[] ApplicationArray;
        public static bool AnyServices = false;

        /// <summary>
        /// Loads all applications from registry.
        /// </summary>
        /// <returns></returns>
        public static NonVisualPanel LoadApplicationInfo()
        {
            object value;
            LogManager.WriteLine("[MenuManager::LoadApplicationInfo] Start to Load XML");
            MenuManager.AnyServices = true;
            NonVisualPanel Applications = new NonVisualPanel();
            NonVisualPanel auxPanel = new NonVisualPanel();
            RegistryKey rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(MAIN_REGISTRY);
            MenuManager.ApplicationArray = rk != null ? rk.GetSubKeyNames() : new string[0];
            _MainMenuItems.Clear();
            _ServicesMenuItems.Clear();

            // for each application located in registry
            foreach (string appId in MenuManager.ApplicationArray)
            {
                try
                {
                    string strAppId = appId;
                    RegistryMgr.ReadRegistry(rk, appId, KEY_ACTIVE, out value);

                    //only add the menu if the item is set to active in the registry
                    if ((string)value == "1")
                    {
                        RegistryMgr.ReadRegistry(rk, appId, KEY_MAIN_ACTIVE, out value);
                        string mainMenuPBActive = (string)value;
                        RegistryMgr.ReadRegistry(rk, appId, KEY_MAIN_MENU, out value);
                        String xmlMM = (string)value;

                        // paso 1
                        if (xmlMM != null && xmlMM.IndexOf(".xml") != -1)
                        {
                            //recover the PBApplication.xml file or the LogoApplication.xml file...
                            try
                            {
                                FileStream ff = new FileStream(MAIN_DIRECTORY + System.Globalization.CultureInfo.CurrentUICulture.Name + "." + xmlMM, FileMode.Open, FileAccess.Read);
                                auxPanel = (NonVisualPanel)Parser.LoadXml(ff);

                                foreach (Object strKey in auxPanel.Resources.Keys)
                                {
                                    if (mainMenuPBActive == null || mainMenuPBActive == "" || (mainMenuPBActive != null && ((string)mainMenuPBActive).IndexOf((string)strKey + ";") >= 0))
                                    {
                                        Applications.Resources.Add(strKey, auxPanel.Resources[strKey]);
                                        _MainMenuItems.Add(new MainMenuItem(strAppId, (String)strKey));
                                    }
                                }

                            }
                            catch (FileNotFoundException)
                            {
                                LogManager.WriteLine("[MenuManager::LoadApplicationInfo]No resources found for the UI culture: " + System.Globalization.CultureInfo.CurrentUICulture.NativeName);
                            }
                        }

                        // paso 3
                        RegistryMgr.ReadRegistry(rk, appId, KEY_SERVICES_ACTIVE, out value);
                        string servicesMenuPBActive = (string)value;
                        RegistryMgr.ReadRegistry(rk, appId, KEY_SERVICES_MENU, out value);
                        xmlMM = (string)value;

                        if (xmlMM != null && xmlMM.IndexOf(".xml") != -1)
                        {
                            //recover the PBApplication.xml file or the LogoApplication.xml file...
                            try
                            {
                                FileStream ff = new FileStream(MAIN_DIRECTORY + System.Globalization.CultureInfo.CurrentUICulture.Name + "." + xmlMM, FileMode.Open, FileAccess.Read);
                                auxPanel = (NonVisualPanel)Parser.LoadXml(ff);
                                LogManager.WriteLine("[MenuManager::LoadApplicationInfo] XML: " + ff.Name + " open try to add services");
                                foreach (Object strKey in auxPanel.Resources.Keys)
                                {
                                    if (servicesMenuPBActive != null && servicesMenuPBActive != "" && servicesMenuPBActive.IndexOf((string)strKey + ";") >= 0)
                                    {
                                        Applications.Resources.Add(strKey, auxPanel.Resources[strKey]);
                                        _ServicesMenuItems.Add((String)strKey);
                                    }

                                }

                            }
                            catch (FileNotFoundException)
                            {
                                LogManager.WriteLine("[MenuManager::LoadApplicationInfo]No resources found for the UI culture: " + System.Globalization.CultureInfo.CurrentUICulture.NativeName);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.WriteLine("[MenuManager::LoadApplicationInfo]Error during file Merging: " + e.Message);
                    return null;
                }
            }
            LogManager.WriteLine("[MenuManager::LoadApplicationInfo]Registry values readed, try to make the resource file");

            try
            {
               
                FileStream ff = new FileStream(Application.Current.StartingDirectory + System.Globalization.CultureInfo.CurrentUICulture.Name + ".PanelPB.xml", FileMode.Open, FileAccess.Read);
                auxPanel = (NonVisualPanel)Parser.LoadXml(ff);
               
                Applications.Resources.Add("SH_01_POWERBUTTON_SERVICES", auxPanel.Resources["SH_01_POWERBUTTON_SERVICES"]);
                _MainMenuItems.Add(new MainMenuItem("SPB", "SH_01_POWERBUTTON_SERVICES"));
                ff = new FileStream(Application.Current.StartingDirectory + System.Globalization.CultureInfo.CurrentUICulture.Name + ".PanelPB.xml", FileMode.Open, FileAccess.Read);
                auxPanel = (NonVisualPanel)Parser.LoadXml(ff);
               
                Applications.Resources.Add("SH_03_SERVICE_MENU_MAIN", auxPanel.Resources["SH_03_SERVICE_MENU_MAIN"]);
                Applications.Resources.Add("ActiveServicesMenu", auxPanel.Resources["ActiveServicesMenu"]);
              
                if (_ServicesMenuItems.Count == 0)
                {
                    MenuManager.AnyServices = false;
                    LogManager.WriteLine("[MenuManager::LoadApplicationInfo]NO services added!");
                    Applications.Resources.Add("SH_02_POWERBUTTON_NO_SERVICES", auxPanel.Resources["SH_02_POWERBUTTON_NO_SERVICES"]);
                    _ServicesMenuItems.Add("SH_02_POWERBUTTON_NO_SERVICES");
                
                }
               
            }
            catch (FileNotFoundException)
            {
                LogManager.WriteLine("[MenuManager::LoadApplicationInfo] No resources found for the UI culture: " + System.Globalization.CultureInfo.CurrentUICulture.NativeName);
                return null;


            }
            LogManager.WriteLine("[MenuManager::LoadApplicationInfo]Resources file OK");
            return Applications;
        }
    }
}
