/*
 * Compresses a file and uploads it by FTP over a freshly opened GPRS connection, retrying when a
 * pass fails. InviaFile is the entry point: it zips the source under a generated name, resets the
 * shared attempt counter, hands the archive to SendFile and deletes the archive afterwards. Each
 * SendFile pass opens a new GprsManager and polls for the Connected status. It then logs in,
 * changes to or creates the remote folder, uploads and disconnects. Set the FTP address, user and
 * password through SetFtpAccessData or the properties before sending.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Automotive.Crypto;
using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Telephony;
using ProtoParserDotNet;

namespace Fenvilia.Convergence.Logging
{
	/// <summary>
	/// Classe per l'invio del file.
	/// </summary>
	public class InvioFile
	{
		private	string _url;
		private	string _pass;
		private	string _user;

		public void SetFtpAccessData(string Url,string UserName,string Password){

			_url = Url;

			_pass = Password;

			_user = UserName;
		}


		/// <summary>
		/// Metodo per la generazione del nome del file
		/// </summary>
		private string GetNameFile(string _file)
		{
			string NameFile = "";

			// This URI only serves as the key for looking up the stored user-name credential, and
			// no request is sent to it.
			Uri requestURI = new Uri("http://www.google.com");
			HttpWebRequest request = null;

			request = (HttpWebRequest)HttpWebRequest.Create(requestURI);

			request.Credentials = ServiceCredentials.UserNamePassword(null);

			NameFile = ImsiNumber.Value;

			NetworkCredential authCredent = new NetworkCredential();

			authCredent = request.Credentials.GetCredential(requestURI, "Basic");

			// The result is the credential user name, an underscore, the source name and ".zip";
			// for example user "abc" and "Log_000003.txt" give "abc_Log_000003.txt.zip".
			NameFile = authCredent.UserName + "_";

			NameFile = NameFile + _file + ".zip";

			LogManager.WriteLine(NameFile);
			return NameFile;
		}

		/// <summary>
		/// Reports failure as false instead of throwing, and the third argument only selects this
		/// overload.
		/// </summary>
		public bool ZipFile(string filein, string fileout, bool dummy)
		{
			bool _retcode = true;
			try
			{
				_ZipFile Comprimi = new _ZipFile();
				Comprimi.ZipFile(filein, fileout);

			}
			catch (System.Exception)
			{
				_retcode = false;
			}
			return _retcode;
		}



		/// <summary>
		/// Metodo per la compressione del file
		/// </summary>
		private string ZipFile(string Path, string _file)
		{
			String _filenew = "";

			// The archive is written next to the source in the same Path folder, which is where
			// InviaFile later deletes it.
			_filenew = GetNameFile(_file);

			_ZipFile Comprimi = new _ZipFile();

			LogManager.WriteLine("*** *** *** *** *** *** *** *** *** *** *** *** *** *** ***");
			LogManager.WriteLine("[ZIP] ZIP in corso del file : " + _file);

			Comprimi.ZipFile(Path + _file, Path + _filenew);

			LogManager.WriteLine("*** *** *** *** *** *** *** *** *** *** *** *** *** *** ***");


			//Restituisco il nome del file compresso
			return _filenew;

		}

		public string URL
		{
			get
			{
				return _url;
			}

			set
			{
				_url = value;
			}

		}


		public string User
		{
			get
			{
				return _user;
			}

			set
			{
				_user = value;
			}

		}


		public string Password
		{
			get
			{
				return _pass;
			}

			set
			{
				_pass = value;
			}

		}


		public string RemoteFolder
		{
			get
			{
				return _remotefolder;
			}

			set
			{
				_remotefolder = value;
			}

		}

		/// <summary>
		/// Default remote folder. An empty string skips the change-directory step.
		/// </summary>
		string _remotefolder = "potr";

		/// <summary>
		/// Counts failed passes for one InviaFile call across SendFile loops. Both GPRS timeouts
		/// and exceptions raise it, and InviaFile resets it before each file.
		/// </summary>
		int counter = 0;

		int counter_grps_tentativi = 0;


		int errore = 0;
		/// <summary>
		/// Metodo per l'invio del file
		/// </summary>



		public bool SendFile(string Path, string _file)
		{
			bool _retcode = true;
			// Repeats complete connect-and-upload passes until one succeeds or the counter reaches
			// six.
			do
			{
				try
				{
					// Metodo per il test del GPRS
					GprsManager mylock = new GprsManager();
					mylock.Disconnect();
					mylock.Connect();
					counter_grps_tentativi = 0;
					errore = 0;

					// Polls the status every five seconds. On the 30th failed check, roughly two
					// and a half minutes, the pass is marked as a GPRS error and counts as one
					// failed attempt.
					while (mylock.connessione.Status != ConnectionStatus.Connected)
					{
						LogManager.WriteLine("[FtpClient] " + mylock.connessione.Status);
						LogManager.WriteLine("[FtpClient](" + (30 - counter_grps_tentativi) + ") Wait for GPRS connection....");
						//Eventuale numero di tentativi di connessione
						counter_grps_tentativi++;
						if (counter_grps_tentativi == 30)
						{
							errore = 1;
							counter++;
							_retcode = false;
							break;
						}

						Thread.Sleep(5000);
					}



					if (errore == 0)
					{
						//Trasferimento del file al sito Web

						LogManager.WriteLine("********************START INVIOFILE **********************");

						FtpClient client = new FtpClient(_url, _user, _pass);

						client.Login();

						if (_remotefolder != "")
						{
							//posiziono cartella nel pacchetto
							try
							{
								// A failed change of directory is taken to mean the folder is
								// missing, so it is created and entered. A second failure reaches
								// the outer catch and counts as an attempt.
								client.ChangeDir(_remotefolder);
							}
							catch (Exception Ex)
							{
								LogManager.WriteLine("[Invio FILE] EXCEPTION " + Ex.Message);
								LogManager.WriteLine("CARTELLA " + _remotefolder + " NON TROVATA. LA CREO...");
								client.MakeDir(_remotefolder);
								client.ChangeDir(_remotefolder);
							}
						}



						client.Upload(Path + _file);
						//Chiudo la connesione
						client.Close();


						//Disaccoppio la connessione
						mylock.Disconnect();
						System.Threading.Thread.Sleep(5000);
						_retcode = true;
					}
					else
						if (errore == 1)
							LogManager.WriteLine("Errore connessione GPRS");
				}
				catch (Exception ex)
				{
					// Any exception counts as one attempt; after the first failure the log reports
					// 5 attempts left.
					counter++;
					LogManager.WriteLine("[FtpClient] " + ex.Message);
					LogManager.WriteLine("[FtpClient] Si è verificato un errore durante l'invio del file " + _file);
					LogManager.WriteLine("[FtpClient] Numero di tentativi rimasti " + (6 - counter));
					_retcode = false;
				}
			}
			while (_retcode == false && counter < 6);
			return _retcode;
		}


		public bool InviaFile(string Path, string _file)
		{
			LogManager.WriteLine("******************** BEGIN **********************");
			LogManager.WriteLine("");
			LogManager.WriteLine("[InviaFile V.1.1. 28/06/2007]");
			LogManager.WriteLine("");
			LogManager.WriteLine("");

			//Zippo il File in un file Compresso e restituisco il nome
			string _nomefile = "";
			bool ret = false;

			try
			{
				// If zipping throws, _nomefile stays empty, so nothing is sent and no archive
				// deletion is tried.
				_nomefile = ZipFile(Path, _file);

				//Invio il file compresso
				counter = 0;
				ret = SendFile(Path, _nomefile);
			}
			catch (Exception Ex)
			{
				ret = false;
				LogManager.WriteLine(Ex.Message);
			}
			//Elimino il file Zip 
			if (_nomefile != "")
				File.Delete(Path + _nomefile);

			LogManager.WriteLine("");
			LogManager.WriteLine("");
			LogManager.WriteLine("[InviaFile]**************** END  ****************");
			LogManager.WriteLine("");
			LogManager.WriteLine("");
			return ret;
		}



		public InvioFile()
		{
		}
	}
}
