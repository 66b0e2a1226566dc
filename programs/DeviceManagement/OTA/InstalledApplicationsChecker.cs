using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using Microsoft.Win32;

using Microsoft.Automotive.Power;
using Microsoft.Automotive.CommunicationServices;




namespace OTA
{
	public class InstalledApplicationsChecker
	{
		private static InstalledApplicationsChecker _instance = null;
		
		private ArrayList _applicationsList = new ArrayList(); 
		private int _applicationsListLastRefresh = 0; 
		
		private AutomotivePowerNotifications _powerMngmnt; // to handle system power states (on/off) 
		// events definitions
		public delegate void NewApplicationInstalled(object obj, string NomeApplicazione, string Versione);		
		public event NewApplicationInstalled NewApplicationInstalledEvent;
		public static InstalledApplicationsChecker Instance
		{
			get
			{
				if ( _instance == null )
					_instance = new InstalledApplicationsChecker();
				return _instance;
			}
		}        
		
		private InstalledApplicationsChecker()
		{
			// instantiate a new power management notification object to catch all the
			// possible PowerNotificationTypes
			_powerMngmnt = new AutomotivePowerNotifications(15);
			_powerMngmnt.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerNotify);
			_powerMngmnt.Start(PowerNotificationTypes.All);

			Thread t = new Thread(new ThreadStart(CheckInstalledApplicationsThread));
			t.IsBackground = true;
			t.Priority = ThreadPriority.Lowest;
			t.Start();
		}
		
		private void OnPowerNotify(object sender, AutomotivePowerNotificationEventArgs e)
		{
			try
			{
				// Print the received power event
				MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.OnPowerNotify] Ext pwr state: " + e.ExtendedPowerState);
			}
			catch
			{
			}
		}

		//Metodo che ritorna la lista delle applicazioni installate
		public ArrayList GetInstalledApplicationsListFromRegistry()
		{
			//strutura di ArrayList:
			//NomeApplicazimne|Versione|ActiveState
			//In registro mi sono salvato il nome dell'applicazione e in Active se è attiva
			try
			{				
				lock (_applicationsList)
				{
					const int APP_LIST_REFRESH_IN_MS = 120 * 1000;
					
					// If application list was refreshed less than 2 minutes ago, return the cached copy
					if (_applicationsListLastRefresh != 0 && Environment.TickCount - _applicationsListLastRefresh <= APP_LIST_REFRESH_IN_MS)
						return new ArrayList(_applicationsList);

					_applicationsList.Clear();

					RegistryKey rk = Registry.LocalMachine;
					rk = rk.OpenSubKey("Software\\Fenvilia");
					string[] sKey = rk.GetSubKeyNames();
					// Mono keeps an open key's values per process: each key is closed after its use, so that the values
					// other processes write (getver's and wceload's) are read
					rk.Close();

					string installedStatus = string.Empty;
					string activeStatus = "0";
					
					//Cerifico in finestra tutte le chiavi in cerca di stati
					for(int i = 0; i < sKey.Length; i++)
					{
						rk = Registry.LocalMachine;
						rk = rk.OpenSubKey("Software\\Fenvilia\\" + sKey[i]);
						foreach (string n in rk.GetValueNames()) if (string.Compare(n, sKey[i], true) == 0) sKey[i] = n;
						try
						{
							installedStatus = (String)rk.GetValue(sKey[i]);
							if (installedStatus == null)
								installedStatus = string.Empty; 
						}
						catch
						{
							installedStatus = string.Empty;
						}

						try
						{					
							activeStatus =	(String)rk.GetValue("Active");
							if (activeStatus == null)
								activeStatus = "0"; 
						}
						catch
						{
							activeStatus = "0";
						}
						rk.Close();
						
						if(installedStatus.ToLower() == "installed")
						{
							if(sKey[i] != string.Empty)
							{
								//Certifico anche per la versione
								string ver = GetVersion(sKey[i] + ".exe");
								_applicationsList.Add(sKey[i]  + "|" + ver + "|" + activeStatus);
							}
						}
					}
					_applicationsListLastRefresh = Environment.TickCount;

					return new ArrayList(_applicationsList);
				}
			}
			catch (Exception ex)
			{
				_applicationsListLastRefresh = Environment.TickCount;
				MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.GetInstalledApplicationsListFromRegistry] Exception: " + ex.Message);
			}
			
			return new ArrayList();
		}
		private bool AppExists(ArrayList appsList, string appName)
		{
			bool found = false;
			string[] nApp;
			for(int i = 0; i< appsList.Count; i++)
			{
				nApp = ((String)appsList[i]).Split('|');
				if(nApp[0] == appName)
				{
					found = true;
					break;
				}
			}
			return found;
		}
		
		public string GetVersion(string fileName)
		{
			try
			{
				Process proc = new Process();

				proc.StartInfo.UseShellExecute = false; 
				proc.StartInfo.FileName = Path.GetFullPath(@"\UserData\getver.exe");
				proc.StartInfo.Arguments = fileName; 
				proc.Start();
				while (!proc.HasExited)
					Thread.CurrentThread.Join(250); 
			}
			catch
			{
			}
			return GetVersionReg(fileName);
			
		}

		public string ParseAndGetAppName(string stringa)
		{
			string[] nApp;
			nApp = stringa.Split('|');
			return nApp[0];
		}
		
		public string ParseAndGetAppActivationState(string str)
		{
			string state = string.Empty;
			try
			{
				string []nApp = str.Split('|');
				state = nApp[2];
			}
			catch
			{
			}
			return state;
		}
		public string ParseAndGetAppVersion(string str)
		{
			string[] nApp = str.Split('|');
			if(nApp[1] == "")
				nApp[1] = "0.0.0.0";
			return nApp[1];
		}
		//Metodo che ritornail nome del file a partire da un path assoluto
		public string GetFileNameFromFullPath(string fullpath)
		{
			string[] path;
			if (string.IsNullOrEmpty(fullpath))
				return string.Empty;
			path = fullpath.Split(new char[] { '/', '\\' });
			return path[path.Length -1];
		}
		//Metodo che ritorna il nome dell'Applicazione senza l'estensione
		public string GetAppNameFromFileName(string fileName)
		{
			string[] name;
			name = fileName.Split('.');
			return name[0];
		}
		
		//Metodo che carica la lista delle applicazioni presenti salvate nel file, se non ci sono e primo avvio chiého
		//il metodo GetInstalledApplicationsListFromRegistry che forza la registrazione della lista; Il controllo sulla ultima solta salvata viene
		//scandagliato tramite timer
		public ArrayList LoadInstalledApplicationsList()
		{
			ArrayList result = new ArrayList();
			try{
				if (File.Exists(@"\DM\ListApplication.dat"))
				{
					using(FileStream fs = new FileStream(@"\DM\ListApplication.dat", FileMode.Open))
					{
						StreamReader sr = new StreamReader(fs);
						while(!sr.EndOfStream)
						{						
							result.Add(sr.ReadLine());
						}
						sr.Close();
						fs.Close();	
					}
				}
				//Controlla che sia vuota perchéla prima volta sicuramente non c'èlista creata, la restituisco quindi 
				//nella forma corretta; Il tag
				//Active mi serve per indicare se l'App è applicazione remotizzabile e/o attiva nella DM
				if(result.Count == 0)
				{
					result = GetInstalledApplicationsListFromRegistry();
					//Registro la lista aggiornata nel file
					Directory.CreateDirectory(@"\DM");

					using(FileStream fs = new FileStream(@"\DM\ListApplication.dat",FileMode.Create))
					{
						StreamWriter sw = new StreamWriter(fs);
						for(int i = 0; i<result.Count; i++)
							sw.WriteLine((String)result[i]);
						sw.Close();
						fs.Close();
					}
				}
			}
			catch(Exception exc){
				MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.LoadInstalledApplicationsList] Exception: " + exc.Message);
			}

			return result;
		}
		
		//Metodo che salva la lista aggiornata
		private void SaveInstalledApplicationsList(ArrayList installedApps)
		{
			try
			{
				Directory.CreateDirectory(@"\DM");

				using(FileStream fsr = new FileStream(@"\DM\ListApplication.dat", FileMode.Create))
				{
					StreamWriter file = new StreamWriter(fsr);
					for(int i = 0; i< installedApps.Count; i++)
						file.WriteLine((string)installedApps[i]);
					file.Close();
					fsr.Close(); 
				}
			}
			catch(Exception exc)
			{
				MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.SaveInstalledApplicationsList] Exception: " + exc.Message);
			}
		}
		
		public void InvalidateCachedInstalledApplicationsList()
		{
			MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.InvalidateCachedInstalledApplicationsList] ");
			_applicationsListLastRefresh = 0;
		}
		
		//Metodo che ogni 4 minuti controlla che non ci sia disallineamento nell alista delle ultime applicazioni presenti
		private void CheckInstalledApplicationsThread()
		{
			MainApplication appInstance = MainApplication.Instance;			
			
			ArrayList olderList = null;
			ArrayList newList = null;
			
			while (!appInstance.IsShuttingDown)
			{
				try
				{
					bool changed = false;
					newList = GetInstalledApplicationsListFromRegistry();
					olderList = LoadInstalledApplicationsList();
					string nomeNew = string.Empty;
					string verNew = string.Empty;
                                    string nomeOver = string.Empty;
					string verOver = string.Empty;
					string []partiNew,partiOver;
					bool isPresent;

					//Controlla modifiche dell'elenco datato con quello aggiornato, e lo certifica sui singoli parametri
					foreach(string s in newList)
					{
						partiNew = s.Split('|');
						nomeNew = partiNew[0];
						verNew = partiNew[1];
						isPresent = false;

						foreach(string ss in olderList)
						{
							partiOver = ss.Split('|');
							nomeOver = partiOver[0];
							verOver = partiOver[1];
							if(nomeNew == nomeOver)
							{
								if(verNew != verOver)
								{
									verOver = verNew;
									changed = true;
									
									if(NewApplicationInstalledEvent != null)
										NewApplicationInstalledEvent(this, nomeNew, verNew);
								}
								isPresent = true;
								break;
							}
						}	
						if(!isPresent)
						{
							changed = true;
							if(NewApplicationInstalledEvent != null)
								NewApplicationInstalledEvent(this, nomeNew, verNew);
						}	
					}
					
					if(changed)
						SaveInstalledApplicationsList(newList);
				}
				catch(Exception exc)
				{
					MainApplication.Instance.PrintLog("[DM][InstalledApplicationsChecker.CheckInstalledApplicationsThread] Exception: " + exc.Message);
				}
				Thread.CurrentThread.Join(4 * 60 * 1000); // 4 minutes sleep
			}
		}
		
	    public static string GetVersionReg(string fileName)
		{
			string version = string.Empty;
			
			try
			{
				string nome = fileName.Substring(0, fileName.Length -4);
				version = SMSManager.ReadRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + nome, "Ver");
			}
			catch
			{
				version = string.Empty;
			}

			return version;
		}
		
        	public static void SetVersionReg(string fileName, string ver)
		{
			//nella forma Fenvilia/nome_programma      Ver = "ver_...."
			SMSManager.WriteRegistry(Registry.LocalMachine, @"Software\Fenvilia\" + fileName, "Ver", ver); 

		}
	}
}
